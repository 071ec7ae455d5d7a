/*
 * Shows a search form with keywords and a forum choice and, when the forum context carries
 * keywords, one page of matching posts from Message.Search, rendered through the SD_SearchPosts
 * layout. CreateChildControls builds the controls and fills the forum list with the forums the
 * user may view. Render runs the search, drops private, out-of-forum, too old and unreadable
 * posts, and builds one parameter set per remaining post. The button never searches itself:
 * searchButton_Click redirects to a URL that carries the keywords and forum, and Render on the
 * next request searches from the context.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components.Theme;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Searches the posts for the keywords of the forum context (the q query value), in all
	/// forums or in one, and lists the matches the user may read with a snippet of each.
	/// </summary>
	internal class SearchPosts : ControlBase, INamingContainer
	{
		protected TextBox keywordBox;
		protected DropDownList forumBox;
		protected Button searchButton;
		protected RalbeTo.UI.Paging paging;
		protected PostFilter postFilter;

		public SearchPosts()
		{
		}

		protected override void OnLoad( EventArgs e )
		{
			// The child controls must exist before Load ends so that posted form values and the
			// button's Click reach them.
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			this.keywordBox = new TextBox();
			this.forumBox = new DropDownList();
			this.searchButton = new Button();
			this.paging = new Paging();
			this.postFilter = new PostFilter();

			Controls.Add(this.keywordBox);
			Controls.Add(this.forumBox);
			Controls.Add(this.searchButton);
			Controls.Add(this.paging);
			Controls.Add(this.postFilter);

			this.keywordBox.ID = "keywordBox";
			this.forumBox.ID = "forumBox";
			this.searchButton.ID = "searchButton";
			this.searchButton.Text = "Search";
			this.searchButton.Click += new EventHandler(searchButton_Click);
			// Paging uses no postbacks; Render reads its CurrentPage to choose the page it asks
			// Message.Search for.
			this.paging.UsePostBacks = false;
			this.paging.PageSize = ForumApplication.PostsPerPage;

			if (this.forumBox.Items.Count == 0) {
				// The first entry's value is NullIntID, which Render's forum check and
				// searchButton_Click both treat as no forum limit.
				this.forumBox.Items.Add(new ListItem("All forums", Settings.Current.NullIntID.ToString()));
				foreach (Category.ReadOnlyCategory cat in Category.ReadOnlyCategories) {
					foreach (Forum.ReadOnlyForum f in cat.Forums) {
						// Root users see every forum; other users see only the forums whose
						// permission grants them CanView.
						if (!User.CurrentUser.IsRoot && !ForumPermission.GetForUser(User.CurrentUser.ID, f.ID).CanView)
							continue;
						ListItem item = new ListItem(String.Format("{0} - {1}", cat.Name, f.Name), f.ID.ToString());
						// Preselects the forum named by the context, so a search limited to one
						// forum shows that forum again.
						item.Selected = f.ID == ForumContext.Current.ForumID;
						this.forumBox.Items.Add(item);
					}
				}
				if (ForumContext.Current.Keywords != null)
					this.keywordBox.Text = ForumContext.Current.Keywords;
			}
		}

		protected override void Render( HtmlTextWriter writer )
		{
			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();

			this.AddToParameters(set, "KeywordBox", this.keywordBox);
			this.AddToParameters(set, "ForumBox", this.forumBox);
			this.AddToParameters(set, "SearchButton", this.searchButton);

			string keywords = ForumContext.Current.Keywords;
			int total = 0;
			ArrayList results = new ArrayList();
			if (keywords != null) {
				// The words split on single spaces are used only to mark matches in each snippet;
				// the search itself gets the whole string.
				string[] words = keywords.Split(' ');
				Hashtable permissions = new Hashtable();
				// total is the count reported by Message.Search. The skips below do not lower it,
				// and it also feeds the paging and the post filter.
				foreach (Message m in Message.Search(keywords, this.paging.CurrentPage, this.paging.PageSize, out total)) {
					if (m.IsPrivate)
						continue;
					if (ForumContext.Current.ForumID != Settings.Current.NullIntID && m.ForumID != ForumContext.Current.ForumID)
						continue;
					if (ForumContext.Current.FilterOlderThan != Settings.Current.NullDateTime && m.Created < ForumContext.Current.FilterOlderThan)
						continue;
					// Permissions are cached by forum ID for this render, so ten hits in two
					// forums load at most two permissions. Root gets a ForumPermission built with
					// true instead of a lookup.
					ForumPermission fp = permissions[m.ForumID] as ForumPermission;
					if (fp == null) {
						fp = User.CurrentUser.IsRoot ? new ForumPermission(true) : ForumPermission.GetForUser(User.CurrentUser.ID, m.ForumID);
						permissions[m.ForumID] = fp;
					}
					// A post is listed only when its forum grants both view and read.
					if (!fp.CanView || !fp.CanRead)
						continue;

					IDictionary resultSet = provider.GetParameterSet();
					resultSet["Subject"] = HttpUtility.HtmlEncode(m.Subject);
					resultSet["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, m.ID)));
					resultSet["Author"] = HttpUtility.HtmlEncode(new User.ReadOnlyUser(m.UserID).Username);
					resultSet["Posted"] = String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(m.Created), RalbeTo.Context.Current.FormatTime(m.Created));
					resultSet["Snippet"] = TextFilter.Filter.GetSearchSnippet(m.Body, words, "hilight");
					results.Add(resultSet);
				}
			}
			// Searched lets the layout tell "no search made" apart from "no matches found".
			set["Searched"] = keywords != null;
			set["HasResults"] = results.Count > 0;
			set["Results"] = results;
			this.postFilter.AddToParameters(set, total);
			this.paging.TotalItems = total;
			this.AddToParameters(set, "Paging", this.paging);

			writer.Write(GetLayout("SD_SearchPosts").ApplySection("Layout", set));
		}

		private void searchButton_Click( object sender, EventArgs e )
		{
			// The keywords are trimmed and URL-encoded, so " red car " becomes "red+car".
			string url = String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["5c1f3482-53d8-4431-bea5-6d6e21140de7"], ForumContext.KeywordsQueryStringKey, HttpUtility.UrlEncode(this.keywordBox.Text.Trim()));
			// The forum ID is appended only when a single forum was picked; "All forums" leaves it
			// out.
			if (this.forumBox.SelectedValue != Settings.Current.NullIntID.ToString())
				url += String.Format("&{0}={1}", ForumContext.ForumIDQueryStringKey, this.forumBox.SelectedValue);
			// Redirect with true ends the request here, so Render does not run for this postback.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(url), true);
		}
	}
}
