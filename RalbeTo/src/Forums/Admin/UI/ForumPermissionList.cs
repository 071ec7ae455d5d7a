/*
 * Renders a grid with one column per role and one row per forum, preceded by a default row, and
 * every cell is a postback link. The link argument carries a forum ID and a role ID.
 * RaisePostBackEvent parses that argument and raises Selected, so a page can open that forum and
 * role pair.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using RalbeTo.UI;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// A table of forums (the first row being the default for every forum) by roles; choosing a
	/// cell raises Selected for that forum and role.
	/// </summary>
	internal class ForumPermissionList : ControlBase, IPostBackEventHandler
	{
		public ForumPermissionList()
		{
		}

		private static object SelectedEvent = new object();
		public event ForumPermissionListSelectedEvent Selected
		{
			add { Events.AddHandler(SelectedEvent, value); }
			remove { Events.RemoveHandler(SelectedEvent, value); }
		}

		/// <summary>
		/// The argument is the forum ID and the role ID, separated by a colon.
		/// </summary>
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			// For example, "7:3" selects forum 7 and role 3. The default row sends
			// Settings.Current.NullIntID as its forum.
			string[] parms = eventArgument.Split(':');
			ForumPermissionListSelectedEvent handler = (ForumPermissionListSelectedEvent)Events[SelectedEvent];
			if (handler != null)
				handler(this, new ForumPermissionListEventArgs(Convert.ToInt32(parms[0]), Convert.ToInt32(parms[1])));
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Roles are loaded once, and the same list drives the header and every row, so the
			// cells line up under their headings.
			ArrayList roles = new ArrayList(Role.LoadAll());

			writer.Write("<table cellspacing=\"0\" cellpadding=\"0\" class=\"{0}\"><tr><th>Forum</th>", ListBase.TableClass);
			foreach (Role.ReadOnlyRole role in roles)
			{
				writer.Write("<th>");
				HttpUtility.HtmlEncode(role.Name, writer);
				writer.Write("</th>");
			}
			writer.Write("</tr>");

			RenderRow(writer, Settings.Current.NullIntID, "All Forums (default)", roles);
			// Forums are listed category by category, and each row is named with the category
			// followed by the forum.
			foreach (Category.ReadOnlyCategory category in Category.ReadOnlyCategories)
			{
				foreach (Forum.ReadOnlyForum forum in category.Forums)
				{
					RenderRow(writer, forum.ID, String.Format("{0} - {1}", category.Name, forum.Name), roles);
				}
			}
			writer.Write("</table>");
		}

		private void RenderRow(HtmlTextWriter writer, int forumID, string name, ArrayList roles)
		{
			writer.Write("<tr><td>");
			HttpUtility.HtmlEncode(name, writer);
			writer.Write("</td>");
			foreach (Role.ReadOnlyRole role in roles)
			{
				// GetPostBackClientHyperlink yields an href that posts back to this control with
				// the "forum:role" argument.
				writer.Write("<td class=\"edit\"><a href=\"{0}\"><img src=\"images/editIcon.gif.aspx\" alt=\"Edit\" border=\"0\" /></a></td>",
					Page.GetPostBackClientHyperlink(this, String.Format("{0}:{1}", forumID, role.ID)));
			}
			writer.Write("</tr>");
		}
	}
}
