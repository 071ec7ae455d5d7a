/*
 * Renders the users whose sessions were active within the application's session length, through
 * the "SD_OnlineUsers" layout. Each active ID is loaded as a user. Guests are only counted, while
 * each registered user is listed once with an HTML-encoded name and profile link.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components;
using RalbeTo.Security;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Lists the users active within the session length, with links to their profiles, and the
	/// number of guests.
	/// </summary>
	internal class OnlineUsers : ControlBase
	{
		public OnlineUsers()
		{
		}

		protected override void Render( HtmlTextWriter writer )
		{
			IDictionary set = GetLayoutProvider().GetParameterSet();
			ArrayList users = new ArrayList();
			ArrayList seen = new ArrayList();
			int guests = 0;

			// The same ID can appear more than once: every guest entry is counted, but a
			// registered user is listed only the first time, tracked by the seen list.
			foreach (int id in SDSession.GetActiveUserIDs(ForumApplication.Current.SessionLength)) {
				User.ReadOnlyUser u = new User.ReadOnlyUser(id);
				if (u.IsGuest) {
					guests++;
				} else if (!seen.Contains(id)) {
					seen.Add(id);
					IDictionary userSet = GetLayoutProvider().GetParameterSet();
					userSet["Username"] = HttpUtility.HtmlEncode(u.Username);
					userSet["ProfileLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["457d0cac-f1c2-4062-965d-1dd4db9f80be"], ForumContext.UserIDQueryStringKey, id)));
					users.Add(userSet);
				}
			}
			// Every user except the last is flagged to have a separator; with three users, the
			// flags are true, true, false.
			for (int i = 0; i < users.Count; i++)
				((IDictionary)users[i])["HasSeparator"] = i < users.Count - 1;

			set["Users"] = users;
			set["Guests"] = guests;
			writer.Write(GetLayout("SD_OnlineUsers").ApplySection("Layout", set));
		}
	}
}
