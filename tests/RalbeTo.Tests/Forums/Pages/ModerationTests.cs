/*
 * Runs two moderation scenarios against a hosted site. In the first, a member is refused the move
 * and split pages, and the moderator then moves a topic, splits a reply off and joins it back. In
 * the second, new-user moderation is switched on and a member's post stays out of the lists until
 * the moderator approves it. Each step is confirmed in the Topic and Message tables, not only in
 * the HTML. The steps use each other's data, so they must keep their order.
 */
using System;
using RalbeTo.Forums.Components;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	/// <summary>A moderator moves, splits and joins topics, which a member may not, and approves the posts of new users.</summary>
	[Collection("Database")]
	public class ModerationTests
	{
		private readonly ForumSite site;

		public ModerationTests(SqlServerFixture sql)
		{
			site = new ForumSite(sql);
		}

		[Fact]
		public void A_moderator_moves_splits_and_joins_topics_which_a_member_may_not()
		{
			using (PageHost host = site.Start())
			{
				ForumSite.SignIn(host, "alice");
				site.NewTopic(host, "Topic one", "First");
				// With one topic posted there is exactly one isTopic row, so the scalar query can
				// match only one message. The reply below is then the only isTopic = 0 row.
				int first = Convert.ToInt32(site.Scalar("select id from Message where isTopic = 1"));
				int topic = Convert.ToInt32(site.Scalar("select topicID from Message where id = @p0", first));
				PageHost.Response page = host.Get("/post.aspx?p=" + first);
				// Posting to post.aspx with p set makes a reply to that message.
				host.Post("/post.aspx?p=" + first, ForumSite.Field(page, "bodyBox"), "Second", ForumSite.Field(page, "postButton"), "Post");
				int second = Convert.ToInt32(site.Scalar("select id from Message where isTopic = 0"));

				ForumSite.Refused(host.Get("/movetopic.aspx?t=" + topic));
				ForumSite.Refused(host.Get("/splittopic.aspx?p=" + second));
				host.Get("/login.aspx?so=y");
				ForumSite.SignIn(host, "mod");

				page = host.Get("/movetopic.aspx?t=" + topic);
				Assert.Contains("Move topic: Topic one", page.Body);
				// The move posts the other forum's id. Success is a 302 and a changed forumID on
				// the topic.
				page = host.Post("/movetopic.aspx?t=" + topic, ForumSite.Field(page, "forumBox"), site.OtherForumID.ToString(), ForumSite.Field(page, "moveButton"), "Move");
				Assert.Equal(302, page.Status);
				Assert.Equal(site.OtherForumID, Convert.ToInt32(site.Scalar("select forumID from Topic where id = @p0", topic)));

				page = host.Get("/splittopic.aspx?p=" + second);
				// Splitting at the reply moves it into a new topic called Split off in the first
				// forum, so its topicID no longer matches the original.
				page = host.Post("/splittopic.aspx?p=" + second, ForumSite.Field(page, "subjectBox"), "Split off", ForumSite.Field(page, "forumBox"), site.ForumID.ToString(), ForumSite.Field(page, "splitButton"), "Split");
				Assert.Equal(302, page.Status);
				int split = Convert.ToInt32(site.Scalar("select topicID from Message where id = @p0", second));
				Assert.NotEqual(topic, split);
				Assert.Equal("Split off", site.Scalar("select subject from Topic where id = @p0", split));

				// join the split topic back: pick the forum, then the topic, then join
				page = host.Get("/jointopic.aspx?p=" + second);
				// Naming forumBox as the __EVENTTARGET loads the topic list of the other forum.
				// After the move the original topic is there, and it is then picked by its link
				// text.
				page = host.Post("/jointopic.aspx?p=" + second, ForumSite.Field(page, "forumBox"), site.OtherForumID.ToString(), "__EVENTTARGET", ForumSite.Field(page, "forumBox"));
				page = ForumSite.Click(host, "/jointopic.aspx?p=" + second, page, "Topic one");
				page = host.Post("/jointopic.aspx?p=" + second, ForumSite.Button(page, "Join"), "Join");
				Assert.Equal(302, page.Status);
				Assert.Equal(topic, Convert.ToInt32(site.Scalar("select topicID from Message where id = @p0", second)));
				// After the join only the original topic remains; the split topic is gone.
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select count(*) from Topic")));
			}
		}

		[Fact]
		public void A_new_users_post_waits_hidden_until_a_moderator_approves_it()
		{
			// The setting is written before the host starts, so the pages read new-user moderation
			// as switched on.
			site.Use();
			Settings.Current.SetValue(SettingsProvider.NewUsersModeratedKey, bool.TrueString);
			site.Done();
			using (PageHost host = site.Start())
			{
				ForumSite.SignIn(host, "alice");
				site.NewTopic(host, "Held back", "Marmalade needs bitter oranges");
				// The held post appears neither in the forum's topic list nor in the list of
				// posts.
				Assert.DoesNotContain("Held back", host.Get("/topics.aspx?f=" + site.ForumID).Body);
				Assert.DoesNotContain("Held back", host.Get("/posts.aspx").Body);
				host.Get("/login.aspx?so=y");
				ForumSite.SignIn(host, "mod");

				// am=true lists the posts waiting for approval. Approving the only one leaves the
				// list empty.
				PageHost.Response page = host.Get("/posts.aspx?am=true");
				Assert.Contains("Held back", page.Body);
				page = ForumSite.Click(host, "/posts.aspx?am=true", page, "Approve");
				Assert.Contains("There are no posts.", page.Body);
				host.Get("/login.aspx?so=y");
				// After signing out, a guest sees the approved topic. Exactly one email with
				// approved in its subject went to the member.
				Assert.Contains("Held back", host.Get("/topics.aspx?f=" + site.ForumID).Body);
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select count(*) from Email where recipients like '%alice@example.org%' and subject like '%approved%'")));

				// the index is built on a thread of its own
				for (int i = 0; i < 50 && !page.Body.Contains("Held back</a>"); i++)
				{
					System.Threading.Thread.Sleep(200);
					page = host.Get("/search.aspx?q=marmalade");
				}
				Assert.Contains("Held back</a>", page.Body);

				// with an approved post she is no longer new
				ForumSite.SignIn(host, "alice");
				site.NewTopic(host, "Free now", "x");
				Assert.True(Convert.ToBoolean(site.Scalar("select isApproved from Message where subject = 'Free now'")));
			}
		}
	}
}
