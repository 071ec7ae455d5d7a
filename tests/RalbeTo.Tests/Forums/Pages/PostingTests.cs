/*
 * Takes one member through a whole posting cycle on a hosted site and checks the page result and
 * the Message, Topic and Attachment tables after each step. The tests depend on one difference: a
 * refused post shows the form again with 200, and an accepted one redirects with 302. Every later
 * step targets the first message by the id read from the database, so the steps only work in
 * order.
 */
using System;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	/// <summary>Signing in and out, and the posting jobs: a new topic, a reply, a quote, an edit, a deletion.</summary>
	[Collection("Database")]
	public class PostingTests
	{
		private readonly ForumSite site;

		public PostingTests(SqlServerFixture sql)
		{
			site = new ForumSite(sql);
		}

		[Fact]
		public void A_member_signs_in_posts_replies_quotes_edits_deletes_and_signs_out()
		{
			using (PageHost host = site.Start())
			{
				ForumSite.SignIn(host, "alice");
				PageHost.Response page = host.Get("/index.aspx");
				Assert.Contains("Signed in as <b>alice</b>", page.Body);

				// an empty subject is refused, nothing is saved
				page = site.NewTopic(host, "", "Body only");
				Assert.Equal(200, page.Status);
				Assert.Equal(0, Convert.ToInt32(site.Scalar("select count(*) from Message")));

				page = site.NewTopic(host, "First topic", "Hello [b]world[/b]");
				Assert.Equal(302, page.Status);
				int first = Convert.ToInt32(site.Scalar("select id from Message where subject = 'First topic'"));
				// The redirect goes to the new message's own posts page.
				Assert.EndsWith("/posts.aspx?p=" + first, page.Headers["Location"]);

				page = host.Get("/post.aspx?p=" + first);
				page = host.Post("/post.aspx?p=" + first, ForumSite.Field(page, "bodyBox"), "A reply", ForumSite.Field(page, "postButton"), "Post");
				Assert.Equal(302, page.Status);
				// A reply raises the topic's replies count from 0 to 1. Deleting it below brings
				// the count back to 0.
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select replies from Topic")));

				// qu=true fills the body with the quoted post's BBCode source and the subject with
				// RE: plus the topic's subject.
				page = host.Get("/post.aspx?p=" + first + "&qu=true");
				Assert.Contains("[quote user=alice]Hello [b]world[/b][/quote]", page.Body);
				Assert.Contains("RE:First topic", page.Body);

				page = host.Get("/post.aspx?p=" + first + "&ed=true");
				// Giving the first post a new subject in an edit renames the topic itself.
				page = host.Post("/post.aspx?p=" + first + "&ed=true", ForumSite.Field(page, "subjectBox"), "Renamed", ForumSite.Field(page, "postButton"), "Post");
				Assert.Equal(302, page.Status);
				Assert.Equal("Renamed", site.Scalar("select subject from Topic"));

				// the post's one attachment, removed in an edit, is deleted when the edit is saved
				site.Scalar("insert into Attachment (filename, messageID, extension, contentType, fileSize, created, content) values ('notes.txt', @p0, '.txt', 'text/plain', 1, @p1, 0x41)",
					first, DateTime.UtcNow);
				page = host.Get("/post.aspx?p=" + first + "&ed=true");
				page = ForumSite.Click(host, "/post.aspx?p=" + first + "&ed=true", page, "Remove");
				Assert.DoesNotContain("notes.txt", page.Body);
				host.Post("/post.aspx?p=" + first + "&ed=true", ForumSite.Field(page, "postButton"), "Post");
				Assert.Equal(0, Convert.ToInt32(site.Scalar("select count(*) from Attachment")));

				page = host.Get("/posts.aspx?p=" + first);
				// The stored BBCode is shown as HTML.
				Assert.Contains("Hello <b>world</b>", page.Body);
				Assert.Contains("A reply", page.Body);

				int reply = Convert.ToInt32(site.Scalar("select id from Message where isTopic = 0"));
				// The delete page names the reply by its RE: subject before Delete is posted.
				page = host.Get("/deletepost.aspx?p=" + reply);
				Assert.Contains("Delete post: RE:First topic", page.Body);
				page = host.Post("/deletepost.aspx?p=" + reply, ForumSite.Field(page, "deleteButton"), "Delete");
				Assert.Equal(302, page.Status);
				Assert.Equal(0, Convert.ToInt32(site.Scalar("select replies from Topic")));

				// so=y signs out and redirects, and the home page then greets a guest.
				page = host.Get("/login.aspx?so=y");
				Assert.Equal(302, page.Status);
				page = host.Get("/index.aspx");
				Assert.Contains("Welcome, guest.", page.Body);
			}
		}
	}
}
