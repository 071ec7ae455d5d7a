/*
 * Sends a private message between two members through a hosted site and follows it through the
 * folders. It appears in the sender's sent folder, then in the recipient's inbox, where reading it
 * marks it read, and then in the flagged and archived folders. Guests are refused both the list
 * and the editor. A send with no subject is refused with 200 and saves nothing. The second post
 * adds only the subject and succeeds, so the form keeps the fields posted earlier.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	/// <summary>Private messages: composing, the folders, reading; guests are refused.</summary>
	[Collection("Database")]
	public class PrivateMessageTests
	{
		private readonly ForumSite site;

		public PrivateMessageTests(SqlServerFixture sql)
		{
			site = new ForumSite(sql);
		}

		[Fact]
		public void A_member_sends_a_message_that_the_recipient_finds_and_reads()
		{
			using (PageHost host = site.Start())
			{
				ForumSite.Refused(host.Get("/pm.aspx"));
				ForumSite.Refused(host.Get("/pmedit.aspx"));

				ForumSite.SignIn(host, "alice");
				PageHost.Response page = host.Get("/pmedit.aspx");
				// the editor names only its recipient box; the subject is the other text box
				string body = Regex.Match(page.Body, "<textarea name=\"([^\"]*)\"").Groups[1].Value;
				// The body is the page's only textarea, and the subject is the text input that is
				// closed with no further attributes.
				string subject = Regex.Match(page.Body, "<input type=\"text\" name=\"([^\"]*)\" />").Groups[1].Value;
				page = host.Post("/pmedit.aspx", ForumSite.Field(page, "recipientBox"), "mod", body, "Hello there", ForumSite.Button(page, "Send"), "Send");
				Assert.Equal(200, page.Status);
				Assert.Equal(0, Convert.ToInt32(site.Scalar("select count(*) from PrivateMessage")));

				page = host.Post("/pmedit.aspx", subject, "Greetings", ForumSite.Button(page, "Send"), "Send");
				Assert.Equal(302, page.Status);
				// After sending, the sender lands on the folder list with fa=pms, which shows a
				// notice over an empty inbox. The sent view, v=s, lists the message with its
				// recipient.
				Assert.EndsWith("/pm.aspx?fa=pms", page.Headers["Location"]);
				page = host.Get("/pm.aspx?fa=pms");
				Assert.Contains("Your private message was sent.", page.Body);
				Assert.Contains("There are no messages in this folder.", page.Body);
				page = host.Get("/pm.aspx?v=s");
				Assert.Contains("Greetings", page.Body);
				Assert.Contains(">mod<", page.Body);

				host.Get("/login.aspx?so=y");
				ForumSite.SignIn(host, "mod");
				page = host.Get("/pm.aspx");
				Assert.Contains("<tr class=\"unread\">", page.Body);
				// The read link is absolute. Only its path and query are kept so that host.Get can
				// request it, and the number after r= is the message id used further down.
				string link = Regex.Match(page.Body, "href=\"http://127.0.0.1[^\"]*(/pmview.aspx\\?r=\\d+)\">Greetings").Groups[1].Value;
				page = host.Get(link);
				Assert.Contains("Hello there", page.Body);
				// Reading the message removes the unread class from its row.
				page = host.Get("/pm.aspx");
				Assert.DoesNotContain("<tr class=\"unread\">", page.Body);

				string id = link.Substring(link.IndexOf('=') + 1);
				// Flag and Archive act on the ids posted in select. An archived message leaves the
				// inbox and shows under v=a.
				page = host.Post("/pm.aspx", ForumSite.Field(page, "select"), id, ForumSite.Field(page, "flagButton"), "Flag");
				Assert.Contains("Greetings", host.Get("/pm.aspx?v=f").Body);
				page = host.Get("/pm.aspx");
				page = host.Post("/pm.aspx", ForumSite.Field(page, "select"), id, ForumSite.Field(page, "archiveButton"), "Archive");
				Assert.DoesNotContain("Greetings", page.Body);
				Assert.Contains("Greetings", host.Get("/pm.aspx?v=a").Body);
			}
		}
	}
}
