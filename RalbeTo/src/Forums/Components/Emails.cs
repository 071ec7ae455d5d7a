/*
 * Builds forum notification emails from stored templates and restores those templates from an XML
 * resource embedded in the assembly. Sync is the restore path: only the root user may run it, and
 * for each template in the resource it deletes any stored copy with the same unique ID, converts
 * the XML form to an EmailTemplate, and saves it. Every Create method follows the same fixed
 * order. It fills a Hashtable of named values, loads one template by its ID constant, and calls
 * Apply to get an Email. It then sets the recipient, sender and plain-text format, and calls Save.
 * The private constructor means the class is used only through its static members.
 */
using System;
using System.IO;
using System.Security;
using System.Xml.Serialization;
using System.Web;
using System.Web.Mail;
using System.Collections;
using RalbeTo.Core;
using RalbeTo.Components;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components
{
	/// <summary>
	/// Represents the email templates used throughout the forum.
	/// </summary>
	[Serializable]
	[Permission("Manage Forum Email Templates", "The ability to manage email templates that are used to send forum related emails.", "f8a94e9e-757b-4b59-a306-9012778e5a2d")]
	public class Emails : ComponentBase
	{
		/// <summary>
		/// The unique ID of the manage emails permission.
		/// </summary>
		public const string ManagePermission				= "f8a94e9e-757b-4b59-a306-9012778e5a2d";
		/// <summary>
		/// The unique ID of the welcome email.
		/// </summary>
		public const string WelcomeEmail					= "98c7072b-917b-43b5-877f-0c1479014f1f";
		/// <summary>
		/// The unique ID of the forgotten password email.
		/// </summary>
		public const string ForgottenPasswordEmail			= "43b0c77f-fc8f-4e77-825f-d35ec45fdb68";
		/// <summary>
		/// The unique ID of the admin pending approval email.
		/// </summary>
		public const string AdminPendingApprovalEmail		= "75cc64b3-a753-486c-851f-40b45eb48cf8";
		/// <summary>
		/// The unique ID of the pending approval email.
		/// </summary>
		public const string PendingApprovalEmail			= "698a8184-d9ee-48bb-8638-db1b2cedf7dd";
		/// <summary>
		/// The unique ID of the accout approved email.
		/// </summary>
		public const string AccountApprovedEmail			= "befc4350-e80c-4b0c-87f1-8ceac553444a";
		/// <summary>
		/// The unique ID of the account rejected email.
		/// </summary>
		public const string AccountRejectedEmail			= "00fa6a9e-ee18-43dc-af05-ab504d945e0d";
		/// <summary>
		/// The unique ID of the private message notify email.
		/// </summary>
		public const string PrivateMessageNotifyEmail		= "39dbf3dd-e7bf-4e41-a8a3-1c07b7c1bf39";
		/// <summary>
		/// The unique ID of the post deleted notification email.
		/// </summary>
		public const string PostDeletedNotificationEmail	= "1f0782c3-6a2d-4c3d-a068-49f15d3ce708";
		/// <summary>
		/// The unique ID of the post approved notification email.
		/// </summary>
		public const string PostApprovedNotificationEmail	= "6b15b99a-c6bd-47fc-a1da-95304cab5ad5";
		/// <summary>
		/// The unique ID of the topic moved notification email.
		/// </summary>
		public const string TopicMovedNotificationEmail		= "e7779e3f-2fe0-4da2-94d4-305458780188";
		/// <summary>
		/// The unique ID of the topic joined email notification.
		/// </summary>
		public const string TopicJoinedNotificationEmail	= "bd4155f4-578b-42c7-acbb-2afa7de4c874";
		/// <summary>
		/// The unique ID of the topic split email notification.
		/// </summary>
		public const string TopicSplitNotificationEmail		= "774c5816-6cd7-484e-93aa-6625eca933ea";
		/// <summary>
		/// The unique ID of the topic modfied email notification.
		/// </summary>
		public const string TopicModifiedNotificationEmail	= "2c7b60c6-1515-4d73-a177-1e888307fe8e";
		/// <summary>
		/// The unique ID of the post edited email notification.
		/// </summary>
		public const string PostEditedNotificationEmail		= "810c22a4-aa76-4a9e-a739-6a488c9369c6";
	
		/// <summary>
		/// Disable default constructor.
		/// </summary>
		private Emails()
		{
			// Nothing.
		}

		/// <summary>
		/// Replaces the forum email templates with the ones embedded in the assembly.
		/// </summary>
		public static void Sync()
		{
			// Ensure that the user is the root user
			if (!User.CurrentUser.IsRoot)
				throw new SecurityException("Only  root user can sync Forum Emails");

			// Get the emails xml serializer
			XmlSerializer ser = new XmlSerializer(typeof(EmailTemplate.XmlEmailTemplate[]));
			
			// Open the emails xml file
			using (Stream strm = typeof(Emails).Assembly.GetManifestResourceStream("RalbeTo.Forums.Components.Emails.xml"))
			{
				// Load the xml emails from xml file
				EmailTemplate.XmlEmailTemplate[] emails = (EmailTemplate.XmlEmailTemplate[])ser.Deserialize(strm);

				// Go through all xml emails
				foreach (EmailTemplate.XmlEmailTemplate email in emails)
				{
					// Delete any email from xml file that exists in database
					EmailTemplate.Delete(email.UniqueID);

					// Convert the xml email to an email template
					EmailTemplate newEmail = (EmailTemplate)email;

					// Save the new email
					newEmail.Save();
				}
			}
		}

		/// <summary>
		/// Creates a new welcome email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		public static void CreateWelcomeEmail(User user)
		{
			// Each key is a name handed to the template's Apply, so a key's spelling must match
			// the template loaded below. SiteName, UserEmail and Username recur with the same
			// meaning in most methods of this class.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Password"] = user.Password;
			// LoginUrl is the entry that the application's Pages collection holds under this key
			// string. The same key string appears in every method that sets LoginUrl, so changing
			// it means changing all of them.
			replace["LoginUrl"] = ForumApplication.Current.Pages["7a711a9d-4083-429c-836d-0dc4b3f9331d"];

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(WelcomeEmail), null);
			// Apply turns the template plus these values into a new Email, and the remaining lines
			// fill in its delivery fields. If the template ID were not found, the failure would
			// surface here or in the load call, before anything is saved.
			Email email = template.Apply(replace);
			// To is an array with exactly one address, the user the email is about.
			email.To = new string[] { user.Email };
			// Every email in this class is sent from the site admin address, not from the user who
			// caused the notification.
			email.From = ForumApplication.SiteAdminEmail;
			// MailFormat.Text marks the body as plain text, so inserted values such as subjects or
			// names are not treated as HTML markup.
			email.BodyFormat = MailFormat.Text;
			// Save comes last so the stored email already carries the To, From and format set
			// above.
			email.Save();
		}

		/// <summary>
		/// Creates a new forgotten password email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		public static void CreatePasswordForgottenEmail(User user)
		{
			// This method fills the same five values as the welcome email, and only the template
			// ID differs. A template change that needs another value means adding a key here as
			// well.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Password"] = user.Password;
			replace["LoginUrl"] = ForumApplication.Current.Pages["7a711a9d-4083-429c-836d-0dc4b3f9331d"];

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(ForgottenPasswordEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new admin pending approval email based on the template.
		/// </summary>
		/// <param name="user">The user awaiting approval.</param>
		public static void CreateAdminPendingApprovalEmail(User user)
		{
			// Only three values are supplied here. The template for this ID must not rely on
			// Password or LoginUrl, because this method never sets them.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(AdminPendingApprovalEmail), null);
			Email email = template.Apply(replace);
			// The recipient is the root user's address, not the user passed in. That user only
			// supplies the values that describe the pending account.
			email.To = new string[] { User.GetRootUser().Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new pending approval email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		public static void CreatePendingApprovalEmail(User user)
		{
			// This method uses the same value set and page lookup as the welcome email. Only the
			// template ID and therefore the wording differ.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Password"] = user.Password;
			replace["LoginUrl"] = ForumApplication.Current.Pages["7a711a9d-4083-429c-836d-0dc4b3f9331d"];

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(PendingApprovalEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new account approved email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		public static void CreateAccountApprovedEmail(User user)
		{
			// This method builds the same five values as the welcome and pending approval emails,
			// so all three templates can share placeholder names.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Password"] = user.Password;
			replace["LoginUrl"] = ForumApplication.Current.Pages["7a711a9d-4083-429c-836d-0dc4b3f9331d"];

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(AccountApprovedEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new account rejected email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		public static void CreateAccountRejectedEmail(User user)
		{
			// Like the admin pending email, this one gets only SiteName, UserEmail and Username,
			// and no link or password.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(AccountRejectedEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new PostDeleted notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="moderator">The user that deleted the post.</param>
		/// <param name="msg">The message that was deleted.</param>
		/// <param name="deleteReason">The reason the message was deleted.</param>
		public static void CreatePostDeletedNotificationEmail(User user, User moderator, Message msg, string deleteReason)
		{
			// The author of the post receives this email. The moderator contributes only a
			// username, and the message only its subject.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Moderator"] = moderator.Username;
			replace["Subject"] = msg.Subject;
			// An empty or whitespace-only reason becomes the fixed text "None given", and any
			// other reason is trimmed. For example, null or "   " gives "None given", while "
			// spam  " gives "spam". Trim is called twice, which does no harm because the result is
			// only compared or stored.
			replace["DeleteReason"] = deleteReason == null || deleteReason.Trim() == string.Empty ? "None given" : deleteReason.Trim();

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(PostDeletedNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new PostApproved notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="msg">The message that was approved.</param>
		public static void CreatePostApprovedNotificationEmail(User user, Message msg)
		{
			// This method supplies the approved message's subject and a link to it, but no
			// moderator name.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Subject"] = msg.Subject;
			// The link has the form page?key=id, using the message ID key. For example, a page
			// value "/view.aspx", a key "m" and message ID 42 give "/view.aspx?m=42". Topic emails
			// below use the topic ID key on the same page instead.
			replace["PostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, msg.ID);

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(PostApprovedNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new TopicMoved notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="topic">The topic that was moved.</param>
		/// <param name="newForum">The new forum the topic belongs to.</param>
		/// <param name="oldForum">The old forum the topic used to belong to.</param>
		public static void CreateTopicMovedNotificationEmail(User user, Topic topic, Forum newForum, Forum oldForum)
		{
			// Both forum names are supplied so the template can state where the topic came from
			// and where it went.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Subject"] = topic.Subject;
			replace["NewForumName"] = newForum.Name;
			replace["OldForumName"] = oldForum.Name;
			// The link uses the topic ID key and the topic's ID, so it opens the topic rather than
			// a single message.
			replace["PostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, topic.ID);

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(TopicMovedNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new TopicJoined notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="newTopic">The topic the old topic was joined into.</param>
		/// <param name="oldTopic">The topic that was joined.</param>
		/// <param name="newForum">The new forum the topic belongs to.</param>
		/// <param name="oldForum">The old forum the topic used to belong to.</param>
		public static void CreateTopicJoinedNotificationEmail(User user, Topic newTopic, Topic oldTopic, Forum newForum, Forum oldForum)
		{
			// Both subjects and both forum names are passed. The old topic no longer stands on its
			// own, so only the new topic gets a link.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["OldSubject"] = oldTopic.Subject;
			replace["NewSubject"] = newTopic.Subject;
			replace["NewForumName"] = newForum.Name;
			replace["OldForumName"] = oldForum.Name;
			// The link points to newTopic, the topic that now holds the joined messages.
			replace["PostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, newTopic.ID);

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(TopicJoinedNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new TopicSplit notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="splitAtMessage">The message where the split occured.</param>
		/// <param name="newTopic">The new topic created by the topic split.</param>
		/// <param name="oldTopic">The old topic which was modified by the topic split.</param>
		/// <param name="newForum">The new forum the topic belongs to.</param>
		/// <param name="oldForum">The old forum the topic used to belong to.</param>
		public static void CreateTopicSplitNotificationEmail(User user, Message splitAtMessage, Topic newTopic, Topic oldTopic, Forum newForum, Forum oldForum)
		{
			// The splitAtMessage parameter is not read here. Only the two topics and two forums
			// feed the values.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["OldSubject"] = oldTopic.Subject;
			replace["NewSubject"] = newTopic.Subject;
			replace["NewForumName"] = newForum.Name;
			replace["OldForumName"] = oldForum.Name;
			// OldPostUrl and NewPostUrl are built the same way on the same page, differing only in
			// which topic ID they carry. A template can link to both halves of the split.
			replace["OldPostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, oldTopic.ID);
			replace["NewPostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, newTopic.ID);

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(TopicSplitNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new PrivateMessageNotify email based on the template.
		/// </summary>
		/// <param name="message">The private message sent.</param>
		/// <param name="recipient">The user to which it is addressed.</param>
		/// <param name="sender">The user of the message sent.</param>
		public static void CreatePrivateMessageNotifyEmail(PrivateMessage message, User recipient, User sender)
		{
			// No UserEmail or Username is set in this method. The values describe the sender and
			// the message, and the recipient appears only as the To address.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["Sender"] = sender.Username;
			replace["Subject"] = message.Subject;
			// The private message body is copied whole into the values. Since the email is plain
			// text, any markup in it arrives as literal characters.
			replace["Body"] = message.Body;
			// The query key is the literal "reply" rather than a ForumContext constant, and its
			// value is the private message ID. For ID 15 the link ends in "?reply=15".
			replace["ReplyUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["aac0b8f6-4749-45f4-964f-75e4f3ca0022"], "reply", message.ID);

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(PrivateMessageNotifyEmail), null);
			Email email = template.Apply(replace);
			// The email goes to the recipient, while the sender's identity reaches the text only
			// through the Sender value.
			email.To = new string[] { recipient.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new TopicModified notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="topic">The topic that was modified.</param>
		public static void CreateTopicModifiedNotificationEmail(User user, Topic topic)
		{
			// This is the only method that adds an unwatch link besides the usual view link.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Subject"] = topic.Subject;
			replace["PostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, topic.ID);
			// The link carries four query pairs: topic ID, user ID, the unwatch flag and a
			// validation hash. The flag is formatted from the bool true, so it appears as "True".
			// For topic 7 and user 3 the shape is page?tk=7&uk=3&wk=True&hk=encodedhash, with tk,
			// uk, wk and hk being the ForumContext keys. The hash comes from GetValidationHash for
			// this user and topic and is URL-encoded, so characters such as '+' or '/' survive the
			// query string. The URL is specific to each recipient.
			replace["UnwatchUrl"] = string.Format("{0}?{1}={2}&{3}={4}&{5}={6}&{7}={8}", ForumApplication.Current.Pages["8d2075fe-db8d-4df6-8d75-f37f57627bf5"], ForumContext.TopicIDQueryStringKey, topic.ID, ForumContext.UserIDQueryStringKey, user.ID, ForumContext.UnwatchTopicQueryStringKey, true, ForumContext.ValidationHashQueryStringKey, HttpUtility.UrlEncode(Web.UnwatchTopicHandler.GetValidationHash(user, topic.ID)));

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(TopicModifiedNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}

		/// <summary>
		/// Creates a new PostEdited notification email based on the template.
		/// </summary>
		/// <param name="user">The user to which it is addressed.</param>
		/// <param name="moderator">The user that edited the post.</param>
		/// <param name="message">The message that was edited.</param>
		public static void CreatePostEditedNotificationEmail(User user, User moderator, Message message)
		{
			// This method follows the post deleted layout but has no reason value, and it adds a
			// link to the edited message.
			Hashtable replace = new Hashtable();
			replace["SiteName"] = ForumApplication.SiteName;
			replace["UserEmail"] = user.Email;
			replace["Username"] = user.Username;
			replace["Moderator"] = moderator.Username;
			replace["Subject"] = message.Subject;
			// Like the post approved link, this one uses the message ID key, so it targets the
			// specific edited message rather than its topic.
			replace["PostUrl"] = string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.MessageIDQueryStringKey, message.ID);

			// Load the email
			EmailTemplate template = EmailTemplate.LoadEmailTemplate(new Guid(PostEditedNotificationEmail), null);
			Email email = template.Apply(replace);
			email.To = new string[] { user.Email };
			email.From = ForumApplication.SiteAdminEmail;
			email.BodyFormat = MailFormat.Text;
			email.Save();
		}
	}
}
