/*
 * Shows the current topic's poll through the "SD_PollView" layout and handles voting and deletion
 * by postback. CurrentPoll loads the poll once per request and caches the result, even when it is
 * null, so all members see the same poll. OnPreRender hides the control when there is no poll or
 * the user lacks view or read rights, so Render never runs without a poll. Options are written as
 * plain radio inputs, and the vote handler reads the chosen one back from the form under the
 * shared field name.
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
	/// The poll of the current topic: its options with their votes and bars, a vote button for
	/// users who may vote and have not, and a delete button for those who may delete polls.
	/// Hidden when the topic has no poll.
	/// </summary>
	internal class PollView : ControlBase, INamingContainer
	{
		protected Button voteButton;
		protected Button deleteButton;
		private Poll _poll;
		private bool _loaded = false;

		public PollView()
		{
		}

		/// <summary>
		/// The poll of the current topic; null outside a topic or when it has none.
		/// </summary>
		protected Poll CurrentPoll {
			get {
				// The flag, not a null check, records that the lookup happened, so a topic without
				// a poll is not queried again.
				if (!_loaded) {
					_loaded = true;
					if (ForumContext.Current.TopicID != Settings.Current.NullIntID)
						_poll = Poll.LoadForTopic(ForumContext.Current.TopicID);
				}
				return _poll;
			}
		}

		/// <summary>
		/// The form field of the option boxes, one radio button per option.
		/// </summary>
		private string OptionFieldName {
			// The name is built from UniqueID, so the radio group is unique on the page and is the
			// same in Render and the vote handler.
			get { return this.UniqueID + this.IdSeparator + "option"; }
		}

		private bool CanVote {
			get {
				// This dereferences CurrentPoll, so it is read only where the poll is known to
				// exist: in Render after OnPreRender has hidden a missing poll, and in the vote
				// handler after its null check.
				return !User.CurrentUser.IsGuest && ForumContext.Current.Permissions.CanVote && !CurrentPoll.HasVoted(User.CurrentUser.ID);
			}
		}

		protected override void CreateChildControls()
		{
			this.voteButton = new Button();
			this.deleteButton = new Button();
			Controls.Add(this.voteButton);
			this.voteButton.ID = "voteButton";
			Controls.Add(this.deleteButton);
			this.deleteButton.ID = "deleteButton";

			this.voteButton.Text = "Vote";
			this.deleteButton.Text = "Delete Poll";
			this.voteButton.Click += new EventHandler(voteButton_Click);
			this.deleteButton.Click += new EventHandler(deleteButton_Click);
		}

		protected override void OnLoad( EventArgs e )
		{
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void OnPreRender( EventArgs e )
		{
			// A hidden control skips Render, which lets Render use the poll without checking for
			// null.
			this.Visible = CurrentPoll != null && ForumContext.Current.Permissions.CanView && ForumContext.Current.Permissions.CanRead;
			base.OnPreRender(e);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();
			Poll poll = CurrentPoll;
			bool canVote = CanVote;

			set["Question"] = HttpUtility.HtmlEncode(poll.Question);
			set["TotalVotes"] = poll.Votes;
			ArrayList options = new ArrayList();
			for (int i = 0; i < poll.Options.Length; i++) {
				Poll.PollOption o = poll.Options[i];
				// Integer division rounds down, and a poll with no votes gives 0 instead of
				// dividing by zero; for example, 1 vote of 3 gives 33.
				int percent = poll.Votes == 0 ? 0 : o.Votes * 100 / poll.Votes;
				IDictionary optionSet = provider.GetParameterSet();
				optionSet["Text"] = HttpUtility.HtmlEncode(o.Text);
				optionSet["Votes"] = o.Votes;
				optionSet["Percent"] = percent;
				// The bar is 200 wide and its filled part is twice the percent, so 33 percent
				// fills 66.
				optionSet["BarLink"] = HttpUtility.HtmlEncode(String.Format("{0}?width=200&height=12&innerwidth={1}&ud=%23eeeeee&sd=%232c5d8f", Globals.UriHelper("~\\pollbar.aspx"), percent * 2));
				if (canVote)
					optionSet["VoteBox"] = String.Format("<input type=\"radio\" name=\"{0}\" value=\"{1}\" />", OptionFieldName, o.ID);
				options.Add(optionSet);
			}
			set["Options"] = options;
			set["CanVote"] = canVote;
			if (canVote)
				this.AddToParameters(set, "VoteButton", this.voteButton);
			bool canDelete = ForumContext.Current.Permissions.CanDeletePoll;
			set["CanDelete"] = canDelete;
			if (canDelete)
				this.AddToParameters(set, "DeleteButton", this.deleteButton);

			writer.Write(GetLayout("SD_PollView").ApplySection("Layout", set));
		}

		private void voteButton_Click( object sender, EventArgs e )
		{
			// Rights are checked again on the click; CanVote also refuses a user who has already
			// voted.
			if (CurrentPoll == null || !CanVote || !ForumContext.Current.Permissions.CanView || !ForumContext.Current.Permissions.CanRead)
				throw new SecurityViolationException();

			string option = Context.Request.Form[OptionFieldName];
			// When no option was ticked, no vote is cast.
			if (option != null)
				CurrentPoll.Vote(Convert.ToInt32(option), User.CurrentUser.ID);
		}

		private void deleteButton_Click( object sender, EventArgs e )
		{
			if (CurrentPoll == null || !ForumContext.Current.Permissions.CanDeletePoll)
				throw new SecurityViolationException();

			Poll.Delete(CurrentPoll.ID);
			// Clearing the cached poll after deletion lets OnPreRender hide the control in the
			// same request; because _loaded stays true, the poll is not loaded again.
			_poll = null;
		}
	}
}
