/*
 * Lets a user with moderate rights move the current topic into another forum. CreateChildControls
 * builds a drop-down of the forums the user moderates, grouped under category rows, along with a
 * server-only validator and two buttons. Render hands these controls to the "SD_MoveTopic" layout.
 * On a valid postback, the move handler checks rights in both the current forum and the chosen
 * forum, then moves the topic. It mails the topic's author when someone else moved it, and
 * redirects to the topic. EnsureSecurity runs in CreateChildControls, Render and the move handler,
 * so each entry point refuses on its own.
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
	/// Allows a moderator to move the current topic to another forum he moderates.
	/// </summary>
	internal class MoveTopic : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected DropDownList forumBox;
		protected CustomValidator validForumValidator;
		protected Button moveButton;
		protected Button cancelButton;

		public MoveTopic()
		{
		}

		/// <summary>
		/// Ensures user has permission, otherwise throws an exception
		/// </summary>
		internal static void EnsureSecurity() {
			// A request without a topic ID has nothing to move, so it is refused before any rights
			// are looked at.
			if (ForumContext.Current.TopicID == Settings.Current.NullIntID)
				throw new SecurityViolationException();

			// All three rights in the current forum are needed; lacking any one of them throws.
			if (!ForumContext.Current.Permissions.CanModerate ||
				!ForumContext.Current.Permissions.CanView || !ForumContext.Current.Permissions.CanRead)
				throw new SecurityViolationException();
		}

		/// <summary>
		/// Fills a drop down with the forums the user moderates under their category headings,
		/// which carry the null ID.
		/// </summary>
		internal static void FillForums( DropDownList box, int selectedForumID ) {
			// Clearing first means a repeated call does not add the categories and forums a second
			// time.
			box.Items.Clear();
			foreach (Category.ReadOnlyCategory cat in Category.LoadModeratableReadOnly()) {
				// Category rows carry the null ID as their value, so they act as headings but fail
				// validation if they are chosen.
				box.Items.Add(new ListItem(cat.Name, Settings.Current.NullIntID.ToString()));
				foreach (Forum.ReadOnlyForum f in Forum.LoadModeratableReadOnly(cat.ID)) {
					// The "|-" prefix indents forums under their category in the flat list; a
					// forum named "General" shows as "|-General".
					ListItem item = new ListItem(String.Format("|-{0}", f.Name), f.ID.ToString());
					// The topic's present forum starts selected. If it is not among the
					// moderatable forums, nothing is marked, and the browser shows the first item,
					// which is a category row.
					item.Selected = f.ID == selectedForumID;
					box.Items.Add(item);
				}
			}
		}

		protected override void OnLoad( EventArgs e )
		{
			// The child controls are built before the base load, so the drop-down and buttons
			// exist when postback data and click events are handled.
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			// Rights are checked before anything is built, so a refused request never loads the
			// forum lists.
			EnsureSecurity();

			this.validationSummary = new ComponentValidationSummary();
			this.forumBox = new DropDownList();
			this.validForumValidator = new CustomValidator();
			this.moveButton = new Button();
			this.cancelButton = new Button();

			Controls.Add(this.validationSummary);
			Controls.Add(this.forumBox);
			Controls.Add(this.validForumValidator);
			Controls.Add(this.moveButton);
			// Fixed IDs keep the controls' names stable across requests, so posted values and
			// clicks map back to the same controls.
			this.moveButton.ID = "moveButton";
			Controls.Add(this.cancelButton);
			this.cancelButton.ID = "cancelButton";

			this.forumBox.ID = "forumBox";
			this.moveButton.Click += new EventHandler(moveButton_Click);
			this.cancelButton.Click += new EventHandler(cancelButton_Click);
			this.validForumValidator.ServerValidate += new ServerValidateEventHandler(validForumValidator_ServerValidate);

			// With client script off, validation happens only on the server, through
			// validForumValidator_ServerValidate.
			this.validForumValidator.EnableClientScript = false;
			this.validForumValidator.ErrorMessage = "You must select a valid forum.";
			this.validForumValidator.Text = "*";
			this.validForumValidator.Display = ValidatorDisplay.Dynamic;
			// This must equal the drop-down's ID, which is set above.
			this.validForumValidator.ControlToValidate = "forumBox";

			// The drop-down is filled with the topic's current forum preselected.
			if (this.forumBox.Items.Count == 0)
				FillForums(this.forumBox, ForumContext.Current.CurrentTopic.ForumID);

			this.moveButton.Text = "Move";
			this.cancelButton.Text = "Cancel";
		}

		protected override void Render( HtmlTextWriter writer )
		{
			// Rights are checked again at render time, because rendering can happen without a
			// click.
			EnsureSecurity();

			IDictionary set = GetLayoutProvider().GetParameterSet();
			// The subject is HTML-encoded before it is placed in the layout parameters.
			set["Subject"] = HttpUtility.HtmlEncode(ForumContext.Current.CurrentTopic.Subject);
			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "ForumBox", this.forumBox);
			this.AddToParameters(set, "ValidForumValidator", this.validForumValidator);
			this.AddToParameters(set, "MoveButton", this.moveButton);
			this.AddToParameters(set, "CancelButton", this.cancelButton);

			// The "Layout" section of the "SD_MoveTopic" layout is applied to the parameter set,
			// and its output is written directly.
			writer.Write(GetLayout("SD_MoveTopic").ApplySection("Layout", set));
		}

		private void moveButton_Click( object sender, EventArgs e )
		{
			// Page.IsValid includes the ServerValidate result, so choosing a category row stops
			// the move here.
			if (!this.Page.IsValid)
				return;

			EnsureSecurity();

			// The target forum's rights are checked as well, since it comes from the post.
			int forumID = Convert.ToInt32(this.forumBox.SelectedValue);
			// Root users skip the target check. Everyone else needs the moderate right in the
			// chosen forum, looked up by its ID rather than taken from the context.
			if (!User.CurrentUser.IsRoot && !ForumPermission.GetForUser(User.CurrentUser.ID, forumID).CanModerate)
				throw new SecurityViolationException();

			Topic topic = ForumContext.Current.CurrentTopic;
			// The old forum is loaded before the move, so the notification can name both forums.
			Forum oldForum = Forum.LoadForum(topic.ForumID);
			Topic.MoveTopic(topic.ID, forumID);

			// No mail is sent when users move their own topics.
			if (topic.UserID != User.CurrentUser.ID)
				Emails.CreateTopicMovedNotificationEmail(User.LoadUser(topic.UserID), topic, Forum.LoadForum(forumID), oldForum);

			// Redirecting with endResponse set to true ends the request, so the control does not
			// render after a move.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, topic.ID)), true);
		}

		private void cancelButton_Click( object sender, EventArgs e )
		{
			// Cancel redirects back to the topic using the context's topic ID, with no rights
			// check.
			Context.Response.Redirect(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, ForumContext.Current.TopicID)), true);
		}

		private void validForumValidator_ServerValidate( object source, ServerValidateEventArgs args )
		{
			// Category rows carry the null ID, so selecting one makes the validator fail and the
			// move handler returns early.
			args.IsValid = Convert.ToInt32(this.forumBox.SelectedValue) != Settings.Current.NullIntID;
		}
	}
}
