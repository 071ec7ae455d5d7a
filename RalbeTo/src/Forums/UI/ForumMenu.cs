/*
 * Builds the main menu as a list of item parameter sets for the SD_ForumMenu layout. Which items
 * appear depends on the current user: guest or not, root or moderator of a category, and holder of
 * a site permission. After all items are added, each item except the last is marked to draw a
 * separator.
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
	/// The main menu: home, search, members, and for users watched topics and private messages,
	/// for moderators the posts awaiting moderation, for site administrators the control panel.
	/// </summary>
	internal class ForumMenu : ControlBase
	{
		/// <summary>
		/// This is the permission key passed to HasPermission to decide whether the Control Panel
		/// item is shown.
		/// </summary>
		private const string SiteAdministratorPermission = "38f3e04b-8d29-4002-9d43-fc21a4a79ae8";

		public ForumMenu()
		{
		}

		/// <summary>
		/// Item text is not encoded because callers pass constants; the link goes through BuildUrl
		/// and is then HTML-encoded.
		/// </summary>
		private void AddItem( ArrayList items, string text, string link, bool selected )
		{
			IDictionary item = GetLayoutProvider().GetParameterSet();
			item["Text"] = text;
			item["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(link));
			item["Selected"] = selected;
			items.Add(item);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			ForumApplication app = ForumApplication.Current;
			ArrayList items = new ArrayList();

			AddItem(items, "Home", app.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"], app.IsInPage("8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"));
			AddItem(items, "Search", app.Pages["5c1f3482-53d8-4431-bea5-6d6e21140de7"], app.IsInPage("5c1f3482-53d8-4431-bea5-6d6e21140de7"));
			AddItem(items, "Members", app.Pages["032e0bbe-bf9b-4382-bc08-ea1664befa44"], app.IsInPage("032e0bbe-bf9b-4382-bc08-ea1664befa44"));

			// Guests get neither Watched Topics nor Private Messages.
			if (!User.CurrentUser.IsGuest) {
				// This link is a page plus a query flag, so it is marked selected from the
				// context's Watched flag instead of IsInPage.
				AddItem(items, "Watched Topics", String.Format("{0}?{1}=true", app.Pages["11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6"], ForumContext.WatchedQueryStringKey), ForumContext.Current.Watched);
				AddItem(items, "Private Messages", app.Pages["c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"], app.IsInPage("c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"));
			}

			// A moderator of any forum sees the moderation queue.
			if (User.CurrentUser.IsRoot || Components.Category.LoadModeratableReadOnly().Count > 0)
				AddItem(items, "Awaiting Moderation", String.Format("{0}?{1}=true", app.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.AwaitingModerationQueryStringKey), ForumContext.Current.AwaitingModeration);

			if (User.CurrentUser.HasPermission(SiteAdministratorPermission))
				AddItem(items, "Control Panel", PageBase.GetPageUri(typeof(RalbeTo.Forums.Admin.Pages.ControlPanelHome)), false);

			// With five items, items 0 to 3 get HasSeparator true and item 4 gets false.
			for (int i = 0; i < items.Count; i++)
				((IDictionary)items[i])["HasSeparator"] = i < items.Count - 1;

			IDictionary set = GetLayoutProvider().GetParameterSet();
			set["Items"] = items;
			writer.Write(GetLayout("SD_ForumMenu").ApplySection("Layout", set));
		}
	}
}
