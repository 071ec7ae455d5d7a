/*
 * Shows a form to confirm deleting the post whose ID is in the forum context. It takes an optional
 * reason and can mail that reason to the author. EnsureSecurity runs when the controls are built,
 * again when rendering, and again when Delete is clicked, so each of those paths throws for a user
 * without rights. OnLoad forces the controls to be built, Render fills a layout parameter set with
 * them, and the Delete click deletes the message and redirects.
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
	/// Confirms the deletion of the current post, with a reason the author may be mailed.
	/// Deleting the first post of a topic deletes the topic.
	/// </summary>
	internal class DeletePost : ControlBase, INamingContainer
	{
		/// <summary>
		/// These controls are created in CreateChildControls and handed to the layout by name in
		/// Render.
		/// </summary>
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected TextBox reasonBox;
		protected CheckBox notifyBox;
		protected Button deleteButton;
		protected Button cancelButton;

		public DeletePost()
		{
		}

		/// <summary>
		/// One's own post needs the delete right, anyone else's the moderate right.
		/// </summary>
		private void EnsureSecurity() {
			// A context without a message ID is treated as a violation, not as an empty page.
			if (ForumContext.Current.MessageID == Settings.Current.NullIntID)
				throw new SecurityViolationException();

			ForumPermission fp = ForumContext.Current.Permissions;
			Message m = Message.LoadMessage(ForumContext.Current.MessageID);
			// A guest is never the owner, even if the post's UserID matches the guest's ID.
			bool own = !User.CurrentUser.IsGuest && m.UserID == User.CurrentUser.ID;
			// Private messages are always refused. Otherwise the user needs view and read rights,
			// plus CanDelete on their own post or CanModerate on any post.
			if (m.IsPrivate || !fp.CanView || !fp.CanRead || !((own && fp.CanDelete) || fp.CanModerate))
				throw new SecurityViolationException();
		}

		protected override void OnLoad( EventArgs e )
		{
			// Building the controls during load means the buttons exist before their postback
			// Click events are raised.
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			EnsureSecurity();

			this.validationSummary = new ComponentValidationSummary();
			this.reasonBox = new TextBox();
			this.notifyBox = new CheckBox();
			this.deleteButton = new Button();
			this.cancelButton = new Button();

			Controls.Add(this.validationSummary);
			Controls.Add(this.reasonBox);
			Controls.Add(this.notifyBox);
			Controls.Add(this.deleteButton);
			// Fixed IDs let postback events and posted values find these controls again on the
			// next request.
			this.deleteButton.ID = "deleteButton";
			Controls.Add(this.cancelButton);
			this.cancelButton.ID = "cancelButton";

			this.reasonBox.ID = "reasonBox";
			this.reasonBox.TextMode = TextBoxMode.MultiLine;
			this.notifyBox.ID = "notifyBox";
			this.notifyBox.Text = "Notify the author";
			this.deleteButton.Text = "Delete";
			this.cancelButton.Text = "Cancel";
			this.deleteButton.Click += new EventHandler(deleteButton_Click);
			this.cancelButton.Click += new EventHandler(cancelButton_Click);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			EnsureSecurity();

			IDictionary set = GetLayoutProvider().GetParameterSet();
			// The subject is the only value given as text, so it is HTML-encoded; the other
			// parameters are controls.
			set["Subject"] = HttpUtility.HtmlEncode(Message.LoadMessage(ForumContext.Current.MessageID).Subject);
			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "ReasonBox", this.reasonBox);
			this.AddToParameters(set, "NotifyBox", this.notifyBox);
			this.AddToParameters(set, "DeleteButton", this.deleteButton);
			this.AddToParameters(set, "CancelButton", this.cancelButton);

			writer.Write(GetLayout("SD_DeletePost").ApplySection("Layout", set));
		}

		private void deleteButton_Click( object sender, EventArgs e )
		{
			EnsureSecurity();

			// The message is loaded before it is deleted, so its author, topic and forum IDs are
			// still at hand afterwards.
			Message m = Message.LoadMessage(ForumContext.Current.MessageID);
			Message.Delete(m.ID);

			// The mail is sent only when the box is ticked and the author is someone other than
			// the deleting user.
			if (this.notifyBox.Checked && m.UserID != User.CurrentUser.ID)
				Emails.CreatePostDeletedNotificationEmail(User.LoadUser(m.UserID), User.CurrentUser, m, this.reasonBox.Text);

			// A deleted topic leaves only its forum to go back to.
			if (m.IsTopic)
				Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6"], ForumContext.ForumIDQueryStringKey, m.ForumID)), true);
			else
				Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, m.TopicID)), true);
		}

		private void cancelButton_Click( object sender, EventArgs e )
		{
			// Cancel redirects with the message ID in the query string and never deletes anything;
			// passing true ends the response.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, ForumContext.Current.MessageID)), true);
		}
	}
}
