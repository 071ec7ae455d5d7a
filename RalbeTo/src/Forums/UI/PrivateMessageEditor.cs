/*
 * A compose form for private messages that creates a new one, replies, replies to all, forwards,
 * or edits the user's own draft. CreateChildControls builds the controls on every request. Only on
 * the first request, tracked by the Initialized flag in view state, does it check access and
 * prefill the fields from the source message for the current edit mode. Render places the controls
 * into the SD_PrivateMessageEditor layout. Send and Save Draft both go through SaveMessage, which
 * validates the message, adds uploads, saves it, commits the attachments and stores the saved
 * message's ID as the current private message ID.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.IO;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using RalbeTo;
using RalbeTo.UI;
using RalbeTo.Security;
using static RalbeTo.Security.User;
using RalbeTo.Forums.Components;
using static RalbeTo.Forums.Components.TextFilter;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Summary description for PrivateMessageEditor.
	/// </summary>
	internal class PrivateMessageEditor : ControlBase, INamingContainer
	{
		#region ChildControls

		protected ComponentValidationSummary validationSummary;
		protected TextBox subjectBox;
		protected RichTextBox bodyBox;
		protected TextBox recipientBox;
		protected Label draftSavedLabel;
		private AttachmentsEditor attachmentBox;
		protected Button cancelButton;
		protected Button saveDraftButton;
		protected Button sendButton;

		#endregion // ChildControls

		#region Constructors
		public PrivateMessageEditor() {}
		#endregion // Constructors

		#region Control Events
		protected override void OnLoad(EventArgs e)
		{
			// Building the controls during load means they exist and their click handlers are
			// wired before postback events are raised.
			EnsureChildControls();
			base.OnLoad (e);
		}

		protected override void CreateChildControls()
		{
			// Guests are refused before any control is created.
			if( CurrentUser.IsGuest ) throw new SecurityViolationException();

			this.validationSummary = new ComponentValidationSummary();
			this.subjectBox = new TextBox();
			this.bodyBox = new RichTextBox();
			this.recipientBox = new TextBox();
			this.draftSavedLabel = new Label();
			this.attachmentBox = new AttachmentsEditor();
			this.cancelButton = new Button();
			this.saveDraftButton = new Button();
			this.sendButton = new Button();
			
			Controls.Add( this.validationSummary );
			Controls.Add( this.subjectBox );
			Controls.Add( this.bodyBox );
			Controls.Add( this.recipientBox );
			Controls.Add( this.draftSavedLabel );
			Controls.Add( this.attachmentBox );
			Controls.Add( this.cancelButton );
			Controls.Add( this.saveDraftButton );
			Controls.Add( this.sendButton );

			this.recipientBox.ID = "recipientBox";
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			this.sendButton.Click += new EventHandler(this.sendButton_Click);
			this.saveDraftButton.Click += new EventHandler(this.saveDraftButton_Click);
		
			// Because the flag lives in view state, the prefill runs once; on postbacks the boxes
			// keep what the user typed instead of being reset to the source message.
			if( !Initialized )
			{
				PrivateMessage pmsg = null;
				ReadOnlyUser author = null;

				// Every mode except Create loads the source message from the current private
				// message ID.
				if( ForumContext.Current.PrivateMessageEditMode != PrivateMessageEditMode.Create )
				{
					pmsg = PrivateMessage.LoadPrivateMessage( ForumContext.Current.PrivateMessageID );

					switch( ForumContext.Current.PrivateMessageEditMode )
					{
						case PrivateMessageEditMode.Forward:
							// Forwarding is allowed to any recipient of the message or to its
							// author.
							if( !pmsg.IsRecipient(CurrentUser.ID) && (pmsg.UserID != CurrentUser.ID) ) throw new SecurityViolationException();
							author = new ReadOnlyUser( pmsg.UserID );

							this.subjectBox.Text = string.Format("FW:{0}", pmsg.Subject);
							// The format places the body ({0}) inside a quote tag labelled with
							// the author's username ({1}).
							this.bodyBox.Text = string.Format("[quote user={1}]{0}[/quote]", pmsg.Body, author.Username);
							this.attachmentBox.MessageID = pmsg.MessageID;
							this.attachmentBox.MessageID = Settings.Current.NullIntID;
							this.draftSavedLabel.Text = "Draft unsaved";
						break;					
				
						case PrivateMessageEditMode.Reply:
							// Reply and Reply All require the current user to be a recipient of
							// the original message.
							if( !pmsg.IsRecipient(CurrentUser.ID) ) throw new SecurityViolationException();
							author = new ReadOnlyUser( pmsg.UserID );

							this.recipientBox.Text = author.Username;
							this.subjectBox.Text = string.Format("RE:{0}", pmsg.Subject);
							this.bodyBox.Text = string.Format("[quote user={1}]{0}[/quote]", pmsg.Body, author.Username);
							this.attachmentBox.MessageID = Settings.Current.NullIntID;
							this.draftSavedLabel.Text = "Draft unsaved";
						break;

						case PrivateMessageEditMode.ReplyAll:
							if( !pmsg.IsRecipient(CurrentUser.ID) ) throw new SecurityViolationException();
							author = new ReadOnlyUser( pmsg.UserID );


							// The recipient list is the author followed by a ";" and the original
							// recipients; the current user's ID is passed to GetRecipients.
							this.recipientBox.Text = author.Username + ";" + PrivateMessage.GetRecipients( pmsg.Recipients, CurrentUser.ID);
							this.subjectBox.Text = string.Format("RE:{0}", pmsg.Subject);
							this.bodyBox.Text = string.Format("[quote user={1}]{0}[/quote]", pmsg.Body, author.Username);
							this.attachmentBox.MessageID = Settings.Current.NullIntID;
							this.draftSavedLabel.Text = "Draft unsaved";
						break;

						case PrivateMessageEditMode.Edit:
							// Edit is limited to drafts owned by the current user, and only this
							// mode loads the message's existing attachments.
							if( !pmsg.Draft || (pmsg.UserID != CurrentUser.ID) ) throw new SecurityViolationException();

							this.recipientBox.Text = PrivateMessage.GetRecipients( pmsg.Recipients );
							this.subjectBox.Text = pmsg.Subject;
							this.bodyBox.Text = pmsg.Body;
							this.attachmentBox.MessageID = pmsg.MessageID;
							this.draftSavedLabel.Text = string.Format("Draft saved {0} {1}", RalbeTo.Context.Current.FormatDate(pmsg.Updated),RalbeTo.Context.Current.FormatTime(pmsg.Updated));
						break;
					}
				}
				else if( ForumContext.Current.PrivateMessageEditMode == PrivateMessageEditMode.Create )
				{
					this.draftSavedLabel.Text = "Draft unsaved";

					// The recipient is prefilled from a user ID in the context; if that lookup
					// throws, the error is swallowed and the box stays empty.
					if( ForumContext.Current.UserID != Settings.Current.NullIntID ) try
					{
						ReadOnlyUser user = new ReadOnlyUser( ForumContext.Current.UserID );

						this.recipientBox.Text = user.Username;
					}
					catch { }
				}

				// Outside Edit the ID is cleared, so SaveMessage creates a new message instead of
				// loading the one being replied to or forwarded.
				if( ForumContext.Current.PrivateMessageEditMode != PrivateMessageEditMode.Edit ) ForumContext.Current.PrivateMessageID = Settings.Current.NullIntID;

				this.cancelButton.Text = "Cancel";
				this.sendButton.Text = "Send";
				this.saveDraftButton.Text = "Save Draft";

				this.Initialized = true;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if( CurrentUser.IsGuest ) throw new SecurityViolationException();

			IDictionary p = GetLayoutProvider().GetParameterSet();

			AddToParameters( p, "DraftSaved", this.draftSavedLabel );

			AddToParameters( p, "ValidationSummary", this.validationSummary );
			AddToParameters( p, "RecipientBox", this.recipientBox );
			AddToParameters( p, "SubjectBox", this.subjectBox );
			AddToParameters( p, "MessageBox", this.bodyBox );
			AddToParameters( p, "SendButton", this.sendButton );
			AddToParameters( p, "SaveDraftButton", this.saveDraftButton );
			AddToParameters( p, "CancelButton", this.cancelButton );

			// Attaching needs root rights or CanAttach on the NullIntID scope; without it the
			// attachment box is left out of the layout parameters entirely.
			bool canAttach = (CurrentUser.IsRoot || ForumPermission.GetForUser( CurrentUser.ID, Settings.Current.NullIntID ).CanAttach);	
			p[ "CanAttach" ] = canAttach;
			if( canAttach ) AddToParameters( p, "AttachmentBox", this.attachmentBox );

			writer.Write( GetLayout("SD_PrivateMessageEditor").ApplySection("Layout", p) );
		}
		#endregion // Control Events

		#region UI Events

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// Pending uploads are rolled back before the redirect, and passing true ends the
			// current response.
			this.attachmentBox.Rollback();
			this.Context.Response.Redirect( ForumContext.Current.BuildUrl(string.Format("{0}", ForumApplication.Current.Pages["c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"])), true );
		}

		private void sendButton_Click(object sender, EventArgs e)
		{
			// The redirect happens only after a successful save; on failure the page stays so the
			// validation summary can show the errors.
			if( SaveMessage(false) ) this.Context.Response.Redirect( ForumContext.Current.BuildUrl(string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"], ForumContext.ForumActionQueryStringKey, "pms")), true );
		}

		private void saveDraftButton_Click(object sender, EventArgs e)
		{
			// A draft save stays on the page, where the updated "Draft saved" label shows the
			// time.
			SaveMessage( true );
		}
		#endregion // UI Events

		[Browsable(false), Bindable(false)]
		protected bool Initialized
		{
			get
			{
				object o = ViewState["initialized"];
				// A missing view-state entry counts as not initialized.
				if( o == null ) return false;
				else return (bool)o;
			}
			set
			{
				ViewState["initialized"] = value;
			}

		}

		private bool SaveMessage(bool asDraft)
		{
			// A request with no edit mode is refused, as is any guest.
			if( CurrentUser.IsGuest || ForumContext.Current.PrivateMessageEditMode == PrivateMessageEditMode.None ) throw new SecurityViolationException();

			PrivateMessage msg = null;
			if( ForumContext.Current.PrivateMessageID == Settings.Current.NullIntID ) msg = PrivateMessage.NewPrivateMessage();
			else
			{
				msg = PrivateMessage.LoadPrivateMessage( ForumContext.Current.PrivateMessageID );
				// An existing message can be saved again only while it is still a draft and
				// belongs to the current user.
				if( !msg.Draft || (msg.UserID != CurrentUser.ID) ) throw new SecurityViolationException();
			}


			// Text is filtered only when sending; drafts keep the raw input, which Edit later
			// loads back into the boxes unchanged.
			if( !asDraft )
			{
				msg.Subject = Filter.FilterText(this.subjectBox.Text, false);
				msg.Body = Filter.FilterText(this.bodyBox.Text, true);
			}
			else
			{
				msg.Subject = this.subjectBox.Text;
				msg.Body = this.bodyBox.Text;
			}

			msg.Draft = asDraft;
			msg.SetRecipients( this.recipientBox.Text );

			// An invalid message is registered with the context for the validation summary, and
			// nothing is saved.
			if( !msg.IsValid )
			{
				RalbeTo.Context.Current.AddInvalidComponent( msg );
				return false;
			}
			
			ForumPermission permission = ForumPermission.GetForUser( CurrentUser.ID, Settings.Current.NullIntID );
			if( CurrentUser.IsRoot || permission.CanAttach ) 
			{
				// New uploads are attached before saving, and any invalid component stops the
				// save.
				this.attachmentBox.AttachNew();
				if( !RalbeTo.Context.Current.AreComponentsValid ) return false;
			}
			
			msg.Save();

			// Attachments are committed after Save so that they are bound to the MessageID the
			// message has once saved; NoLoad is set before that ID is changed.
			if( CurrentUser.IsRoot || permission.CanAttach )
			{
				this.attachmentBox.NoLoad = true;
				this.attachmentBox.MessageID = msg.MessageID;
				this.attachmentBox.Commit( false );
			}

			// Storing the saved ID means a later SaveMessage loads this draft instead of creating
			// another message.
			ForumContext.Current.PrivateMessageID = msg.ID;
			this.draftSavedLabel.Text = string.Format("Draft saved {0} {1}", RalbeTo.Context.Current.FormatDate(msg.Updated),RalbeTo.Context.Current.FormatTime(msg.Updated));

			return true;
		}
	}
}
