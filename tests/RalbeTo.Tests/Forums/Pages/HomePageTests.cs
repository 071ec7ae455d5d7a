using System;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	[Collection("Database")]
	public class HomePageTests
	{
		private readonly ForumSite site;

		public HomePageTests(SqlServerFixture sql)
		{
			site = new ForumSite(sql);
		}

		[Fact]
		public void Home_lists_categories_forums_and_online_users()
		{
			using (PageHost host = site.Start())
			{
				PageHost.Response page = host.Get("/index.aspx");
				Assert.Equal(200, page.Status);
				Assert.Contains("General", page.Body);
				Assert.Contains("Who is online", page.Body);
			}
		}
	}
}
