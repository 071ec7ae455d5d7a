/*
 * Renders the names of registered users whose sessions are active within the application's session
 * length, followed by counts of users and guests.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using RalbeTo.UI;
using RalbeTo.Components;
using RalbeTo.Security;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Lists the users whose session started within the forum's session length, and counts the
	/// guests (one for each address).
	/// </summary>
	internal class OnlineUsersViewer : ControlBase
	{
		public OnlineUsersViewer()
		{
		}

		protected override void Render(HtmlTextWriter writer)
		{
			int[] userIDs = SDSession.GetActiveUserIDs(ForumApplication.Current.SessionLength);

			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr class=\"{0}\"><td>Online Users</td></tr><tr><td class=\"{1}\">", CreateEditFormBase.HeaderRowClass, CreateEditFormBase.ControlCellClass);
			ArrayList shown = new ArrayList();
			int guests = 0;
			// Guests are counted once per entry, while a registered user seen twice is listed
			// once. For example, IDs 5, a guest, 5 and 9 give two names, 2 users and 1 guest.
			foreach (int userID in userIDs)
			{
				User.ReadOnlyUser user = new User.ReadOnlyUser(userID);
				if (user.IsGuest)
				{
					guests++;
					continue;
				}
				if (shown.Contains(userID))
					continue;
				// The separator goes before every name except the first.
				if (shown.Count > 0)
					writer.Write(", ");
				HttpUtility.HtmlEncode(user.Username, writer);
				shown.Add(userID);
			}
			writer.Write("<br />{0} users and {1} guests are online.", shown.Count, guests);
			writer.Write("</td></tr></table>");
		}
	}
}
