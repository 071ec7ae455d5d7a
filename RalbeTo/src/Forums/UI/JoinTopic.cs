/*
 * Lets a moderator pick a topic in a forum they can moderate and join the current topic to it,
 * with an edited subject. CreateChildControls builds the child controls on every request but fills
 * them only on the first, tracked by Initialized; Subject, ReturnUrl and JoinToTopicID are kept in
 * ViewState across postbacks. Render lists one page of topics from the forum chosen in forumBox,
 * and each topic link posts back "topic:<id>", which RaisePostBackEvent stores as JoinToTopicID.
 * The Join button then validates the choices, checks permissions on both forums, calls
 * Topic.JoinTopic, saves the message and redirects.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Components;
using RalbeTo.Forums.Components;
using RalbeTo.UI;
using System.Collections;
using RalbeTo.Security;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Allows a moderator to join a topic to another
	/// </summary>
	internal class JoinTopic : ControlBase, INamingContainer, IPostBackEventHandler
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected System.Web.UI.WebControls.TextBox subjectBox;
		protected System.Web.UI.WebControls.CustomValidator validForumValidator;
		protected System.Web.UI.WebControls.CustomValidator validTopicValidator;
		protected System.Web.UI.WebControls.DropDownList forumBox;
		protected System.Web.UI.WebControls.Label selectedTopicLabel;
		protected RalbeTo.UI.Paging paging;
		protected System.Web.UI.WebControls.Button joinButton;
		protected System.Web.UI.WebControls.Button cancelButton;

		/// <summary>
		/// Creates a new JoinTopic
		/// </summary>
		public JoinTopic()
		{
		}

		/// <summary>
		/// Ensures user has permission, otherwise throws an exception
		/// </summary>
		private void EnsureSecurity() {
			// NullIntID here means the request carries no forum, so there is nothing to join from.
			if (ForumContext.Current.ForumID == Settings.Current.NullIntID)
				throw new SecurityViolationException();

			// All three permissions are needed in the current forum; any one missing rejects the
			// request.
			if (!ForumContext.Current.Permissions.CanModerate || 
				!ForumContext.Current.Permissions.CanView || !ForumContext.Current.Permissions.CanRead)
				throw new SecurityViolationException();
		}

		/// <summary>
		/// Creates controls on the control
		/// </summary>
		protected override void CreateChildControls()
		{
			// Runs before any control is created, so an unauthorised request fails before the
			// forum list is loaded.
			EnsureSecurity();

			this.validationSummary = new ComponentValidationSummary();
			this.subjectBox = new TextBox();
			this.validForumValidator = new CustomValidator();
			this.validTopicValidator = new CustomValidator();
			this.forumBox = new DropDownList();
			this.selectedTopicLabel = new Label();
			this.paging = new Paging();
			this.joinButton = new Button();
			this.cancelButton = new Button();

			Controls.Add(validationSummary);
			Controls.Add(subjectBox);
			Controls.Add(validForumValidator);
			Controls.Add(validTopicValidator);
			Controls.Add(forumBox);
			Controls.Add(selectedTopicLabel);
			Controls.Add(paging);
			Controls.Add(joinButton);
			Controls.Add(cancelButton);

			// Fixed IDs let validForumValidator find forumBox through ControlToValidate =
			// "forumBox".
			this.subjectBox.ID = "subjectBox";
			this.forumBox.ID = "forumBox";

			// Event handlers are not kept in ViewState, so they are wired on every request,
			// outside the first-request block.
			this.joinButton.Click += new EventHandler(joinButton_Click);
			this.cancelButton.Click += new EventHandler(cancelButton_Click);
			this.validTopicValidator.ServerValidate += new ServerValidateEventHandler(validTopicValidator_ServerValidate);
			this.validForumValidator.ServerValidate += new ServerValidateEventHandler(validForumValidator_ServerValidate);

			// Only the first request fills the controls; on postbacks their values come back from
			// ViewState and posted data.
			if (!Initialized) {
				if (this.Context.Request.UrlReferrer != null)
					this.ReturnUrl = this.Context.Request.UrlReferrer.ToString();
				else
					this.ReturnUrl = ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, ForumContext.Current.MessageID));

				// Subject keeps the original subject for the heading even after the user edits the
				// box.
				this.subjectBox.Text = this.Subject = ForumContext.Current.CurrentTopic.Subject;

				this.validForumValidator.EnableClientScript = false;
				this.validForumValidator.ErrorMessage = "You must select a valid forum.";
				this.validForumValidator.Text = "*";
				this.validForumValidator.Display = ValidatorDisplay.Dynamic;
				this.validForumValidator.ControlToValidate = "forumBox";

				// No ControlToValidate is set, so this validator's ServerValidate runs on every
				// validation and checks JoinToTopicID instead of a field.
				this.validTopicValidator.EnableClientScript = false;
				this.validTopicValidator.ErrorMessage = "You must select a valid topic to join to.";
				this.validTopicValidator.Text = "*";
				this.validTopicValidator.Display = ValidatorDisplay.Dynamic;

				this.forumBox.Items.Clear();
				// Categories are added as header items whose value is NullIntID, so picking a
				// header fails validForumValidator; their forums follow, indented as, for example,
				// "|-News".
				Category.ReadOnlyCategoryCollection cats = Category.LoadModeratableReadOnly();
				foreach (Category.ReadOnlyCategory cat in cats) {
					this.forumBox.Items.Add(new ListItem(cat.Name, Settings.Current.NullIntID.ToString()));

					Forum.ReadOnlyForum[] forums = Forum.LoadModeratableReadOnly(cat.ID);
					foreach (Forum.ReadOnlyForum f in forums) {
						ListItem item = new ListItem(String.Format("|-{0}", f.Name), f.ID.ToString());
						// Preselects the forum that holds the current topic, so the first topic
						// list shows that forum.
						if (f.ID == ForumContext.Current.CurrentTopic.ForumID)
							item.Selected = true;

						this.forumBox.Items.Add(item);
					}
				}
				// Changing the forum posts back, so Render lists topics from the newly chosen
				// forum.
				this.forumBox.AutoPostBack = true;

				this.selectedTopicLabel.Text = "None";

				this.joinButton.Text = "Join";
				this.cancelButton.Text = "Cancel";

				this.Initialized = true;
			}
		}

		/// <summary>
		/// Renders the control to the output stream
		/// </summary>
		/// <param name="writer"></param>
		protected override void Render( HtmlTextWriter writer )
		{
			EnsureSecurity();

			RalbeTo.Components.Theme.ILayoutProvider provider = this.GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();

			set["Subject"] = HttpUtility.HtmlEncode(this.Subject);
	
			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "SubjectBox", this.subjectBox);
			this.AddToParameters(set, "ValidTopicValidator", this.validTopicValidator);
			this.AddToParameters(set, "SelectedTopic", this.selectedTopicLabel);
			this.AddToParameters(set, "ValidForumValidator", this.validForumValidator);
			this.AddToParameters(set, "ForumBox", this.forumBox);

			// topics
			int total;
			// The selected value is the forum ID. If a category header is selected, NullIntID is
			// passed as the forum. The out parameter total drives HasTopics and the pager.
			Topic.ReadOnlyTopicCollection topics = Topic.LoadTopicPage(Convert.ToInt32(this.forumBox.SelectedValue), paging.CurrentPage, Application.DefaultPageSize, out total);
			set["HasTopics"] = total > 0;
			ArrayList topicSets = new ArrayList();
			if (total > 0) {
				foreach (Topic.ReadOnlyTopic t in topics) {
					IDictionary topicSet = provider.GetParameterSet();
					// Clicking a topic posts back "topic:<id>" to this control instead of
					// following a link.
					topicSet["Topic.Link"] = this.Page.GetPostBackClientHyperlink(this, String.Format("topic:{0}", t.ID));
					topicSet["Topic.Subject"] = HttpUtility.HtmlEncode(t.Subject);
					topicSet["Topic.Author"] = HttpUtility.HtmlEncode(t.Username);
					topicSet["Topic.Posted"] = String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(t.Posted), RalbeTo.Context.Current.FormatTime(t.Posted));

					topicSets.Add(topicSet);
				}
			}
			set["Topics"] = topicSets;
			// The pager's CurrentPage was read for the query above, and its total is set afterward
			// so it can draw the page links.
			this.paging.TotalItems = total;
			this.AddToParameters(set, "Paging", this.paging);

			this.AddToParameters(set, "JoinButton", this.joinButton);
			this.AddToParameters(set, "CancelButton", this.cancelButton);

			writer.Write(GetLayout("SD_JoinTopic").ApplySection("Layout", set));
		}

		/// <summary>
		/// Determines if control was initialized
		/// </summary>
		[System.ComponentModel.Bindable(false)]
		[System.ComponentModel.Browsable(false)]
		public bool Initialized{
			get{
				object o = this.ViewState["initialized"];
				// A missing ViewState entry means the control has not been initialised yet.
				return o != null && (bool)o;
			}
			set{
				this.ViewState["initialized"] = value;
			}
		}

		/// <summary>
		/// Topic to join the current topic to
		/// </summary>
		[System.ComponentModel.Bindable(false)]
		[System.ComponentModel.Browsable(false)]
		protected int JoinToTopicID{
			get{
				// With no stored value, NullIntID means no topic has been picked, and
				// validTopicValidator rejects that.
				object o = this.ViewState["JoinToTopicID"];
				if (o != null)
					return (int)o;
				return Settings.Current.NullIntID;
			}
			set{
				this.ViewState["JoinToTopicID"] = value;
			}
		}

		/// <summary>
		/// Subject for the joined topic
		/// </summary>
		[System.ComponentModel.Bindable(false)]
		[System.ComponentModel.Browsable(false)]
		protected string Subject{
			get{
				return this.ViewState["Subject"] as string;
			}
			set{
				this.ViewState["Subject"] = value;
			}
		}

		/// <summary>
		/// Where the control should return
		/// </summary>
		[System.ComponentModel.Bindable(false)]
		[System.ComponentModel.Browsable(false)]
		protected string ReturnUrl{
			get{
				return this.ViewState["ReturnUrl"] as string;
			}
			set{
				this.ViewState["ReturnUrl"] = value;
			}
		}

		private void joinButton_Click( object sender, EventArgs e ) {
			// Page.IsValid covers both the forum and topic validators; if either fails, nothing is
			// changed.
			if (!this.Page.IsValid)
				return;

			// The target topic comes from the ID stored at selection time. Permissions are checked
			// in its forum, and root skips this check.
			Topic topic = Topic.LoadTopic(JoinToTopicID);
			ForumPermission fp = ForumPermission.GetForUser(User.CurrentUser.ID, topic.ForumID);

			if (!User.CurrentUser.IsRoot) {
				if (!fp.CanModerate || !fp.CanView || !fp.CanRead)
					throw new SecurityViolationException();
			}

			// Unlike the target check, this check on the current forum has no root bypass.
			if (!ForumContext.Current.Permissions.CanModerate || 
				!ForumContext.Current.Permissions.CanView || !ForumContext.Current.Permissions.CanRead)
				throw new SecurityViolationException();

			// Only the first message of a topic that is not private can be joined.
			Message m = Message.LoadMessage(ForumContext.Current.MessageID);
			if (!m.IsTopic || m.IsPrivate)
				throw new SecurityViolationException();

			// The edited subject is applied first so that IsValid checks the new value.
			m.Subject = this.subjectBox.Text;

			// An invalid message skips the join and the redirect, so the page renders again with
			// the validation summary.
			if (!m.IsValid)
				RalbeTo.Context.Current.AddInvalidComponent(m);
			else {
				// The join happens before the message is saved, and then the browser is redirected
				// to the message page.
				Topic.JoinTopic(m.TopicID, topic.ID);
				m.Save();

				Context.Response.Redirect(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, ForumContext.Current.MessageID), true);
			}
		}

		private void cancelButton_Click( object sender, EventArgs e ) {
			// The ReturnUrl set on the first request is either the referrer or the message page.
			Context.Response.Redirect(ReturnUrl, true);
		}

		private void validTopicValidator_ServerValidate( object source, ServerValidateEventArgs args ) {
			args.IsValid = this.JoinToTopicID != Settings.Current.NullIntID;
		}

		private void validForumValidator_ServerValidate( object source, ServerValidateEventArgs args ) {
			args.IsValid = Convert.ToInt32(this.forumBox.SelectedValue) != Settings.Current.NullIntID;
		}

		void IPostBackEventHandler.RaisePostBackEvent( string eventArgument )
		{
			// For example, "topic:123" splits into "topic" and "123"; arguments with any other
			// prefix are ignored.
			string[] args = eventArgument.Split(':');

			switch (args[0]) {
			case "topic":
				// A topic can only be chosen while a real forum, not a category header, is
				// selected.
				if (Convert.ToInt32(this.forumBox.SelectedValue) == Settings.Current.NullIntID)
					throw new SecurityViolationException();

				int id = Convert.ToInt32(args[1]);
				Topic t = Topic.LoadTopic(id);
				// Non-root users must be able to moderate the forum of the chosen topic.
				if (!User.CurrentUser.IsRoot &&
					!ForumPermission.GetForUser(User.CurrentUser.ID, t.ForumID).CanModerate)
					throw new SecurityViolationException();

				JoinToTopicID = id;
				// The label shows the encoded subject of the chosen topic. JoinToTopicID stays in
				// ViewState until Join is clicked.
				this.selectedTopicLabel.Text = HttpUtility.HtmlEncode(t.Subject);
				break;
			}
		}
	}
}
