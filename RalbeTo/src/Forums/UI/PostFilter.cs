/*
 * Builds two drop-down lists, one for post sort order and one for a date filter, but renders
 * nothing itself; AddToParameters hands the lists and unread-filter values to other code through a
 * dictionary. CreateChildControls fills the lists once, guarded by a view-state flag, and
 * preselects items from the current sort order and the query string. Choosing an item posts back
 * and redirects to the current URL with the new value in the query string and the forum action
 * cleared.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using System.ComponentModel;
using RalbeTo.Security;

namespace RalbeTo.Forums.UI {
	internal class PostFilter : ControlBase, INamingContainer {
		protected System.Web.UI.WebControls.DropDownList sortPostBox;
		protected System.Web.UI.WebControls.DropDownList showNewerThanBox;

		public PostFilter() {

		}

		protected override void CreateChildControls () {
			sortPostBox = new DropDownList ();
			showNewerThanBox = new DropDownList ();
			this.Controls.Add (sortPostBox);
			this.Controls.Add (showNewerThanBox);
			// Handlers are attached on every build, including postbacks, so SelectedIndexChanged
			// can still fire after the lists come back from view state.
			sortPostBox.SelectedIndexChanged += new EventHandler (sortPostBox_SelectedIndexChanged);
			showNewerThanBox.SelectedIndexChanged += new EventHandler (showNewerThanBox_SelectedIndexChanged);
			// Items are added only on the first build; on postback the lists and their selections
			// are restored from view state instead.
			if (!this.Initialized) {
				sortPostBox.Items.Add (new ListItem ("Oldest first", "o"));
				sortPostBox.Items.Add (new ListItem ("Newest first", "n"));

				// If the sort order is neither value, no index is set here and the list keeps its
				// default selection.
				if (ForumContext.Current.DateSortOrder == DateSortOrder.NewestFirst) {
					sortPostBox.SelectedIndex = 1;
				} else if (ForumContext.Current.DateSortOrder == DateSortOrder.OldestFirst) {
					sortPostBox.SelectedIndex = 0;
				}

				showNewerThanBox.Items.Add (new ListItem ("All Posts", ""));
				showNewerThanBox.Items.Add (new ListItem ("1 Day", "1d"));
				showNewerThanBox.Items.Add (new ListItem ("7 Days", "7d"));
				showNewerThanBox.Items.Add (new ListItem ("2 Weeks", "2w"));
				showNewerThanBox.Items.Add (new ListItem ("1 Month", "1m"));
				showNewerThanBox.Items.Add (new ListItem ("3 Month", "3m"));
				showNewerThanBox.Items.Add (new ListItem ("6 Month", "6m"));
				showNewerThanBox.Items.Add (new ListItem ("1 Year", "1y"));

				// A value that matches no item falls back to "All Posts"; when the key is absent,
				// nothing is selected explicitly.
				if (Context.Request [ForumContext.FilterOlderThanQueryStringKey] != null) {
					ListItem oLi = showNewerThanBox.Items.FindByValue (Context.Request [ForumContext.FilterOlderThanQueryStringKey]);
					if (oLi != null) {
						oLi.Selected = true;
					} else {
						showNewerThanBox.Items [0].Selected = true;
					}
				}

				sortPostBox.AutoPostBack = true;
				showNewerThanBox.AutoPostBack = true;
				this.Initialized = true;
			}
		}

		[Bindable(false), Browsable(false)]
		protected bool Initialized {
			get {
				// A missing entry reads as false, so a fresh control takes the initialization
				// branch.
				object oVal = ViewState ["initialized"];
				return (oVal != null && (bool)oVal);
			}
			set {
				ViewState ["initialized"] = value;
			}
		}
	
		public virtual bool AddToParameters (System.Collections.IDictionary p, int postCount) {
			// The sort box is offered only when there are no keywords and at least one post.
			if (ForumContext.Current.Keywords == null && postCount > 0) {
				this.AddToParameters (p, "SortBox", sortPostBox);
			}
			this.AddToParameters (p, "DateFilterBox", showNewerThanBox);

			p ["ShowUnreadFilter"] = !User.CurrentUser.IsGuest;
			p ["UnreadFilter"] = ForumContext.Current.Unread;
			// The link flips the flag (Unread true writes "False"), clears the forum action and is
			// HTML-encoded.
			p ["UnreadToggleLink"] = System.Web.HttpUtility.HtmlEncode (Globals.ModifyQueryValue (Globals.ModifyQueryValue (ForumContext.Current.SwapMessageIDForTopicID (), ForumContext.UnreadQueryStringKey, (!ForumContext.Current.Unread).ToString ()), ForumContext.ForumActionQueryStringKey, string.Empty));

			return true;
		}

		protected override void Render(System.Web.UI.HtmlTextWriter writer) {
			// Don't render anything, done by other classes
		}

		private void sortPostBox_SelectedIndexChanged(object sender, System.EventArgs e) {
			// Passing true to Redirect ends the current response, so nothing after this runs.
			this.Context.Response.Redirect (Globals.ModifyQueryValue (Globals.ModifyQueryValue (ForumContext.Current.SwapMessageIDForTopicID (), ForumContext.DateSortOrderQueryStringKey, sortPostBox.SelectedValue), ForumContext.ForumActionQueryStringKey, string.Empty), true);
		}
		private void showNewerThanBox_SelectedIndexChanged(object sender, System.EventArgs e) {
			this.Context.Response.Redirect (Globals.ModifyQueryValue (Globals.ModifyQueryValue (ForumContext.Current.SwapMessageIDForTopicID (), ForumContext.FilterOlderThanQueryStringKey, showNewerThanBox.SelectedValue), ForumContext.ForumActionQueryStringKey, string.Empty), true);
		}
	}
}
