/*
 * Lists one page of topics, either those of the current forum or those the current user watches,
 * as parameter sets for the SD_TopicList layout. EnsureSecurity guards both CreateChildControls
 * and Render. Render also calls EnsureChildControls itself, because this control has no OnLoad
 * that would do it. Each loaded topic is then filtered by age and, when asked, by unread state,
 * and completed with its view count and last post from further loads.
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
	/// The topics of the current forum, or the topics the user watches, one page at a time, with
	/// the new topic link for users who may post.
	/// </summary>
	internal class TopicList : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.Paging paging;
		protected PostFilter postFilter;

		public TopicList()
		{
		}

		/// <summary>
		/// Watched topics need a user; a forum's topics need the view permission.
		/// </summary>
		private void EnsureSecurity() {
			// In watched mode the forum is not used, so the only requirement is a signed-in user.
			if (ForumContext.Current.Watched) {
				if (User.CurrentUser.IsGuest)
					throw new SecurityViolationException();
			} else if (ForumContext.Current.ForumID == Settings.Current.NullIntID || !ForumContext.Current.Permissions.CanView)
				throw new SecurityViolationException();
		}

		protected override void CreateChildControls()
		{
			EnsureSecurity();

			this.paging = new Paging();
			this.postFilter = new PostFilter();
			Controls.Add(this.paging);
			Controls.Add(this.postFilter);

			// The page size is TopicsPerPage; CurrentPage picks which page Render loads.
			this.paging.UsePostBacks = false;
			this.paging.PageSize = ForumApplication.TopicsPerPage;
		}

		private string PostsLink( int topicID )
		{
			return HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, topicID)));
		}

		protected override void Render( HtmlTextWriter writer )
		{
			EnsureSecurity();
			EnsureChildControls();

			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();

			// The watched list never gets a new topic link, even when the forum context grants
			// CanPost.
			bool canPost = !ForumContext.Current.Watched && ForumContext.Current.Permissions.CanPost;
			set["CanPost"] = canPost;
			if (canPost)
				set["NewTopicLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8f69d5f3-0993-4391-b9e9-cde01b3fcc62"], ForumContext.ForumIDQueryStringKey, ForumContext.Current.ForumID)));

			int total;
			Topic.ReadOnlyTopicCollection topics;
			if (ForumContext.Current.Watched)
				topics = Topic.LoadWatchedTopicPage(User.CurrentUser.ID, this.paging.CurrentPage, this.paging.PageSize, out total);
			else
				topics = Topic.LoadTopicPage(ForumContext.Current.ForumID, ForumContext.Current.Permissions.CanModerate, this.paging.CurrentPage, this.paging.PageSize, out total);

			ArrayList topicSets = new ArrayList();
			foreach (Topic.ReadOnlyTopic t in topics) {
				// Topics whose last post is older than FilterOlderThan are skipped; NullDateTime
				// means no filter. total still counts the skipped topics.
				if (ForumContext.Current.FilterOlderThan != Settings.Current.NullDateTime && t.LastPosted < ForumContext.Current.FilterOlderThan)
					continue;
				// Guests never have unread topics, so with the Unread filter on they get an empty
				// list.
				bool unread = !User.CurrentUser.IsGuest && Topic.HasUnread(t.ID, User.CurrentUser.ID);
				if (ForumContext.Current.Unread && !unread)
					continue;

				// The full topic is loaded for Views and LastMessageID; the other fields come from
				// the read-only row.
				Topic topic = Topic.LoadTopic(t.ID);
				IDictionary topicSet = provider.GetParameterSet();
				topicSet["Link"] = PostsLink(t.ID);
				topicSet["Subject"] = HttpUtility.HtmlEncode(t.Subject);
				topicSet["Author"] = HttpUtility.HtmlEncode(t.Username);
				topicSet["Replies"] = t.Replies;
				topicSet["Views"] = topic.Views;
				topicSet["IsSticky"] = t.TopicType == TopicTypes.Sticky;
				topicSet["IsAnnouncement"] = t.TopicType == TopicTypes.Announcement;
				topicSet["IsLocked"] = t.TopicLocked;
				// With a threshold of 20, a topic with 20 replies is popular and one with 19 is
				// not.
				topicSet["IsPopular"] = t.Replies >= ForumApplication.PopularPostThreshold;
				// A topic is new when its last post is younger than NewPostThreshold, measured
				// from UtcNow: a post 2 hours old under a 1-day threshold counts as new.
				topicSet["IsNew"] = DateTime.UtcNow - t.LastPosted < ForumApplication.NewPostThreshold;
				topicSet["HasLastPost"] = topic.LastMessageID != Settings.Current.NullIntID;
				// Topics with no last message (NullIntID) get no last post fields.
				if (topic.LastMessageID != Settings.Current.NullIntID) {
					topicSet["LastPostLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, topic.LastMessageID)));
					topicSet["LastPostAuthor"] = HttpUtility.HtmlEncode(new User.ReadOnlyUser(Message.LoadMessage(topic.LastMessageID).UserID).Username);
					topicSet["LastPosted"] = String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(t.LastPosted), RalbeTo.Context.Current.FormatTime(t.LastPosted));
				}
				topicSets.Add(topicSet);
			}

			set["HasTopics"] = topicSets.Count > 0;
			set["Topics"] = topicSets;
			this.postFilter.AddToParameters(set, total);
			this.paging.TotalItems = total;
			this.AddToParameters(set, "Paging", this.paging);

			writer.Write(GetLayout("SD_TopicList").ApplySection("Layout", set));
		}
	}
}
