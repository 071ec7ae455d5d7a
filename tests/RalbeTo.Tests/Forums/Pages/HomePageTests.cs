/*
 * Checks the home page in two setups. In the test site's usual setup it lists the General category
 * and the online users. With a web.config newly written by the setup action and given only a
 * database connection string, every request is answered with the trial-expired message.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using RalbeTo.Forums.Deployment;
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

		[Fact]
		public void Over_http_the_forum_module_answers_that_the_trial_has_expired()
		{
			string connection = site.Connection;
			// The callback gets the web root before the host starts. It rebuilds web.config with
			// GenerateConfigFile and puts the connection string in as the first appSettings entry,
			// XML-escaped so that quotes or ampersands in it keep the file valid.
			using (PageHost host = PageHost.Start(site.WebRoot(), delegate(string root)
			{
				File.Delete(Path.Combine(root, "web.config"));
				GenerateConfigFile action = new GenerateConfigFile();
				action.Context = new InstallContext();
				action.Context.Parameters["TARGETDIR"] = root;
				action.Install(new Hashtable());
				string config = File.ReadAllText(Path.Combine(root, "web.config"));
				File.WriteAllText(Path.Combine(root, "web.config"), config.Replace("<appSettings>",
					"<appSettings><add key=\"DB:RalbeTo.Forums\" value=\"" + System.Security.SecurityElement.Escape(connection) + "\" />"));
			}))
			{
				PageHost.Response page = host.Get("/index.aspx");
				Assert.StartsWith("Trial period has expired.", page.Body);
			}
		}
	}
}
