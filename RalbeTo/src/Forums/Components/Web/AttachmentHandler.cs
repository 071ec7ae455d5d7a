/*
 * Streams a stored attachment as a download once the requesting user passes its checks. Both
 * contexts are initialised first, and then the user and attachment are loaded from IDs in the
 * query string. An attachment tied to a message is checked against private-message membership, or
 * against forum view and read rights. Every request must also carry a validation hash equal to the
 * one computed for this user and attachment. A failed check throws SecurityViolationException
 * before any output is written.
 */
using RalbeTo.Security;
using System;
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class AttachmentHandler : IHttpHandler
	{
		public AttachmentHandler()
		{
		}
		void System.Web.IHttpHandler.ProcessRequest(HttpContext context)
		{
			RalbeTo.Context.Init();
			ForumContext.Init();
			ForumContext.Current.InitFromQueryString();
			User user = User.LoadUser(ForumContext.Current.UserID);
			Attachment attachment = Attachment.LoadWithData(ForumContext.Current.AttachmentID);
			// An attachment whose MessageID is the null ID skips the message checks and is guarded
			// only by the hash below.
			if (attachment.MessageID != Settings.Current.NullIntID)
			{
				Message message = Message.LoadMessage(attachment.MessageID);
				if (message.IsPrivate)
				{
					PrivateMessage privateMessage = PrivateMessage.LoadFromMessageID(message.ID);
					// Only the sender (the private message's UserID) or one of its recipients may
					// fetch the file.
					if (privateMessage.UserID != user.ID && !privateMessage.IsRecipient(user.ID))
					{
						throw new SecurityViolationException();
					}
				}
				else
				{
					// A public message with no topic is refused outright.
					if (message.TopicID == Settings.Current.NullIntID)
					{
						throw new SecurityViolationException();
					}
					ForumPermission forPermissions = ForumPermission.GetForUser(user.ID, message.ForumID);
					if (!forPermissions.CanView | !forPermissions.CanRead)
					{
						throw new SecurityViolationException();
					}
				}
			}
			// This is a case-sensitive comparison against a hash built from the user and the
			// attachment ID, so a link issued to one user does not validate for another.
			if (string.Compare(context.Request[ForumContext.ValidationHashQueryStringKey], Attachment.GetValidationHash(user, attachment.ID), false) != 0)
			{
				throw new SecurityViolationException();
			}
			context.Response.Clear();
			context.Response.AddHeader("content-disposition", "attachment; filename=\"" + attachment.Filename + "\"");
			context.Response.ContentType = "application/download";
			context.Response.OutputStream.Write(attachment.Content, 0, attachment.Content.Length);
			// Output is cached on the server for 30 minutes, and VaryByParams keeps a separate
			// entry for each combination of attachment ID, user ID and hash.
			context.Response.Cache.SetCacheability(HttpCacheability.Server);
			context.Response.Cache.SetExpires(DateTime.Now.AddMinutes(30.0));
			context.Response.Cache.SetAllowResponseInBrowserHistory(true);
			context.Response.Cache.SetValidUntilExpires(true);
			context.Response.Cache.VaryByParams[ForumContext.AttachmentIDQueryStringKey] = true;
			context.Response.Cache.VaryByParams[ForumContext.UserIDQueryStringKey] = true;
			context.Response.Cache.VaryByParams[ForumContext.ValidationHashQueryStringKey] = true;
		}
		bool System.Web.IHttpHandler.IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
