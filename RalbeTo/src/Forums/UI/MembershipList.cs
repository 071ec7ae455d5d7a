/*
 * Pages through the members list, sorted by a key and order kept in ViewState so they survive
 * postbacks. Each column header is a postback link to this control, carrying the key's enum name.
 * RaisePostBackEvent turns that name into a new sort and returns to the first page. Render then
 * loads that page, using the paging control's current page and size, and passes the total to the
 * pager.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components.Theme;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// The members, one page at a time, sorted by the column last clicked; clicking the sorted
	/// column again reverses the order.
	/// </summary>
	internal class MembershipList : ControlBase, INamingContainer, IPostBackEventHandler
	{
		protected RalbeTo.UI.Paging paging;

		public MembershipList()
		{
		}

		protected ReadOnlyForumUser.SortKey SortKey {
			get {
				object o = this.ViewState["SortKey"];
				// With nothing stored yet, the list sorts by username.
				return o == null ? ReadOnlyForumUser.SortKey.Username : (ReadOnlyForumUser.SortKey)o;
			}
			set { this.ViewState["SortKey"] = value; }
		}

		protected ReadOnlyForumUser.SortOrder SortOrder {
			get {
				object o = this.ViewState["SortOrder"];
				// With nothing stored yet, the order is ascending.
				return o == null ? ReadOnlyForumUser.SortOrder.Ascending : (ReadOnlyForumUser.SortOrder)o;
			}
			set { this.ViewState["SortOrder"] = value; }
		}

		protected override void OnLoad( EventArgs e )
		{
			// The paging control must exist before postback events are raised, since
			// RaisePostBackEvent resets its page.
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			this.paging = new Paging();
			Controls.Add(this.paging);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			EnsureChildControls();

			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();

			// The argument is the enum name, which RaisePostBackEvent parses back into a key.
			set["UsernameSortLink"] = this.Page.GetPostBackClientHyperlink(this, ReadOnlyForumUser.SortKey.Username.ToString());
			set["LocationSortLink"] = this.Page.GetPostBackClientHyperlink(this, ReadOnlyForumUser.SortKey.Location.ToString());
			set["JoinedSortLink"] = this.Page.GetPostBackClientHyperlink(this, ReadOnlyForumUser.SortKey.Joined.ToString());
			set["PostsSortLink"] = this.Page.GetPostBackClientHyperlink(this, ReadOnlyForumUser.SortKey.Posts.ToString());

			int total;
			ArrayList users = new ArrayList();
			// The out parameter total is the full member count, not the number of rows on this
			// page.
			foreach (ReadOnlyForumUser u in ReadOnlyForumUser.LoadPage(this.SortKey, this.SortOrder, this.paging.CurrentPage, this.paging.PageSize, out total)) {
				IDictionary userSet = provider.GetParameterSet();
				userSet["Username"] = HttpUtility.HtmlEncode(u.Username);
				userSet["ProfileLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["457d0cac-f1c2-4062-965d-1dd4db9f80be"], ForumContext.UserIDQueryStringKey, u.ID)));
				userSet["Location"] = HttpUtility.HtmlEncode(u.Location);
				userSet["Joined"] = RalbeTo.Context.Current.FormatDate(u.Joined);
				userSet["Posts"] = u.Posts;
				// HasWebsite is false only when Website is exactly the empty string.
				userSet["HasWebsite"] = u.Website != String.Empty;
				userSet["Website"] = HttpUtility.HtmlEncode(u.Website);
				users.Add(userSet);
			}
			set["Users"] = users;
			// The total is set before the pager is added to the parameters, so it renders with the
			// current count.
			this.paging.TotalItems = total;
			this.AddToParameters(set, "Paging", this.paging);

			writer.Write(GetLayout("SD_MembershipList").ApplySection("Layout", set));
		}

		void IPostBackEventHandler.RaisePostBackEvent( string eventArgument )
		{
			EnsureChildControls();
			// Enum.Parse throws if the argument is not a SortKey name.
			ReadOnlyForumUser.SortKey key = (ReadOnlyForumUser.SortKey)Enum.Parse(typeof(ReadOnlyForumUser.SortKey), eventArgument);
			// Clicking the column already sorted flips the order; another column starts ascending.
			// For example, Posts ascending becomes Posts descending, while a click on Location
			// gives Location ascending.
			if (key == this.SortKey)
				this.SortOrder = this.SortOrder == ReadOnlyForumUser.SortOrder.Ascending ? ReadOnlyForumUser.SortOrder.Descending : ReadOnlyForumUser.SortOrder.Ascending;
			else
				this.SortOrder = ReadOnlyForumUser.SortOrder.Ascending;
			this.SortKey = key;
			// The page is reset to 0 so a new sort always starts at the first page.
			this.paging.CurrentPage = 0;
		}
	}
}
