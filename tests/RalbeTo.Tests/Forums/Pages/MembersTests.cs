/*
 * Exercises the member list, profile, search and IP pages through one hosted site. It switches
 * between accounts by signing out with so=y and signing in again. Locations are set straight in
 * the database first, so that sorting by location has a known order. A topic is posted so that
 * search and the post counts have something to find.
 */
using System;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	/// <summary>The member list sorted by each column, a profile, search, a moderator's IP information, the error page.</summary>
	[Collection("Database")]
	public class MembersTests
	{
		private readonly ForumSite site;

		public MembersTests(SqlServerFixture sql)
		{
			site = new ForumSite(sql);
		}

		/// <summary>The usernames as the page lists them, in that order.</summary>
		private static string Order(PageHost.Response page)
		{
			string[] names = { "admin", "alice", "mod" };
			// Sorts the three known names by where each first appears as a link cell. A name
			// missing from the page gets -1 and so sorts first.
			Array.Sort(Array.ConvertAll(names, delegate(string n) { return page.Body.IndexOf(">" + n + "</a></td>"); }), names);
			return String.Join(",", names);
		}

		[Fact]
		public void Members_sorted_by_each_column_a_profile_search_and_ip_information()
		{
			site.Scalar("update sdUserProfile set location = 'Zurich' where userID = (select id from sdUser where username = 'admin');" +
				"update sdUserProfile set location = 'Amsterdam' where userID = (select id from sdUser where username = 'mod');" +
				"update sdUserProfile set location = 'Berlin' where userID = (select id from sdUser where username = 'alice')");
			using (PageHost host = site.Start())
			{
				ForumSite.SignIn(host, "alice");
				site.NewTopic(host, "Kettle descaling", "Vinegar works for the kettle");

				PageHost.Response page = host.Get("/members.aspx");
				Assert.Equal("admin,alice,mod", Order(page));
				// Each click on a header sorts the list again. The default list is ascending by
				// name, and clicking Member turns it around to mod,alice,admin.
				page = ForumSite.Click(host, "/members.aspx", page, "Member");
				Assert.Equal("mod,alice,admin", Order(page));
				// By location, Amsterdam, Berlin and Zurich give mod, alice, admin.
				page = ForumSite.Click(host, "/members.aspx", page, "Location");
				Assert.Equal("mod,alice,admin", Order(page));
				page = ForumSite.Click(host, "/members.aspx", page, "Joined");
				Assert.Equal("admin,alice,mod", Order(page));
				// Only the one member with a post has a fixed place, last. The two without posts
				// may come in either order.
				page = ForumSite.Click(host, "/members.aspx", page, "Posts");
				Assert.Equal("alice", Order(page).Split(',')[2]);

				page = host.Get("/profile.aspx?u=" + site.AliceID);
				Assert.Contains("<h2>alice</h2>", page.Body);
				Assert.Contains("Berlin", page.Body);
				Assert.Contains("posts.aspx?u=" + site.AliceID, page.Body);

				// the index is built on a thread of its own
				for (int i = 0; i < 50 && !page.Body.Contains("Kettle descaling</a>"); i++)
				{
					System.Threading.Thread.Sleep(200);
					page = host.Get("/search.aspx?q=vinegar");
				}
				Assert.Contains("Kettle descaling</a>", page.Body);
				page = host.Get("/search.aspx?q=coffee");
				Assert.Contains("No posts were found.", page.Body);

				// A plain member is refused the IP page and sees no IP links on a post list. The
				// moderator sees the address as a link, and the IP page lists who posted from it.
				ForumSite.Refused(host.Get("/ipinfo.aspx?ip=127.0.0.1"));
				Assert.DoesNotContain("ipinfo.aspx", host.Get("/posts.aspx?u=" + site.AliceID).Body);
				host.Get("/login.aspx?so=y");
				ForumSite.SignIn(host, "mod");
				Assert.Contains("ipinfo.aspx?ip=127.0.0.1\">127.0.0.1</a>", host.Get("/posts.aspx?u=" + site.AliceID).Body);
				page = host.Get("/ipinfo.aspx?ip=127.0.0.1");
				Assert.Contains(">alice<", page.Body);
				// an IPv6 address is banned whole
				host.Get("/login.aspx?so=y");
				ForumSite.SignIn(host, "admin");
				page = host.Get("/ipinfo.aspx?ip=2001:db8::1");
				ForumSite.Click(host, "/ipinfo.aspx?ip=2001:db8::1", page, "Ban this address");
				Assert.Equal("2001:db8::1", site.Scalar("select ip from BannedIPs"));
				// An ip parameter that contains markup comes back HTML-encoded in the title of
				// both pages.
				Assert.Contains("<title>IP Information (1&lt;b&gt;)", host.Get("/ipinfo.aspx?ip=1%3Cb%3E").Body);
				Assert.Contains("<title>Posts from IP (1&lt;b&gt;)", host.Get("/posts.aspx?ip=1%3Cb%3E").Body);

				// The error page answers 200 even when it is requested directly.
				page = host.Get("/error.aspx");
				Assert.Equal(200, page.Status);
			}
		}
	}
}
