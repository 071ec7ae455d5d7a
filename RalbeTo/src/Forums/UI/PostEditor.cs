/*
 * Works in one of three modes taken from the forum context. With no message ID it starts a new
 * topic in the current forum; with a message ID and the editing flag it edits that message;
 * otherwise it replies to it. EnsureSecurity applies the rights for the current mode in
 * CreateChildControls, Render and the post handler. The controls are filled only on the first
 * request, and an Initialized flag kept in view state preserves the user's input across postbacks.
 * Posting filters and validates the message, then checks the poll and attachments, and saves only
 * when all of them are valid before redirecting to the saved message.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Writes a post: a new topic in the current forum, a reply (or a quote) to the current
	/// message, or an edit of it; with topic type, poll and attachments where the user may.
	/// </summary>
	internal class PostEditor : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected TextBox subjectBox;
		protected RichTextBox bodyBox;
		protected DropDownList topicTypeBox;
		protected CreateEditPoll pollEditor;
		protected AttachmentsEditor attachmentBox;
		protected Button postButton;
		protected Button cancelButton;

		public PostEditor()
		{
		}

		private bool IsNewTopic {
			// Without a message ID the post is a new topic, so both editing and replying need a
			// message ID.
			get { return ForumContext.Current.MessageID == Settings.Current.NullIntID; }
		}

		private bool IsEditing {
			// The editing flag counts only when there is a message; otherwise the post is a new
			// topic.
			get { return !IsNewTopic && ForumContext.Current.Editing; }
		}

		/// <summary>
		/// A new topic needs the post right, a reply the reply right on an unlocked topic, an edit
		/// the edit right on one's own post or the right to edit others' posts.
		/// </summary>
		private void EnsureSecurity() {
			ForumPermission fp = ForumContext.Current.Permissions;
			// Every mode needs a forum in the context and view and read rights there.
			if (ForumContext.Current.ForumID == Settings.Current.NullIntID || !fp.CanView || !fp.CanRead)
				throw new SecurityViolationException();

			if (IsNewTopic) {
				if (!fp.CanPost)
					throw new SecurityViolationException();
			} else if (IsEditing) {
				Message m = Message.LoadMessage(ForumContext.Current.MessageID);
				bool own = !User.CurrentUser.IsGuest && m.UserID == User.CurrentUser.ID;
				// Private messages are never editable here. A user's own post needs the edit
				// right, and anyone else's needs the edit-others right. A guest's post never
				// counts as their own, even when the IDs match.
				if (m.IsPrivate || !((own && fp.CanEdit) || fp.CanEditOthers))
					throw new SecurityViolationException();
			} else {
				// Moderators may reply to locked topics; everyone else is refused.
				if (!fp.CanReply || (ForumContext.Current.CurrentTopic.TopicLocked && !fp.CanModerate))
					throw new SecurityViolationException();
			}
		}

		protected override void OnLoad( EventArgs e )
		{
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			EnsureSecurity();

			this.validationSummary = new ComponentValidationSummary();
			this.subjectBox = new TextBox();
			this.bodyBox = new RichTextBox();
			this.topicTypeBox = new DropDownList();
			this.pollEditor = new CreateEditPoll();
			this.attachmentBox = new AttachmentsEditor();
			this.postButton = new Button();
			this.cancelButton = new Button();

			Controls.Add(this.validationSummary);
			Controls.Add(this.subjectBox);
			Controls.Add(this.bodyBox);
			Controls.Add(this.topicTypeBox);
			Controls.Add(this.pollEditor);
			this.pollEditor.ID = "pollEditor";
			Controls.Add(this.attachmentBox);
			this.attachmentBox.ID = "attachmentBox";
			Controls.Add(this.postButton);
			this.postButton.ID = "postButton";
			Controls.Add(this.cancelButton);
			this.cancelButton.ID = "cancelButton";

			this.subjectBox.ID = "subjectBox";
			this.bodyBox.ID = "bodyBox";
			this.topicTypeBox.ID = "topicTypeBox";
			this.postButton.Click += new EventHandler(postButton_Click);
			this.cancelButton.Click += new EventHandler(cancelButton_Click);

			// Only the first request fills the controls; later requests find the view-state flag
			// set and keep the posted values.
			if (!Initialized) {
				// Normal is always offered; Sticky and Announcement are added only with their
				// rights.
				this.topicTypeBox.Items.Add(new ListItem("Normal", TopicTypes.Normal.ToString()));
				if (ForumContext.Current.Permissions.CanSticky)
					this.topicTypeBox.Items.Add(new ListItem("Sticky", TopicTypes.Sticky.ToString()));
				if (ForumContext.Current.Permissions.CanAnnounce)
					this.topicTypeBox.Items.Add(new ListItem("Announcement", TopicTypes.Announcement.ToString()));

				if (!IsNewTopic) {
					Message m = Message.LoadMessage(ForumContext.Current.MessageID);
					if (IsEditing) {
						this.subjectBox.Text = m.Subject;
						this.bodyBox.Text = m.Body;
						this.attachmentBox.MessageID = m.ID;
					} else {
						// The prefix is added only once: "Hello" becomes "RE:Hello", while
						// "RE:Hello" stays unchanged.
						this.subjectBox.Text = ForumContext.Current.CurrentTopic.Subject.StartsWith("RE:") ? ForumContext.Current.CurrentTopic.Subject : String.Format("RE:{0}", ForumContext.Current.CurrentTopic.Subject);
						if (ForumContext.Current.Quote)
							this.bodyBox.Text = String.Format("[quote user={1}]{0}[/quote]", m.Body, new User.ReadOnlyUser(m.UserID).Username);
					}
				}

				this.postButton.Text = "Post";
				this.cancelButton.Text = "Cancel";
				this.Initialized = true;
			}
		}

		protected override void Render( HtmlTextWriter writer )
		{
			EnsureSecurity();

			ForumPermission fp = ForumContext.Current.Permissions;
			IDictionary set = GetLayoutProvider().GetParameterSet();

			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "SubjectBox", this.subjectBox);
			this.AddToParameters(set, "MessageBox", this.bodyBox);

			// The type box and poll editor are offered only for new topics, matching the checks in
			// the post handler.
			bool canSetTopicType = IsNewTopic && (fp.CanSticky || fp.CanAnnounce);
			set["CanSetTopicType"] = canSetTopicType;
			if (canSetTopicType)
				this.AddToParameters(set, "TopicTypeBox", this.topicTypeBox);

			bool canCreatePoll = IsNewTopic && fp.CanCreatePoll;
			set["CanCreatePoll"] = canCreatePoll;
			if (canCreatePoll)
				this.AddToParameters(set, "PollEditor", this.pollEditor);

			set["CanAttach"] = fp.CanAttach;
			if (fp.CanAttach)
				this.AddToParameters(set, "AttachmentBox", this.attachmentBox);

			this.AddToParameters(set, "PostButton", this.postButton);
			this.AddToParameters(set, "CancelButton", this.cancelButton);

			writer.Write(GetLayout("SD_PostEditor").ApplySection("Layout", set));
		}

		[System.ComponentModel.Bindable(false)]
		[System.ComponentModel.Browsable(false)]
		public bool Initialized{
			get{
				object o = this.ViewState["initialized"];
				// A missing view-state entry reads as false, so the first request fills the
				// controls.
				return o != null && (bool)o;
			}
			set{
				this.ViewState["initialized"] = value;
			}
		}

		private void postButton_Click( object sender, EventArgs e )
		{
			// Rights are checked again before anything is written.
			EnsureSecurity();

			ForumPermission fp = ForumContext.Current.Permissions;
			Message m;
			if (IsNewTopic) {
				TopicTypes topicType = TopicTypes.Normal;
				// Users without the sticky or announce right always get Normal, whatever value was
				// posted.
				if (fp.CanSticky || fp.CanAnnounce)
					topicType = (TopicTypes)Enum.Parse(typeof(TopicTypes), this.topicTypeBox.SelectedValue);
				m = Message.NewTopic(ForumContext.Current.ForumID, topicType);
			} else if (IsEditing) {
				// An edit changes the loaded message in place, so saving it updates that message.
				m = Message.LoadMessage(ForumContext.Current.MessageID);
			} else {
				m = Message.NewReply(ForumContext.Current.TopicID);
			}

			// Both fields go through the text filter before validation, so IsValid checks the
			// filtered text.
			m.Subject = TextFilter.Filter.FilterText(this.subjectBox.Text, false);
			m.Body = TextFilter.Filter.FilterText(this.bodyBox.Text, true);

			// An invalid message is registered with the context and nothing is saved.
			if (!m.IsValid) {
				RalbeTo.Context.Current.AddInvalidComponent(m);
				return;
			}

			// The poll is checked before anything is saved, so an invalid poll saves nothing.
			Poll poll = null;
			// A question that is empty or only spaces means no poll is wanted.
			if (IsNewTopic && fp.CanCreatePoll && this.pollEditor.Question.Trim() != String.Empty) {
				// This poll is built with the null topic ID only to validate it, because the topic
				// does not exist until the message is saved.
				poll = Poll.NewPoll(Settings.Current.NullIntID);
				poll.Question = this.pollEditor.Question;
				poll.SetOptions(this.pollEditor.Options);
				if (!poll.IsValid) {
					RalbeTo.Context.Current.AddInvalidComponent(poll);
					return;
				}
			}

			// New attachments are taken before saving; if the context then reports any invalid
			// component, the post is not saved.
			if (fp.CanAttach) {
				this.attachmentBox.AttachNew();
				if (!RalbeTo.Context.Current.AreComponentsValid)
					return;
			}

			m.Save();

			if (poll != null) {
				// A second poll is built with the topic ID from the saved message, and that poll
				// is the one saved.
				Poll topicPoll = Poll.NewPoll(m.TopicID);
				topicPoll.Question = poll.Question;
				topicPoll.SetOptions(this.pollEditor.Options);
				topicPoll.Save();
			}

			if (fp.CanAttach) {
				// The attachments are bound to the saved message's ID, which a new post has only
				// after Save, and are then committed.
				this.attachmentBox.NoLoad = true;
				this.attachmentBox.MessageID = m.ID;
				this.attachmentBox.Commit(false);
			}

			// The author is told when someone else edited the post.
			if (IsEditing && m.UserID != User.CurrentUser.ID)
				Emails.CreatePostEditedNotificationEmail(User.LoadUser(m.UserID), User.CurrentUser, m);

			// The redirect ends the request and leads to the saved message.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, m.ID)), true);
		}

		private void cancelButton_Click( object sender, EventArgs e )
		{
			// Rollback is called on the attachment editor before either redirect.
			this.attachmentBox.Rollback();
			// A new topic returns to the forum it was started in; a reply or edit returns to the
			// message it concerns.
			if (IsNewTopic)
				Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6"], ForumContext.ForumIDQueryStringKey, ForumContext.Current.ForumID)), true);
			else
				Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, ForumContext.Current.MessageID)), true);
		}
	}
}
