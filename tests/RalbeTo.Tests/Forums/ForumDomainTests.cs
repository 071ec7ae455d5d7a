/*
 * Tests the forum's data classes against a database that each test instance deploys for itself.
 * The constructor turns Installing on to create a Members role, two members, the email templates,
 * a default forum permission for Members and a General forum in a Talk category, then turns
 * Installing off and signs alice in. Signing in moves the isGuest flag in the user table to the
 * chosen member, so later saves act as that member. Dispose resets Installing, even if a test left
 * it on, and clears the connection.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using RalbeTo.Components;
using RalbeTo.Components.Deployment;
using RalbeTo.Components.PersistanceLayer;
using RalbeTo.Forums.Components;
using RalbeTo.Security;
using Xunit;

namespace RalbeTo.Tests.Forums
{
	/// <summary>
	/// The forum's data classes on a fresh database: an administrator sets up (as the installer does,
	/// with Installing on), then members act. Outside a request User.CurrentUser is the guest user,
	/// so the acting member is made the guest row of the test database.
	/// </summary>
	[Collection("Database")]
	public class ForumDomainTests : IDisposable
	{
		/// <summary>
		/// Created by the constructor and shared by every test on this instance.
		/// </summary>
		private readonly Role members;
		private readonly User alice, bob;
		private readonly Forum general;

		public ForumDomainTests(SqlServerFixture db)
		{
			DeploymentContext deployment = new DeploymentContext();
			deployment.DBConnection = db.NewDatabase();
			new DBDeployment().Execute(deployment);
			Settings.Current.SetDBConnection(deployment.DBConnection);
			// Installing stays on only for the setup; after it, members act under their ordinary
			// permissions.
			Settings.Current.Installing = true;
			members = Role.NewRole();
			members.Name = "Members";
			members.Save();
			alice = NewMember("alice");
			bob = NewMember("bob");
			// Emails.Sync runs while Installing is on, before any test queues a mail.
			Emails.Sync();
			// The null forum ID gives the Members role's default permission, which forums without
			// a permission of their own, such as General, take.
			ForumPermission fp = ForumPermission.Load(members.ID, Settings.Current.NullIntID);
			fp.CanView = fp.CanRead = fp.CanPost = fp.CanReply = true;
			fp.Save();
			general = NewForum(NewCategory("Talk").ID, "General");
			Settings.Current.Installing = false;
			SignIn(alice);
		}

		public void Dispose()
		{
			Settings.Current.Installing = false;
			Settings.Current.ClearDBConnection();
		}

		private User NewMember(string name)
		{
			User u = User.NewUser();
			u.Username = name;
			u.Password = "secret1";
			u.Email = name + "@example.com";
			u.RoleIDs = new int[] { members.ID };
			u.Save();
			return u;
		}

		private static Category NewCategory(string name)
		{
			Category c = Category.NewCategory();
			c.Name = name;
			c.Save();
			return c;
		}

		private static Forum NewForum(int categoryID, string name)
		{
			Forum f = Forum.NewForum();
			f.CategoryID = categoryID;
			f.Name = name;
			f.Save();
			return f;
		}

		private static void SignIn(User u)
		{
			// Clears isGuest on every user, then sets it on the chosen one, so exactly that row is
			// the guest that CurrentUser returns.
			Execute("update {0} set isGuest = 0;update {0} set isGuest = 1 where id = @id", User.tableName, u.ID);
		}

		private static object Execute(string sql, string table, object value)
		{
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection))
			{
				cn.Open();
				SqlCommand cm = cn.CreateCommand();
				cm.CommandText = string.Format(sql, Settings.Current.FormatTableName(table));
				cm.Parameters.Add("@id", value);
				return cm.ExecuteScalar();
			}
		}

		private Message Post(int topicID, string subject, string body)
		{
			// The null topic ID starts a new normal topic in General, and any other ID replies to
			// that topic. Subject and body both pass through the text filter; its second argument
			// is true only for the body.
			Message m = topicID == Settings.Current.NullIntID ? Message.NewTopic(general.ID, TopicTypes.Normal) : Message.NewReply(topicID);
			m.Subject = TextFilter.Filter.FilterText(subject, false);
			m.Body = TextFilter.Filter.FilterText(body, true);
			m.Save();
			return m;
		}

		[Fact]
		public void CategoriesAndForumsAreListedInTheirOrderAndMove()
		{
			// Categories and forums are created with Installing on, as in the setup; Dispose turns
			// it off again.
			Settings.Current.Installing = true;
			Category second = NewCategory("Help");
			Forum other = NewForum(second.ID, "Questions");
			// Help was added after Talk, and MoveUp puts it first, so the list reads Help, Talk,
			// each with its own forum.
			second.MoveUp();

			Category.ReadOnlyCategoryCollection list = Category.ReadOnlyCategories;
			Assert.Equal(new[] { "Help", "Talk" }, new[] { list[0].Name, list[1].Name });
			Assert.Equal(other.ID, list[0].Forums[0].ID);
			Assert.Equal(general.ID, list[1].Forums[0].ID);

			// Deleting a category deletes its forums too.
			Category.Delete(second.ID);
			Assert.Throws<DataNotFoundException>(() => Forum.LoadForum(other.ID));
		}

		[Fact]
		public void PostingATopicAndAReplyCountsAndFilters()
		{
			Settings.Current.Installing = true;
			// In the trace below, dar? replaces darn with ****, while b.d replaces only the
			// literal b.d and leaves bad alone; the filter also rewrites <br/> as <br />.
			BannedWord.NewBannedWord("dar?", "****").Save();
			BannedWord.NewBannedWord("b.d", "***").Save();
			Settings.Current.Installing = false;

			Message first = Post(Settings.Current.NullIntID, "Hello", "Hello darn world, bad b.d<br/>");
			Topic topic = Topic.LoadTopic(first.TopicID);
			Assert.Equal("Hello **** world, bad ***<br />", Message.LoadMessage(first.ID).Body);
			Assert.True(first.IsTopic);
			// A new topic starts with 0 replies and takes its category from its forum.
			Assert.Equal(0, topic.Replies);
			Assert.Equal(general.CategoryID, topic.CategoryID);

			// Once bob is the signed-in member, his reply is credited to him, counts as one reply
			// and becomes the topic's last message.
			SignIn(bob);
			Message reply = Post(topic.ID, "Re: Hello", "Hi");
			topic = Topic.LoadTopic(topic.ID);
			Assert.Equal(1, topic.Replies);
			Assert.Equal(reply.ID, topic.LastMessageID);
			Assert.Equal(bob.ID, reply.UserID);

			int total;
			// Page 0 with size 10 holds the single topic, listed under its starter, alice.
			Topic.ReadOnlyTopicCollection page = Topic.LoadTopicPage(general.ID, 0, 10, out total);
			Assert.Equal(1, total);
			Assert.Equal("alice", page[0].Username);
		}

		[Fact]
		public void EditingAndDeletingPosts()
		{
			Message first = Post(Settings.Current.NullIntID, "Hello", "One");
			Message reply = Post(first.TopicID, "Re", "Two");

			// Edits save in place, and renaming the first message renames the topic.
			reply.Body = "Two, edited";
			reply.Save();
			first.Subject = "Renamed";
			first.Save();
			Assert.Equal("Two, edited", Message.LoadMessage(reply.ID).Body);
			Assert.Equal("Renamed", Topic.LoadTopic(first.TopicID).Subject);

			// Deleting the reply takes the count back to 0 and the last message back to the first.
			Message.Delete(reply.ID);
			Assert.Equal(0, Topic.LoadTopic(first.TopicID).Replies);
			Assert.Equal(first.ID, Topic.LoadTopic(first.TopicID).LastMessageID);

			// Deleting the first message deletes the topic.
			Message.Delete(first.ID);
			Assert.Throws<DataNotFoundException>(() => Topic.LoadTopic(first.TopicID));
		}

		[Fact]
		public void MovingSplittingAndJoiningTopics()
		{
			Message first = Post(Settings.Current.NullIntID, "Hello", "One");
			Message second = Post(first.TopicID, "Re", "Two");
			Post(first.TopicID, "Re", "Three");

			// Splitting at the second message moves it and the third into a new topic in General:
			// the old topic keeps 0 replies, and the new one has 1 reply under the second message
			// as its first.
			int splitID = Topic.SplitTopic(second.ID, general.ID, "Split off");
			Assert.Equal(0, Topic.LoadTopic(first.TopicID).Replies);
			Assert.Equal(1, Topic.LoadTopic(splitID).Replies);
			Assert.True(Message.LoadMessage(second.ID).IsTopic);

			// The caller saves a copy loaded before the join; that must not undo it.
			Message stale = Message.LoadMessage(second.ID);
			// Joining moves the split topic's messages back and removes that topic, giving 2
			// replies again, and the stale save afterwards must leave the message in the joined
			// topic.
			Topic.JoinTopic(splitID, first.TopicID);
			stale.Subject = "Joined";
			stale.Save();
			Assert.Equal(2, Topic.LoadTopic(first.TopicID).Replies);
			Assert.Equal(first.TopicID, Message.LoadMessage(second.ID).TopicID);
			Assert.Throws<DataNotFoundException>(() => Topic.LoadTopic(splitID));

			Settings.Current.Installing = true;
			Forum other = NewForum(general.CategoryID, "Other");
			Settings.Current.Installing = false;
			// Moving a topic also moves its messages to the new forum.
			Topic.MoveTopic(first.TopicID, other.ID);
			Assert.Equal(other.ID, Topic.LoadTopic(first.TopicID).ForumID);
			Assert.Equal(other.ID, Message.LoadMessage(second.ID).ForumID);
		}

		[Fact]
		public void WatchingATopicMailsRepliesUntilUnwatched()
		{
			Message first = Post(Settings.Current.NullIntID, "Hello", "One");
			// bob's reply to the watched topic queues one mail to alice; after she unwatches, the
			// next reply queues none, so the count stays at 1.
			Topic.ToggleWatchedStatus(first.TopicID, alice.ID, true);
			Assert.True(Topic.IsWatched(first.TopicID, alice.ID));

			SignIn(bob);
			Post(first.TopicID, "Re", "Two");
			Assert.Equal(1, QueuedMailsTo(alice.Email));

			Topic.ToggleWatchedStatus(first.TopicID, alice.ID, false);
			Assert.False(Topic.IsWatched(first.TopicID, alice.ID));
			Post(first.TopicID, "Re", "Three");
			Assert.Equal(1, QueuedMailsTo(alice.Email));
		}

		private static int QueuedMailsTo(string address)
		{
			// Counts rows of the Email table whose recipients column equals the address.
			return Convert.ToInt32(Execute("select count(*) from {0} where recipients = @id", "Email", address));
		}

		[Fact]
		public void APrivateMessageReachesTheRecipientsViews()
		{
			PrivateMessage pm = PrivateMessage.NewPrivateMessage();
			pm.Subject = "Hi";
			pm.Body = "Private";
			// An unknown recipient name makes the message invalid; with bob as recipient and Draft
			// off, saving sends it and queues one mail to him.
			pm.SetRecipients("nobody");
			Assert.False(pm.IsValid);
			pm.SetRecipients("bob");
			pm.Draft = false;
			pm.Save();
			Assert.Equal(1, QueuedMailsTo(bob.Email));

			SignIn(bob);
			int total;
			PrivateMessage.ReadOnlyPrivateMessageCollection inbox = PrivateMessage.LoadView(PrivateMessageView.Inbox, bob.ID, 0, 10, out total);
			Assert.Equal(pm.ID, inbox[0].ID);
			Assert.False(inbox[0].IsRead);
			PrivateMessage read = PrivateMessage.LoadPrivateMessage(pm.ID);
			Assert.True(read.IsRecipient(bob.ID));
			Assert.Equal("Private", read.Body);
			// A private message is stored as a Message with no topic.
			Assert.Equal(Settings.Current.NullIntID, Message.LoadMessage(read.MessageID).TopicID);

			// After it is marked read and flagged, it shows as read in the Flagged view. Archiving
			// moves it out of Inbox into Archived, and deleting it empties bob's Archived view
			// while alice's Sent view still lists it.
			PrivateMessage.MarkRead(pm.ID);
			PrivateMessage.SetFlagged(pm.ID, true);
			Assert.True(PrivateMessage.LoadView(PrivateMessageView.Flagged, bob.ID, 0, 10, out total)[0].IsRead);
			PrivateMessage.SetArchived(pm.ID, true);
			PrivateMessage.LoadView(PrivateMessageView.Inbox, bob.ID, 0, 10, out total);
			Assert.Equal(0, total);
			PrivateMessage.LoadView(PrivateMessageView.Archived, bob.ID, 0, 10, out total);
			Assert.Equal(1, total);
			PrivateMessage.Delete(pm.ID);
			PrivateMessage.LoadView(PrivateMessageView.Archived, bob.ID, 0, 10, out total);
			Assert.Equal(0, total);
			PrivateMessage.LoadView(PrivateMessageView.Sent, alice.ID, 0, 10, out total);
			Assert.Equal(1, total);
		}

		[Fact]
		public void AForumPermissionRefusesWhatItDoesNotGrant()
		{
			// A forum's first permission for Members is new and copies the default, CanView
			// included; saving it with CanView off closes the forum to members.
			Settings.Current.Installing = true;
			Forum closed = NewForum(general.CategoryID, "Staff");
			ForumPermission fp = ForumPermission.Load(members.ID, closed.ID);
			Assert.True(fp.IsNew && fp.CanView);
			fp.CanView = false;
			fp.Save();
			Settings.Current.Installing = false;

			ForumPermission inGeneral = ForumPermission.GetForUser(alice.ID, general.ID);
			Assert.True(inGeneral.CanPost);
			Assert.False(inGeneral.CanModerate);
			Assert.False(ForumPermission.GetForUser(alice.ID, closed.ID).CanView);
			// Load also reports the role's name.
			Assert.Equal("Members", ForumPermission.Load(members.ID, closed.ID).Role);
		}

		[Fact]
		public void ASearchFindsAnIndexedPost()
		{
			Message m = Post(Settings.Current.NullIntID, "Gardening", "Tomatoes need sunshine");
			// The post becomes searchable only once it is indexed, so the test polls every 100 ms,
			// up to 100 times, until a search reports a hit.
			int total = 0;
			for (int i = 0; i < 100 && total == 0; i++)
			{
				Thread.Sleep(100);
				Message.Search("sunshine", 0, 10, out total);
			}
			Assert.Equal(m.ID, Message.Search("sunshine", 0, 10, out total)[0].ID);
		}
	}
}
