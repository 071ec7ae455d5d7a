/*
 * Loads the read-only profile for the user ID in the forum context and writes it through the
 * SD_DisplayUserProfile layout. Every free-text field is HTML-encoded before it goes into the
 * parameter set. Links are built with BuildUrl from configured page keys and the profile's ID.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// The public profile of the user in the forum context, with links to the user's posts and
	/// to send the user a private message.
	/// </summary>
	internal class DisplayUserProfile : ControlBase
	{
		public DisplayUserProfile()
		{
		}

		protected override void Render( HtmlTextWriter writer )
		{
			ReadOnlyForumUserProfile profile = ReadOnlyForumUserProfile.LoadProfile(ForumContext.Current.UserID);
			IDictionary set = GetLayoutProvider().GetParameterSet();

			set["Username"] = HttpUtility.HtmlEncode(profile.Username);
			// The avatar is shown only if the profile allows it and has a real avatar ID.
			bool hasAvatar = profile.ShowAvatar && profile.AvatarID != Settings.Current.NullIntID;
			set["HasAvatar"] = hasAvatar;
			// AvatarLink is set only when HasAvatar is true, so the layout must test HasAvatar
			// first.
			if (hasAvatar)
				set["AvatarLink"] = HttpUtility.HtmlEncode(String.Format("{0}?avatarID={1}", Globals.UriHelper("~\\image.aspx"), profile.AvatarID));
			set["Alias"] = HttpUtility.HtmlEncode(profile.Alias);
			set["PublicEmail"] = HttpUtility.HtmlEncode(profile.Email);
			set["Location"] = HttpUtility.HtmlEncode(profile.Location);
			set["Occupation"] = HttpUtility.HtmlEncode(profile.Occupation);
			// Gender is the enum's name, so it is not encoded.
			set["Gender"] = profile.Gender.ToString();
			set["Interests"] = HttpUtility.HtmlEncode(profile.Interests);
			set["WebAddress"] = HttpUtility.HtmlEncode(profile.WebSite);
			set["Blog"] = HttpUtility.HtmlEncode(profile.Blog);
			set["Msn"] = HttpUtility.HtmlEncode(profile.MsnIM);
			set["Aol"] = HttpUtility.HtmlEncode(profile.AolIM);
			set["Yahoo"] = HttpUtility.HtmlEncode(profile.YahooIM);
			set["Icq"] = HttpUtility.HtmlEncode(profile.Icq);
			set["Joined"] = RalbeTo.Context.Current.FormatDate(profile.Joined);
			set["Posts"] = profile.Posts;
			// Both links carry the profile's ID under the user ID query key, on different pages.
			set["PostsLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.UserIDQueryStringKey, profile.ID)));
			set["SendMessageLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], ForumContext.UserIDQueryStringKey, profile.ID)));

			writer.Write(GetLayout("SD_DisplayUserProfile").ApplySection("Layout", set));
		}
	}
}
