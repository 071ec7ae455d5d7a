using System;
using System.Web;
using System.Web.UI;
using RalbeTo.UI;
using RalbeTo.Components;
using RalbeTo.Security;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Lists the users (not guests) whose session started within the forum's session length.
	/// </summary>
	internal class OnlineUsersViewer : ControlBase
	{
		public OnlineUsersViewer()
		{
		}

		protected override void Render(HtmlTextWriter writer)
		{
			User.UserCollection users = SDSession.GetOnlineUsers(ForumApplication.Current.SessionLength);

			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr class=\"{0}\"><td>Online Users</td></tr><tr><td class=\"{1}\">", CreateEditFormBase.HeaderRowClass, CreateEditFormBase.ControlCellClass);
			int count = 0;
			foreach (User.ReadOnlyUser user in users)
			{
				if (user.IsGuest)
					continue;
				if (count++ > 0)
					writer.Write(", ");
				HttpUtility.HtmlEncode(user.Username, writer);
			}
			if (count == 0)
				writer.Write("No users are online.");
			writer.Write("</td></tr></table>");
		}
	}
}
