/*
 * Renders one page of messages through the "SD_PostView" layout. The forum context chooses the
 * source in this order: a topic, a user, an IP address, then all messages, optionally only those
 * awaiting moderation. Each message is then filtered by the user's rights in its own forum, which
 * GetPermissions looks up once per forum and caches. Each shown post carries its body, avatar,
 * attachments and the commands its rights allow, and approval is posted back to this control
 * through IPostBackEventHandler. When a topic is shown, the control also counts a view, marks the
 * topic read, and adds move and join tools for moderators.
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
	/// Shows posts, one page at a time: of the current topic, of a user, from an IP address
	/// (moderators), awaiting moderation (moderators) or all posts, each with the commands the
	/// user may use on it. Posts awaiting moderation are shown to moderators only, who approve
	/// them by postback.
	/// </summary>
	internal class PostView : ControlBase, INamingContainer, IPostBackEventHandler
	{
		protected RalbeTo.UI.Paging paging;
		protected PostFilter postFilter;
		private Hashtable _permissions = new Hashtable();

		public PostView()
		{
		}

		/// <summary>
		/// A topic needs view and read rights in its forum.
		/// </summary>
		private void EnsureSecurity() {
			// Only a topic view is checked against the context's rights; other listings are
			// filtered message by message in Render.
			if (ForumContext.Current.TopicID != Settings.Current.NullIntID &&
				(!ForumContext.Current.Permissions.CanView || !ForumContext.Current.Permissions.CanRead))
				throw new SecurityViolationException();
		}

		/// <summary>
		/// The current user's rights in a forum, loaded once per forum.
		/// </summary>
		private ForumPermission GetPermissions( int forumID ) {
			// The cache is keyed by forum ID, so a page mixing forums looks up each forum once.
			ForumPermission fp = _permissions[forumID] as ForumPermission;
			if (fp == null) {
				// Root users get a permission object built with true instead of a lookup.
				fp = User.CurrentUser.IsRoot ? new ForumPermission(true) : ForumPermission.GetForUser(User.CurrentUser.ID, forumID);
				_permissions[forumID] = fp;
			}
			return fp;
		}

		/// <summary>
		/// Approves the post whose ID is the argument; needs the moderate right in its forum.
		/// </summary>
		void IPostBackEventHandler.RaisePostBackEvent( string eventArgument )
		{
			// The argument is the message ID carried by the Approve link, and the moderate right
			// is checked in that message's own forum rather than the context's forum.
			Message m = Message.LoadMessage(Convert.ToInt32(eventArgument));
			if (m.IsPrivate || !GetPermissions(m.ForumID).CanModerate)
				throw new SecurityViolationException();
			// An already approved message is left alone, so a repeated postback changes nothing.
			if (!m.IsApproved)
				m.Approve();
		}

		protected override void CreateChildControls()
		{
			EnsureSecurity();

			this.paging = new Paging();
			this.postFilter = new PostFilter();
			Controls.Add(this.paging);
			Controls.Add(this.postFilter);

			// Paging uses links with query strings instead of postbacks.
			this.paging.UsePostBacks = false;
			this.paging.PageSize = ForumApplication.PostsPerPage;
		}

		private string PageLink( string pageID, string query )
		{
			// The built URL is HTML-encoded for the layout; every command link goes through here
			// except the approve postback.
			return HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}", ForumApplication.Current.Pages[pageID], query)));
		}

		private void AddCommand( ArrayList commands, string text, string link )
		{
			IDictionary command = GetLayoutProvider().GetParameterSet();
			command["Text"] = text;
			command["Link"] = link;
			commands.Add(command);
		}

		private static void SetSeparators( ArrayList list )
		{
			for (int i = 0; i < list.Count; i++)
				((IDictionary)list[i])["HasSeparator"] = i < list.Count - 1;
		}

		protected override void Render( HtmlTextWriter writer )
		{
			EnsureSecurity();
			EnsureChildControls();

			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();
			ForumContext fc = ForumContext.Current;
			User user = User.CurrentUser;

			int total;
			Message[] messages;
			// The order decides which filter applies when several are set; for example, with both
			// a topic and a user, only the topic is used.
			if (fc.TopicID != Settings.Current.NullIntID)
				messages = Message.LoadPage(fc.TopicID, Settings.Current.NullIntID, null, false, fc.FilterOlderThan, fc.DateSortOrder == DateSortOrder.NewestFirst, this.paging.CurrentPage, this.paging.PageSize, out total);
			else if (fc.UserID != Settings.Current.NullIntID)
				messages = Message.LoadPage(Settings.Current.NullIntID, fc.UserID, null, false, fc.FilterOlderThan, fc.DateSortOrder == DateSortOrder.NewestFirst, this.paging.CurrentPage, this.paging.PageSize, out total);
			else if (fc.IP != null)
				messages = Message.LoadPage(Settings.Current.NullIntID, Settings.Current.NullIntID, fc.IP, false, fc.FilterOlderThan, fc.DateSortOrder == DateSortOrder.NewestFirst, this.paging.CurrentPage, this.paging.PageSize, out total);
			else
				messages = Message.LoadPage(Settings.Current.NullIntID, Settings.Current.NullIntID, null, fc.AwaitingModeration, fc.FilterOlderThan, fc.DateSortOrder == DateSortOrder.NewestFirst, this.paging.CurrentPage, this.paging.PageSize, out total);

			ArrayList postSets = new ArrayList();
			foreach (Message m in messages) {
				ForumPermission fp = GetPermissions(m.ForumID);
				// Messages in forums the user cannot view or read are skipped, though they were
				// still counted in total.
				if (!fp.CanView || !fp.CanRead)
					continue;
				// Posts from an IP and unapproved posts are shown to moderators only.
				if ((fc.IP != null || fc.AwaitingModeration) && fc.TopicID == Settings.Current.NullIntID && fc.UserID == Settings.Current.NullIntID && !fp.CanModerate)
					continue;
				// In every listing, unapproved messages appear only to moderators of their forum.
				if (!m.IsApproved && !fp.CanModerate)
					continue;
				// The unread filter applies only outside a topic and only to registered users.
				if (fc.Unread && fc.TopicID == Settings.Current.NullIntID && !user.IsGuest && !Topic.HasUnread(m.TopicID, user.ID))
					continue;

				IDictionary postSet = provider.GetParameterSet();
				User.ReadOnlyUser author = new User.ReadOnlyUser(m.UserID);
				postSet["Subject"] = HttpUtility.HtmlEncode(m.Subject);
				postSet["Link"] = PageLink("8a394417-f0e9-49eb-8589-a30f0ad6472f", String.Format("{0}={1}", ForumContext.MessageIDQueryStringKey, m.ID));
				postSet["Author"] = HttpUtility.HtmlEncode(author.Username);
				postSet["ProfileLink"] = PageLink("457d0cac-f1c2-4062-965d-1dd4db9f80be", String.Format("{0}={1}", ForumContext.UserIDQueryStringKey, m.UserID));
				postSet["Posted"] = String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(m.Created), RalbeTo.Context.Current.FormatTime(m.Created));
				// The body goes through the text filter's render-time pass instead of HTML
				// encoding.
				postSet["Body"] = TextFilter.Filter.FilterRenderTime(m.Body, true);

				bool hasAvatar = false;
				if (!author.IsGuest) {
					ReadOnlyForumUserProfile profile = ReadOnlyForumUserProfile.LoadProfile(m.UserID);
					// An avatar is shown only when the profile turns it on and an avatar is set.
					hasAvatar = profile.ShowAvatar && profile.AvatarID != Settings.Current.NullIntID;
					if (hasAvatar)
						postSet["AvatarLink"] = HttpUtility.HtmlEncode(String.Format("{0}?avatarID={1}", Globals.UriHelper("~\\image.aspx"), profile.AvatarID));
				}
				postSet["HasAvatar"] = hasAvatar;

				ArrayList attachments = new ArrayList();
				foreach (Attachment a in Attachment.LoadAll(m.ID)) {
					IDictionary attachmentSet = provider.GetParameterSet();
					attachmentSet["Filename"] = HttpUtility.HtmlEncode(a.Filename);
					attachmentSet["Link"] = HttpUtility.HtmlEncode(fc.GetAttachmentLink(a.ID));
					attachmentSet["FileSize"] = RalbeTo.Context.Current.FormatSize(a.FileSize);
					attachments.Add(attachmentSet);
				}
				postSet["HasAttachments"] = attachments.Count > 0;
				postSet["Attachments"] = attachments;

				ArrayList commands = new ArrayList();
				// A post counts as the user's own only for registered users, matching the editor's
				// rule.
				bool own = !user.IsGuest && m.UserID == user.ID;
				if (fp.CanReply) {
					AddCommand(commands, "Reply", PageLink("8f69d5f3-0993-4391-b9e9-cde01b3fcc62", String.Format("{0}={1}", ForumContext.MessageIDQueryStringKey, m.ID)));
					AddCommand(commands, "Quote", PageLink("8f69d5f3-0993-4391-b9e9-cde01b3fcc62", String.Format("{0}={1}&{2}=true", ForumContext.MessageIDQueryStringKey, m.ID, ForumContext.QuoteQueryStringKey)));
				}
				if ((own && fp.CanEdit) || fp.CanEditOthers)
					AddCommand(commands, "Edit", PageLink("8f69d5f3-0993-4391-b9e9-cde01b3fcc62", String.Format("{0}={1}&{2}=true", ForumContext.MessageIDQueryStringKey, m.ID, ForumContext.EditingQueryStringKey)));
				if ((own && fp.CanDelete) || fp.CanModerate)
					AddCommand(commands, "Delete", PageLink("fffafc46-af3c-43c7-a5f6-79699805c91d", String.Format("{0}={1}", ForumContext.MessageIDQueryStringKey, m.ID)));
				if (fp.CanModerate && !m.IsApproved)
					AddCommand(commands, "Approve", Page.GetPostBackClientHyperlink(this, m.ID.ToString()));
				if (fp.CanModerate)
					AddCommand(commands, HttpUtility.HtmlEncode(m.IP), PageLink("51bc038d-6fef-4904-b6ff-791ca3cebd03", String.Format("{0}={1}", ForumContext.IPQueryStringKey, m.IP)));
				if (fp.CanModerate && !m.IsTopic)
					AddCommand(commands, "Split", PageLink("4d2d0b3a-4de9-4c6e-a692-e62d27f94a39", String.Format("{0}={1}", ForumContext.MessageIDQueryStringKey, m.ID)));
				SetSeparators(commands);
				postSet["Commands"] = commands;

				postSets.Add(postSet);
			}

			// Topic tools work on the first message of the topic.
			ArrayList topicCommands = new ArrayList();
			if (fc.TopicID != Settings.Current.NullIntID) {
				// A view is counted and the topic marked read each time a topic view renders.
				Topic.CountView(fc.TopicID);
				if (!user.IsGuest)
					Topic.MarkRead(fc.TopicID, user.ID);
				if (fc.Permissions.CanModerate) {
					int count;
					// Loading page 0 with a page size of 1, oldest first and no date filter,
					// yields the topic's first message, which is the one the join command needs.
					int first = Message.LoadPage(fc.TopicID, Settings.Current.NullIntID, null, false, Settings.Current.NullDateTime, false, 0, 1, out count)[0].ID;
					AddCommand(topicCommands, "Move", PageLink("0668ee12-e2f8-4439-88c4-601477fc49af", String.Format("{0}={1}", ForumContext.TopicIDQueryStringKey, fc.TopicID)));
					AddCommand(topicCommands, "Join", PageLink("7507db61-c4aa-40d7-b6e3-8801bfa3ad2b", String.Format("{0}={1}", ForumContext.MessageIDQueryStringKey, first)));
				}
			}
			SetSeparators(topicCommands);
			set["TopicCommands"] = topicCommands;

			set["HasPosts"] = postSets.Count > 0;
			set["Posts"] = postSets;
			// The total comes from LoadPage, before the per-message filtering above.
			this.postFilter.AddToParameters(set, total);
			this.paging.TotalItems = total;
			this.AddToParameters(set, "Paging", this.paging);

			writer.Write(GetLayout("SD_PostView").ApplySection("Layout", set));
		}
	}
}
