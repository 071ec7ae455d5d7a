/*
 * Renders one private message for the signed-in user after checking that they may see it, and
 * marks a received message as read. Render fills one layout parameter set with the HTML-encoded
 * sender, date and recipients and with the filtered subject and body. It then passes the same set
 * to GenerateAttachments and GenerateCommandBar, which add their own keys. Only after both have
 * run is the "Layout" section of the SD_PrivateMessageDisplay layout applied to it and written
 * out.
 */
using System.Collections;
using System.Web;
using System.Web.UI;

using RalbeTo;
using RalbeTo.UI;
using RalbeTo.Security;
using static RalbeTo.Security.User;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Summary description for PrivateMessageDisplay.
	/// </summary>
	internal class PrivateMessageDisplay : ControlBase, INamingContainer
	{
		#region Constructors
		public PrivateMessageDisplay() {}
		#endregion // Constructors

		protected override void Render(HtmlTextWriter writer)
		{
			// Guests are rejected before any message is loaded.
			if( CurrentUser.IsGuest ) throw new SecurityViolationException();
			// A view type and a message ID must both be present in the forum context, or the
			// request is refused.
			if( (ForumContext.Current.PrivateMessageType == PrivateMessageType.Unset) || (ForumContext.Current.PrivateMessageID == Settings.Current.NullIntID) ) throw new SecurityViolationException();

			PrivateMessage msg = PrivateMessage.LoadPrivateMessage( ForumContext.Current.PrivateMessageID );
			// In the sent view only the author may open the message, and in the received view only
			// one of its recipients.
			if( (ForumContext.Current.PrivateMessageType == PrivateMessageType.Sent) && (msg.UserID != CurrentUser.ID) ) throw new SecurityViolationException();
			if( (ForumContext.Current.PrivateMessageType == PrivateMessageType.Received) && !msg.IsRecipient(CurrentUser.ID) ) throw new SecurityViolationException();

			// Marking read comes after every access check, so a refused request never changes read
			// state, and the sent view never marks anything.
			if( ForumContext.Current.PrivateMessageType == PrivateMessageType.Received ) PrivateMessage.MarkRead( msg.ID );

			IDictionary p = GetLayoutProvider().GetParameterSet();
			ReadOnlyUser sender = new ReadOnlyUser( msg.UserID );


			p["Sender"] = HttpUtility.HtmlEncode(sender.Username);
			p["ProfileLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["457d0cac-f1c2-4062-965d-1dd4db9f80be"], ForumContext.UserIDQueryStringKey, sender.ID)));
			p["Posted"] = HttpUtility.HtmlEncode(string.Format("{0} {1}",RalbeTo.Context.Current.FormatDate(msg.Updated),RalbeTo.Context.Current.FormatTime(msg.Updated)));
			// Subject and body go through the render-time text filter instead of HtmlEncode, with
			// the second argument true only for the body.
			p["Subject"] = RalbeTo.Forums.Components.TextFilter.Filter.FilterRenderTime(msg.Subject, false);
			p["Message"] = RalbeTo.Forums.Components.TextFilter.Filter.FilterRenderTime(msg.Body, true);

			ArrayList recipientList = new ArrayList();
			for( int i = 0; i < msg.Recipients.Length; i++ )
			{
				ReadOnlyUser recipient = new ReadOnlyUser( msg.Recipients[i] );
				IDictionary rp = GetLayoutProvider().GetParameterSet();
				rp["Username"] =  HttpUtility.HtmlEncode( recipient.Username );
				rp["ProfileLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["457d0cac-f1c2-4062-965d-1dd4db9f80be"], ForumContext.UserIDQueryStringKey, recipient.ID)));
				// HasSeparator is false only for the last recipient, e.g. three recipients give
				// true, true, false.
				rp["HasSeparator"] = (i != (msg.Recipients.Length-1));
				recipientList.Add( rp );
			}
			p["Recipients"] = recipientList;

			// Both helpers write into p, so they must run before the layout is applied below.
			GenerateAttachments( p, msg );
			GenerateCommandBar( p, msg );
			writer.Write( GetLayoutProvider().GetLayout("SD_PrivateMessageDisplay").ApplySection( "Layout", p ) );
		}


		protected void GenerateAttachments( IDictionary p, PrivateMessage msg )
		{
			// Attachments are looked up by MessageID, not by the private message's own ID.
			Attachment[] atts = Attachment.LoadAll( msg.MessageID );
			// Both flags are set even when there are no attachments, so the layout can always test
			// them; on zero the method returns before any "Attachments" key is added.
			p["HasAttachments"] = (atts.Length != 0);
			p["Attachment.OnlyOne"] = (atts.Length == 1);
			if( atts.Length == 0 ) return;

			ArrayList attachmentList = new ArrayList();
			for( int i = 0; i < atts.Length; i++ )
			{
				IDictionary ap = GetLayoutProvider().GetParameterSet();
				ap["Attachment.HasSeparator"] = (i != (atts.Length - 1));
				ap["Attachment.Filename"] = HttpUtility.HtmlEncode( atts[i].Filename );
				ap["Attachment.Link"] = HttpUtility.HtmlEncode( ForumContext.Current.GetAttachmentLink(atts[i].ID) );
				ap["Attachment.FileSize"] = HttpUtility.HtmlEncode( RalbeTo.Context.Current.FormatSize(atts[i].FileSize) );

				attachmentList.Add( ap );
			}

			p["Attachments"] = attachmentList;
		}

		protected void GenerateCommandBar( IDictionary p, PrivateMessage msg )
		{
			ArrayList commands = new ArrayList();

			// One parameter set is shared by every command, so each later section is evaluated
			// with the earlier links still present in it.
			IDictionary cp = GetLayoutProvider().GetParameterSet();
			// Reply is offered only in the received view, and Reply All only when the message had
			// more than one recipient.
			if( ForumContext.Current.PrivateMessageType == PrivateMessageType.Received )
			{
				cp["ReplyLink"] = HttpUtility.HtmlEncode( ForumContext.Current.BuildUrl(string.Format("{0}?reply={1}", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], msg.ID)) );
				commands.Add( GetLayout("SD_PrivateMessageDisplay").EvaluateSection("Layout", "Definitions.CommandBar.ReplyCommand", cp) );

				if( msg.Recipients.Length > 1 )
				{
					cp["ReplyAllLink"] = HttpUtility.HtmlEncode( ForumContext.Current.BuildUrl(string.Format("{0}?replyall={1}", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], msg.ID)) );
					commands.Add( GetLayout("SD_PrivateMessageDisplay").EvaluateSection("Layout", "Definitions.CommandBar.ReplyAllCommand", cp) );
				}
			}

			// Forward is added in every view.
			cp["ForwardLink"] = HttpUtility.HtmlEncode( ForumContext.Current.BuildUrl(string.Format("{0}?forward={1}", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], msg.ID)) );
			commands.Add( GetLayout("SD_PrivateMessageDisplay").EvaluateSection("Layout", "Definitions.CommandBar.ForwardCommand", cp) );


			if( commands.Count == 0 ) return;

			// The command fragments are joined with the separator section, e.g. Reply, Reply All
			// and Forward become Reply sep ReplyAll sep Forward.
			p["CommandBar"] = string.Join( GetLayout("SD_PrivateMessageDisplay").EvaluateSection("Layout", "Definitions.CommandBar.Separator", cp), (string[])commands.ToArray(typeof(string)) );
		}
	}
}
