/*
 * Builds and renders a user's profile page. FrameworkInitialize nests the sign-in box, forum menu,
 * breadcrumb and profile display in a TemplatedInnerForm inside a post form with the ID
 * "ipInfoform". Render loads the user named by ForumContext.Current.UserID to put the username
 * into the title, then writes the header section, the page's controls and the footer section. The
 * handler on the inner form's RenderCallback writes the ProfilePage section with the controls as
 * named parameters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo;
using static RalbeTo.Security.User;
using RalbeTo.Forums;
using RalbeTo.Forums.UI;
using RalbeTo.UI;

namespace RalbeTo.Forums.Components.Web.Pages
{
	/// <summary>
	///		Summary description for ProfilePage.
	/// </summary>
	internal class ProfilePage : PageBase
	{
		/// <summary>
		/// Child controls shared between FrameworkInitialize, which creates them, and
		/// inner_RenderCallback, which hands them to the layout.
		/// </summary>
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private DisplayUserProfile userProfileCtrl;
		private BreadcrumbControl breadcrumb;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

		protected override void FrameworkInitialize()
		{            
			this.pageForm = new System.Web.UI.HtmlControls.HtmlForm();
			// The form ID here differs from the "pageForm" ID used by several sibling pages.
			this.pageForm.ID = "ipInfoform";
			this.pageForm.Method = "post";
			this._inner = new RalbeTo.Forums.UI.TemplatedInnerForm();
			this.signInOut = new RalbeTo.Forums.UI.SignInOutControl();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.signInOut);
			this.fMenu = new RalbeTo.Forums.UI.ForumMenu();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.fMenu);
			this.breadcrumb = new RalbeTo.Forums.UI.BreadcrumbControl();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.breadcrumb);
			this.userProfileCtrl = new RalbeTo.Forums.UI.DisplayUserProfile();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.userProfileCtrl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			// Without this handler the ProfilePage section would not be written inside the form.
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

        protected override void Render(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			
			// Reads the user whose ID is in the current forum context, which need not be the
			// signed-in user.
			ReadOnlyUser u = new ReadOnlyUser(ForumContext.Current.UserID);
			// The username is HTML-encoded because the title is written into header markup. A name
			// such as "a<b" appears as "a&lt;b".
			paramSet["Title"] = string.Format("View {0}'s Profile - {1}", HttpUtility.HtmlEncode(u.Username), ForumApplication.SiteName);

            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                paramSet["Title"] = paramSet["Title"] + string.Format(" -- RalbeTo Forums Trial Version ({0} Days Left)", Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

			// Runs between header and footer, so the profile body lands inside the page frame.
			base.Render(writer);

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// Each key names a control for the ProfilePage section. A key missing here is simply
			// absent from the parameters.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "UserProfile", userProfileCtrl);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("ProfilePage", paramSet));
		}
	}
}
