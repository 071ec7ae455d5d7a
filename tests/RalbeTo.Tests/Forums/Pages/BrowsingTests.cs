/*
 * Drives the topic list, the poll editor on the posting page, the vote form and the watch link
 * through one hosted site, and checks each step in both the rendered HTML and the database. The
 * constructor lowers the topics-per-page setting to two, so three topics already run onto a second
 * page. The sign-in holds for the later requests on the same host. Each step uses topics and ids
 * made by the steps before it, so the steps must keep their order.
 */
using System;
using RalbeTo.Forums.Components;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	/// <summary>A forum's topics page by page, a topic's posts with its poll, watching a topic.</summary>
	[Collection("Database")]
	public class BrowsingTests
	{
		private readonly ForumSite site;

		public BrowsingTests(SqlServerFixture sql)
		{
			// The setting is written between Use and Done, before any host starts, so the pages
			// read a page size of two. The value is stored as a string.
			site = new ForumSite(sql);
			site.Use();
			Settings.Current.SetValue(SettingsProvider.TopicsPerPageKey, "2");
			site.Done();
		}

		[Fact]
		public void Topics_page_by_page_and_a_topic_with_its_poll_and_watch_toggle()
		{
			using (PageHost host = site.Start())
			{
				// Before sign-in the forum is empty, and a guest gets no New topic link.
				PageHost.Response page = host.Get("/topics.aspx?f=" + site.ForumID);
				Assert.Contains("There are no topics.", page.Body);
				Assert.DoesNotContain("New topic", page.Body);

				ForumSite.SignIn(host, "alice");
				site.NewTopic(host, "Topic A", "a");
				site.NewTopic(host, "Topic B", "b");
				site.NewTopic(host, "Topic C", "c");
				// With three topics at two per page, the first page holds the newest two, C and B,
				// and its Next link points to pg=1. Topic A is on that second page, so the page
				// index counts from zero.
				page = host.Get("/topics.aspx?f=" + site.ForumID);
				Assert.Contains("post.aspx?f=" + site.ForumID + "\">New topic", page.Body);
				Assert.Contains("Topic C", page.Body);
				Assert.DoesNotContain("Topic A", page.Body);
				Assert.Contains("topics.aspx?f=" + site.ForumID + "&pg=1\">Next", page.Body);
				page = host.Get("/topics.aspx?f=" + site.ForumID + "&pg=1");
				Assert.Contains("Topic A", page.Body);

				// a topic with a poll: two options inserted and the first removed again, the second typed in
				page = host.Get("/post.aspx?f=" + site.ForumID);
				// All the poll editor's field names share one prefix. Removing the known suffix
				// from the question box's name gives that prefix, and each other field is named by
				// adding its own suffix.
				string poll = ForumSite.Field(page, "questionBox").Replace("questionBox", "");
				// Each insert postback adds the new-option text as an option. Red is added first
				// and Green second, giving Red, Green. Then remove_0 drops the first one, Red.
				page = host.Post("/post.aspx?f=" + site.ForumID, poll + "questionBox", "Which one?", poll + "newOptionBox", "Red", "__EVENTTARGET", poll + "insert");
				page = host.Post("/post.aspx?f=" + site.ForumID, poll + "newOptionBox", "Green", "__EVENTTARGET", poll + "insert");
				page = host.Post("/post.aspx?f=" + site.ForumID, "__EVENTTARGET", poll + "remove_0");
				// Blue is left typed in the new-option box with no insert, yet the count of two
				// below shows it is saved next to Green. The empty __EVENTTARGET leaves the post
				// button as what triggers the postback.
				page = host.Post("/post.aspx?f=" + site.ForumID, ForumSite.Field(page, "newOptionBox"), "Blue", ForumSite.Field(page, "subjectBox"), "Topic D",
					ForumSite.Field(page, "bodyBox"), "d", "__EVENTTARGET", "", ForumSite.Field(page, "postButton"), "Post");
				// An accepted post redirects with 302 instead of showing the form again.
				Assert.Equal(302, page.Status);
				int topic = Convert.ToInt32(site.Scalar("select id from Topic where subject = 'Topic D'"));
				Assert.Equal(2, Convert.ToInt32(site.Scalar("select count(*) from PollOption o inner join Poll p on o.pollID = p.id where p.topicID = @p0", topic)));
				Assert.Equal("Green", site.Scalar("select optionText from PollOption o inner join Poll p on o.pollID = p.id where p.topicID = @p0 and optionText <> 'Blue'", topic));

				page = host.Get("/posts.aspx?t=" + topic);
				Assert.Contains("<h3>Which one?</h3>", page.Body);
				// The one GET of the topic page is counted as its single view.
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select views from Topic where id = @p0", topic)));
				// The radio values of the vote form are option ids. The id for Blue is read from
				// the markup just before its label.
				string blue = System.Text.RegularExpressions.Regex.Match(page.Body, "value=\"(\\d+)\" /> Blue").Groups[1].Value;
				page = host.Post("/posts.aspx?t=" + topic, ForumSite.Field(page, "option"), blue, ForumSite.Field(page, "voteButton"), "Vote");
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select count(*) from PollVote v inner join PollOption o on v.optionID = o.id where o.optionText = 'Blue'")));
				Assert.Contains("Votes: 1", page.Body);

				// Using the watch link turns it into its opposite and writes exactly one
				// TopicWatched row.
				page = ForumSite.Click(host, "/posts.aspx?t=" + topic, page, "Watch this topic");
				Assert.Contains("Stop watching this topic", page.Body);
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select count(*) from TopicWatched where topicID = @p0", topic)));
				// wa=true lists only watched topics, so D is shown and B is not.
				page = host.Get("/topics.aspx?wa=true");
				Assert.Contains("Topic D", page.Body);
				Assert.DoesNotContain("Topic B", page.Body);
			}
		}
	}
}
