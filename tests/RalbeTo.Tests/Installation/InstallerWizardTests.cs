/*
 * Walks the web installer on a hosted site whose web.config comes straight from the setup action,
 * so every request leads to the wizard. Each Next post is checked against the step heading or
 * validation message that comes back. The test uses a fresh database and the test server's own
 * credentials. The walk stops at the options step, where the trial-key request cannot connect and
 * an invalid licence key keeps the wizard on that step.
 */
namespace RalbeTo.Tests.Installation
{
	using System;
	using System.Collections;
	using System.Configuration.Install;
	using System.Data.SqlClient;
	using System.IO;
	using RalbeTo.Forums.Deployment;
	using Xunit;

	[Collection("Database")]
	public class InstallerWizardTests
	{
		const string Url = "/Installation/index.aspx";
		readonly SqlServerFixture sql;

		public InstallerWizardTests(SqlServerFixture sql)
		{
			this.sql = sql;
		}

		/// <summary>The web root (RalbeToForums/src, with the built bin/) above the test assembly.</summary>
		static string WebRoot()
		{
			// Climbs up from the test assembly's folder until a parent holds RalbeToForums. If no
			// parent does, GetDirectoryName ends at null and Path.Combine throws.
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "RalbeToForums")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(Path.Combine(dir, "RalbeToForums"), "src");
		}

		/// <summary>web.config as the product's setup action writes it into TARGETDIR.</summary>
		static void WriteWebConfig(string root)
		{
			// Deleting first means the checks run against the file the action writes, and nothing
			// else.
			File.Delete(Path.Combine(root, "web.config"));
			GenerateConfigFile action = new GenerateConfigFile();
			action.Context = new InstallContext();
			action.Context.Parameters["TARGETDIR"] = root;
			action.Install(new Hashtable());
		}

		[Fact]
		public void Leads_to_the_installer_and_walks_it_up_to_the_licence_key_which_stays_checked()
		{
			// Only the catalog name of the new database is kept, to find it in the database list
			// later. The server string supplies the data source, user and password typed into the
			// form.
			string database = new SqlConnectionStringBuilder(sql.NewDatabase()).InitialCatalog;
			SqlConnectionStringBuilder server = new SqlConnectionStringBuilder(sql.ServerConnectionString);
			using (PageHost host = PageHost.Start(WebRoot(), WriteWebConfig))
			{
				// A site that is not installed redirects its root to the installer.
				PageHost.Response page = host.Get("/");
				Assert.Equal(302, page.Status);
				Assert.EndsWith(Url, page.Headers["Location"]);

				page = host.Get(Url);
				Assert.Contains("<h2>Welcome</h2>", page.Body);
				page = host.Post(Url, "nextBtn", "Next >");
				Assert.Contains("<h2>Licence agreement</h2>", page.Body);
				page = host.Post(Url, "nextBtn", "Next >");
				Assert.Contains("You must agree to the licence agreement", page.Body);
				page = host.Post(Url, "agreeCheckBox", "on", "nextBtn", "Next >");
				Assert.Contains("<h2>SQL Server connection</h2>", page.Body);

				// Missing fields are reported one at a time: first the server, then the username.
				// A wrong password reaches the server and brings back its login-failure text. The
				// correct password, with the other fields kept from earlier posts, opens the
				// database step.
				page = host.Post(Url, "nextBtn", "Next >");
				Assert.Contains("You must specify a sql server to connect to.", page.Body);
				page = host.Post(Url, "dbConnectionServerCtrl", server.DataSource, "nextBtn", "Next >");
				Assert.Contains("You must specify a username for Sql authentication.", page.Body);
				page = host.Post(Url, "sqlUsernameCtrl", server.UserID, "sqlPasswordCtrl", "wrong", "nextBtn", "Next >");
				Assert.Contains("Login failed for user", page.Body);
				page = host.Post(Url, "sqlPasswordCtrl", server.Password, "nextBtn", "Next >");
				Assert.Contains("<h2>Database</h2>", page.Body);
				// The database list includes the fresh database but leaves out master.
				Assert.Contains("<option value=\"" + database + "\">", page.Body);
				Assert.DoesNotContain("<option value=\"master\">", page.Body);

				page = host.Post(Url, "dbDatabaseCtrl", database, "nextBtn", "Next >");
				Assert.Contains("<h2>Options</h2>", page.Body);
				// The trial-key button, posted as the event target, cannot reach the key service
				// here. An error is shown, and the key box is rendered with no value.
				page = host.Post(Url, "__EVENTTARGET", "getDemoKeyBtn");
				Assert.Contains("Could not connect to RalbeTo.com to get trial key.", page.Body);
				Assert.Contains("name=\"licenseKeyCtrl\" id=\"licenseKeyCtrl\" />", page.Body);
				page = host.Post(Url, "licenseKeyCtrl", "not a licence key", "rootUsernameCtrl", "admin", "rootPasswordCtrl", "secret1",
					"rootEmailCtrl", "admin@example.org", "nextBtn", "Next >");
				Assert.Contains("License key is not valid.", page.Body);
				Assert.Contains("<h2>Options</h2>", page.Body);
			}
		}
	}
}
