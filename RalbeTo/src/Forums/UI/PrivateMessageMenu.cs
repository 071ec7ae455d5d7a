/*
 * Builds the private message menu as a list of parameter sets, one per link, and hands that list
 * to the SD_PrivateMessageMenu layout. Render adds the compose link and five folder links through
 * AddItem and AddFolder. It then marks every item but the last with a separator and writes the
 * layout's Layout section.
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
	/// Links to compose a private message and to each folder; the folder shown is selected.
	/// </summary>
	internal class PrivateMessageMenu : ControlBase
	{
		public PrivateMessageMenu()
		{
		}

		private void AddItem( ArrayList items, string text, string link, bool selected )
		{
			IDictionary item = GetLayoutProvider().GetParameterSet();
			item["Text"] = text;
			// The URL is HTML-encoded before it is stored in the set, as are the links in the
			// other controls here.
			item["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(link));
			item["Selected"] = selected;
			items.Add(item);
		}

		private void AddFolder( ArrayList items, string text, string key, PrivateMessageView view )
		{
			// All folders share one page and differ only in the v value: key "s" gives
			// "<page>?v=s". A folder is selected when the context's PrivateMessageView equals its
			// view.
			AddItem(items, text, String.Format("{0}?v={1}", ForumApplication.Current.Pages["c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"], key), ForumContext.Current.PrivateMessageView == view);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			ArrayList items = new ArrayList();

			AddItem(items, "Compose", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], ForumApplication.Current.IsInPage("aac0b8f6-4749-45f4-964f-75e4f3ca0022"));
			AddFolder(items, "Inbox", "i", PrivateMessageView.Inbox);
			AddFolder(items, "Sent", "s", PrivateMessageView.Sent);
			AddFolder(items, "Drafts", "d", PrivateMessageView.Drafts);
			AddFolder(items, "Flagged", "f", PrivateMessageView.Flagged);
			AddFolder(items, "Archived", "a", PrivateMessageView.Archived);

			// With the six items above, items 0 to 4 get HasSeparator true and item 5 gets false.
			for (int i = 0; i < items.Count; i++)
				((IDictionary)items[i])["HasSeparator"] = i < items.Count - 1;

			IDictionary set = GetLayoutProvider().GetParameterSet();
			set["Items"] = items;
			writer.Write(GetLayout("SD_PrivateMessageMenu").ApplySection("Layout", set));
		}
	}
}
