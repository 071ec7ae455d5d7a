/*
 * Builds the split form for the post in the forum context, with a new subject, a target forum, and
 * Split and Cancel buttons, and passes it to the SD_SplitTopic layout. EnsureSecurity runs in
 * CreateChildControls, in Render and in the Split handler, so every stage of a request repeats the
 * checks. On Split, the handler checks moderation rights on the chosen forum and calls
 * Topic.SplitTopic with the post, the forum and the filtered subject. It then mails the post's
 * author when that is someone other than the current user, and redirects to the new topic.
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
	/// Allows a moderator to split the current topic at the current post: that post and the
	/// later ones become a new topic, with a new subject, in a forum he moderates.
	/// </summary>
	internal class SplitTopic : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected TextBox subjectBox;
		protected RequiredFieldValidator subjectValidator;
		protected DropDownList forumBox;
		protected CustomValidator validForumValidator;
		protected Button splitButton;
		protected Button cancelButton;

		public SplitTopic()
		{
		}

		/// <summary>
		/// Needs moderation rights, and a post that does not start its topic.
		/// </summary>
		private void EnsureSecurity() {
			// Without a post in the context there is nothing to split.
			if (ForumContext.Current.MessageID == Settings.Current.NullIntID)
				throw new SecurityViolationException();

			// MoveTopic's own check is applied first; the post-specific rules follow.
			MoveTopic.EnsureSecurity();

			Message m = Message.LoadMessage(ForumContext.Current.MessageID);
			// A post that opens its topic cannot be split off, and private messages are refused as
			// well.
			if (m.IsTopic || m.IsPrivate)
				throw new SecurityViolationException();
		}

		protected override void OnLoad( EventArgs e )
		{
			// Creating the children before Load ends lets posted values and button events reach
			// them; it also runs EnsureSecurity early in the request.
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			EnsureSecurity();

			this.validationSummary = new ComponentValidationSummary();
			this.subjectBox = new TextBox();
			this.subjectValidator = new RequiredFieldValidator();
			this.forumBox = new DropDownList();
			this.validForumValidator = new CustomValidator();
			this.splitButton = new Button();
			this.cancelButton = new Button();

			Controls.Add(this.validationSummary);
			Controls.Add(this.subjectBox);
			Controls.Add(this.subjectValidator);
			Controls.Add(this.forumBox);
			Controls.Add(this.validForumValidator);
			Controls.Add(this.splitButton);
			this.splitButton.ID = "splitButton";
			Controls.Add(this.cancelButton);
			this.cancelButton.ID = "cancelButton";

			this.subjectBox.ID = "subjectBox";
			this.forumBox.ID = "forumBox";
			this.splitButton.Click += new EventHandler(splitButton_Click);
			this.cancelButton.Click += new EventHandler(cancelButton_Click);
			this.validForumValidator.ServerValidate += new ServerValidateEventHandler(validForumValidator_ServerValidate);

			// Client script is off, so both validators run only on the server, when Page.IsValid
			// is read in the Split handler.
			this.subjectValidator.EnableClientScript = false;
			this.subjectValidator.ErrorMessage = "Subject is a required field.";
			this.subjectValidator.Text = "*";
			this.subjectValidator.Display = ValidatorDisplay.Dynamic;
			this.subjectValidator.ControlToValidate = "subjectBox";

			this.validForumValidator.EnableClientScript = false;
			this.validForumValidator.ErrorMessage = "You must select a valid forum.";
			this.validForumValidator.Text = "*";
			this.validForumValidator.Display = ValidatorDisplay.Dynamic;
			this.validForumValidator.ControlToValidate = "forumBox";

			// Fills the forum list through MoveTopic.FillForums with the topic's forum, and
			// pre-fills the box with the post's own subject as the suggested new one.
			if (this.forumBox.Items.Count == 0) {
				MoveTopic.FillForums(this.forumBox, ForumContext.Current.CurrentTopic.ForumID);
				this.subjectBox.Text = Message.LoadMessage(ForumContext.Current.MessageID).Subject;
			}

			this.splitButton.Text = "Split";
			this.cancelButton.Text = "Cancel";
		}

		protected override void Render( HtmlTextWriter writer )
		{
			EnsureSecurity();

			IDictionary set = GetLayoutProvider().GetParameterSet();
			// The page heading shows the current topic's subject, while the box holds the post's
			// subject.
			set["Subject"] = HttpUtility.HtmlEncode(ForumContext.Current.CurrentTopic.Subject);
			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "SubjectBox", this.subjectBox);
			this.AddToParameters(set, "ForumBox", this.forumBox);
			this.AddToParameters(set, "ValidForumValidator", this.validForumValidator);
			this.AddToParameters(set, "SplitButton", this.splitButton);
			this.AddToParameters(set, "CancelButton", this.cancelButton);

			writer.Write(GetLayout("SD_SplitTopic").ApplySection("Layout", set));
		}

		private void splitButton_Click( object sender, EventArgs e )
		{
			// A validator failed (an empty subject or a NullIntID forum), so the handler returns
			// and Render shows the summary.
			if (!this.Page.IsValid)
				return;

			EnsureSecurity();

			int forumID = Convert.ToInt32(this.forumBox.SelectedValue);
			// The target forum comes from the posted form, so moderation rights are checked on
			// that forum here; root users skip this check.
			if (!User.CurrentUser.IsRoot && !ForumPermission.GetForUser(User.CurrentUser.ID, forumID).CanModerate)
				throw new SecurityViolationException();

			Message m = Message.LoadMessage(ForumContext.Current.MessageID);
			// The old topic and forum are read before the split, so the notification can still
			// name where the post came from.
			Topic oldTopic = ForumContext.Current.CurrentTopic;
			Forum oldForum = Forum.LoadForum(oldTopic.ForumID);
			// The subject passes through TextFilter.Filter.FilterText with false before it is
			// stored.
			int newTopicID = Topic.SplitTopic(m.ID, forumID, TextFilter.Filter.FilterText(this.subjectBox.Text, false));

			// No mail is sent when a moderator splits his own post.
			if (m.UserID != User.CurrentUser.ID)
				Emails.CreateTopicSplitNotificationEmail(User.LoadUser(m.UserID), m, Topic.LoadTopic(newTopicID), oldTopic, Forum.LoadForum(forumID), oldForum);

			// Redirect with true ends the request and lands on the page for the new topic's ID.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, newTopicID)), true);
		}

		private void cancelButton_Click( object sender, EventArgs e )
		{
			// Cancel returns to the same post without changing anything.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, ForumContext.Current.MessageID)), true);
		}

		private void validForumValidator_ServerValidate( object source, ServerValidateEventArgs args )
		{
			// Fails only when the selected value equals NullIntID.
			args.IsValid = Convert.ToInt32(this.forumBox.SelectedValue) != Settings.Current.NullIntID;
		}
	}
}
