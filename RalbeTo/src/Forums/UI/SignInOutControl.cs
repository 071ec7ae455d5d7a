/*
 * Renders the sign-in area through the "Layout" section of the "SD_SignInOutControl" layout. A
 * guest gets login and register links, and a signed-in user gets the encoded username plus private
 * message, settings and sign-out links. Each link is a page URL from ForumApplication's page
 * table, passed through ForumContext.BuildUrl and then HTML-encoded before it enters the template.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Security;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Shows the sign-in state: log in and register links for a guest, the user's name with
	/// private messages, settings and sign out links for a user.
	/// </summary>
	internal class SignInOutControl : ControlBase
	{
		public SignInOutControl()
		{
		}

		protected override void Render( HtmlTextWriter writer )
		{
			IDictionary set = GetLayoutProvider().GetParameterSet();

			if (User.CurrentUser.IsGuest) {
				set["LoginLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["7a711a9d-4083-429c-836d-0dc4b3f9331d"]));
				set["RegisterLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["d259fd50-7c2e-4112-816b-fa6da965dc75"]));
			} else {
				set["Username"] = HttpUtility.HtmlEncode(User.CurrentUser.Username);
				set["PrivateMessagesLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"]));
				set["EditSettingsLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["5df53f1e-d73c-4a07-b8c1-80ee61e6a44c"]));
				// Sign-out has no page of its own: it is the login page URL with "?so=y" appended
				// before BuildUrl runs.
				set["SignOutLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?so=y", ForumApplication.Current.Pages["7a711a9d-4083-429c-836d-0dc4b3f9331d"])));
			}

			writer.Write(GetLayout("SD_SignInOutControl").ApplySection("Layout", set));
		}
	}
}
