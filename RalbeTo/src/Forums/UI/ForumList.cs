/*
 * Builds a nested list for the SD_ForumList layout: categories, each holding the forums the
 * current user may view. Each forum carries its topic and post counts and, when it has topics,
 * details of its first topic from a one-item page. Every text value is HTML-encoded, and every
 * link is built with BuildUrl.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components.Theme;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Lists the categories (all, or the one in the forum context) with the forums in them the
	/// current user may view.
	/// </summary>
	internal class ForumList : ControlBase
	{
		public ForumList()
		{
		}

		protected override void Render( HtmlTextWriter writer )
		{
			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();
			ArrayList categories = new ArrayList();

			foreach (Category.ReadOnlyCategory cat in Category.ReadOnlyCategories) {
				// With a category ID in the context, only that category is listed; with NullIntID,
				// all categories are.
				if (ForumContext.Current.CategoryID != Settings.Current.NullIntID && cat.ID != ForumContext.Current.CategoryID)
					continue;

				ArrayList forums = new ArrayList();
				foreach (Forum.ReadOnlyForum f in cat.Forums) {
					// Root users skip the per-forum lookup and get a permission built with true.
					ForumPermission fp = User.CurrentUser.IsRoot ? new ForumPermission(true) : ForumPermission.GetForUser(User.CurrentUser.ID, f.ID);
					// Hidden forums are skipped, but their category is still listed, possibly with
					// no forums.
					if (!fp.CanView)
						continue;

					IDictionary forumSet = provider.GetParameterSet();
					int topics;
					// This asks for page 0 with size 1, which yields at most one topic plus the
					// total topic count, and passes the user's moderation right.
					Topic.ReadOnlyTopicCollection latest = Topic.LoadTopicPage(f.ID, fp.CanModerate, 0, 1, out topics);
					forumSet["Name"] = HttpUtility.HtmlEncode(f.Name);
					forumSet["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6"], ForumContext.ForumIDQueryStringKey, f.ID)));
					forumSet["Description"] = HttpUtility.HtmlEncode(Forum.LoadForum(f.ID).Description);
					forumSet["Topics"] = topics;
					forumSet["Posts"] = Forum.CountPosts(f.ID);
					// The LastPost* and IsNew keys are set only when HasLastPost is true.
					forumSet["HasLastPost"] = latest.Count > 0;
					if (latest.Count > 0) {
						Topic.ReadOnlyTopic t = latest[0];
						// LastPosted is compared with UtcNow, so a topic counts as new while its
						// age is under NewPostThreshold.
						forumSet["IsNew"] = DateTime.UtcNow - t.LastPosted < ForumApplication.NewPostThreshold;
						forumSet["LastPostLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, t.ID)));
						forumSet["LastPostSubject"] = HttpUtility.HtmlEncode(t.Subject);
						forumSet["LastPostAuthor"] = HttpUtility.HtmlEncode(t.Username);
						forumSet["LastPosted"] = String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(t.LastPosted), RalbeTo.Context.Current.FormatTime(t.LastPosted));
					}
					forums.Add(forumSet);
				}

				IDictionary catSet = provider.GetParameterSet();
				catSet["Name"] = HttpUtility.HtmlEncode(cat.Name);
				catSet["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"], ForumContext.CategoryIDQueryStringKey, cat.ID)));
				catSet["Forums"] = forums;
				categories.Add(catSet);
			}

			// HasCategories is false when the category filter matches nothing.
			set["HasCategories"] = categories.Count > 0;
			set["Categories"] = categories;
			writer.Write(GetLayout("SD_ForumList").ApplySection("Layout", set));
		}
	}
}
