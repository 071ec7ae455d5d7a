/*
 * Lists one page of the current user's private messages in the context's folder through the
 * "SD_PrivateMessageList" layout. Each row carries a checkbox written by hand, and the four
 * buttons act by postback on the ticked IDs, which GetSelected reads back from the form. Received
 * folders (Inbox, Flagged, Archived) link to the message and show its sender. Drafts link for
 * editing, other folders link to the message with a different query, and both show the recipients.
 * Archive and flag undo themselves when clicked in their own folder.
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
	/// The current user's private messages in the folder of the forum context (the Inbox when
	/// none), one page at a time, with boxes to select messages to delete, archive, flag or mark
	/// read.
	/// </summary>
	internal class PrivateMessageList : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.Paging paging;
		protected Button deleteButton;
		protected Button archiveButton;
		protected Button flagButton;
		protected Button markReadButton;

		public PrivateMessageList()
		{
		}

		private PrivateMessageView View {
			get {
				PrivateMessageView view = ForumContext.Current.PrivateMessageView;
				// None means no folder was requested, so the list falls back to the Inbox.
				return view == PrivateMessageView.None ? PrivateMessageView.Inbox : view;
			}
		}

		private bool IsReceivedView {
			// These folders hold received messages; every other folder is treated as holding the
			// user's own messages.
			get { return View == PrivateMessageView.Inbox || View == PrivateMessageView.Flagged || View == PrivateMessageView.Archived; }
		}

		protected override void OnLoad( EventArgs e )
		{
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			// Guests have no private messages, so both building and rendering refuse them.
			if (User.CurrentUser.IsGuest)
				throw new SecurityViolationException();

			this.paging = new Paging();
			this.deleteButton = new Button();
			this.archiveButton = new Button();
			this.flagButton = new Button();
			this.markReadButton = new Button();

			Controls.Add(this.paging);
			Controls.Add(this.deleteButton);
			Controls.Add(this.archiveButton);
			Controls.Add(this.flagButton);
			Controls.Add(this.markReadButton);

			this.deleteButton.ID = "deleteButton";
			this.archiveButton.ID = "archiveButton";
			this.flagButton.ID = "flagButton";
			this.markReadButton.ID = "markReadButton";
			this.deleteButton.Text = "Delete";
			// In the folder they manage, the button labels read Unarchive and Unflag, matching the
			// handlers, which pass false there.
			this.archiveButton.Text = View == PrivateMessageView.Archived ? "Unarchive" : "Archive";
			this.flagButton.Text = View == PrivateMessageView.Flagged ? "Unflag" : "Flag";
			this.markReadButton.Text = "Mark Read";
			this.deleteButton.Click += new EventHandler(deleteButton_Click);
			this.archiveButton.Click += new EventHandler(archiveButton_Click);
			this.flagButton.Click += new EventHandler(flagButton_Click);
			this.markReadButton.Click += new EventHandler(markReadButton_Click);
		}

		/// <summary>
		/// The ids of the messages whose boxes were ticked.
		/// </summary>
		private int[] GetSelected()
		{
			// Render names every checkbox UniqueID + IdSeparator + "select", so all ticked boxes
			// post under one key, and GetValues returns each of their values.
			string[] values = Context.Request.Form.GetValues(this.UniqueID + this.IdSeparator + "select");
			// When nothing is ticked, an empty array comes back and the handlers do nothing.
			if (values == null)
				return new int[0];
			int[] ids = new int[values.Length];
			for (int i = 0; i < values.Length; i++)
				ids[i] = Convert.ToInt32(values[i]);
			return ids;
		}

		protected override void Render( HtmlTextWriter writer )
		{
			if (User.CurrentUser.IsGuest)
				throw new SecurityViolationException();

			ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();
			set["Folder"] = View.ToString();

			int total;
			ArrayList messages = new ArrayList();
			// The paging control's current page and page size choose the slice, and LoadView
			// returns the folder's total count.
			foreach (PrivateMessage.ReadOnlyPrivateMessage pm in PrivateMessage.LoadView(View, User.CurrentUser.ID, this.paging.CurrentPage, this.paging.PageSize, out total)) {
				IDictionary messageSet = provider.GetParameterSet();
				messageSet["SelectBox"] = String.Format("<input type=\"checkbox\" name=\"{0}{1}select\" value=\"{2}\" />", this.UniqueID, this.IdSeparator, pm.ID);
				if (IsReceivedView) {
					// Received messages link with an r query parameter; sent messages use s with
					// the same page key.
					messageSet["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?r={1}", ForumApplication.Current.Pages["78c76ce0-29b6-4a0c-9123-a1282f36601f"], pm.ID)));
					messageSet["User"] = HttpUtility.HtmlEncode(new User.ReadOnlyUser(pm.UserID).Username);
				} else {
					if (View == PrivateMessageView.Drafts)
						messageSet["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?edit={1}", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], pm.ID)));
					else
						messageSet["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?s={1}", ForumApplication.Current.Pages["78c76ce0-29b6-4a0c-9123-a1282f36601f"], pm.ID)));
					// The recipients need the full message, so each row here loads it again.
					messageSet["User"] = HttpUtility.HtmlEncode(PrivateMessage.GetRecipients(PrivateMessage.LoadPrivateMessage(pm.ID).Recipients));
				}
				messageSet["Subject"] = HttpUtility.HtmlEncode(pm.Subject);
				messageSet["Date"] = String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(pm.Updated), RalbeTo.Context.Current.FormatTime(pm.Updated));
				messageSet["IsRead"] = pm.IsRead;
				messageSet["IsFlagged"] = pm.Flagged;
				messages.Add(messageSet);
			}
			set["HasMessages"] = messages.Count > 0;
			set["Messages"] = messages;

			this.AddToParameters(set, "DeleteButton", this.deleteButton);
			// Archive, flag and read state belong to received messages only.
			this.archiveButton.Visible = this.flagButton.Visible = this.markReadButton.Visible = IsReceivedView;
			this.AddToParameters(set, "ArchiveButton", this.archiveButton);
			this.AddToParameters(set, "FlagButton", this.flagButton);
			this.AddToParameters(set, "MarkReadButton", this.markReadButton);
			// The total is set after loading, so the paging control reflects the count of the
			// folder just read.
			this.paging.TotalItems = total;
			this.AddToParameters(set, "Paging", this.paging);

			writer.Write(GetLayout("SD_PrivateMessageList").ApplySection("Layout", set));
		}

		private void deleteButton_Click( object sender, EventArgs e )
		{
			foreach (int id in GetSelected())
				PrivateMessage.Delete(id);
		}

		private void archiveButton_Click( object sender, EventArgs e )
		{
			foreach (int id in GetSelected())
				PrivateMessage.SetArchived(id, View != PrivateMessageView.Archived);
		}

		private void flagButton_Click( object sender, EventArgs e )
		{
			// Outside the Flagged folder this flags with true; inside it, false clears the flag.
			foreach (int id in GetSelected())
				PrivateMessage.SetFlagged(id, View != PrivateMessageView.Flagged);
		}

		private void markReadButton_Click( object sender, EventArgs e )
		{
			// Each selected message is marked read; this list offers no way to mark a message
			// unread.
			foreach (int id in GetSelected())
				PrivateMessage.MarkRead(id);
		}
	}
}
