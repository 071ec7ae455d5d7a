/*
 * Runs the forum under the page host against a freshly deployed database, with a web.config built
 * from the embed template and the database keys added. Each test gets its own database from the
 * constructor. The host is started once per scenario, so a ban stored between two starts is seen
 * by the second host. A separate test initialises ForumModule directly, without a host, to see
 * that an exception thrown in InternalThreadPool work reaches the ExceptionTracker. Dispose resets
 * the process-wide Settings, so later tests in the Database collection start without this
 * database.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Web;
using RalbeTo.Components;
using RalbeTo.Forums;
using RalbeTo.Forums.Deployment;
using RalbeTo.Security;
using Xunit;

namespace RalbeTo.Tests.Web
{
	/// <summary>
	/// The web root with the web.config its setup action writes from the template (the database added), served by
	/// the page host: ForumModule in front of every request, the handlers at the template's URLs.
	/// </summary>
	[Collection("Database")]
	public class ForumModuleTests : IDisposable
	{
		/// <summary>
		/// Kept after the constructor so Start can write the same database into the host's
		/// web.config.
		/// </summary>
		private readonly string connection;

		public ForumModuleTests(SqlServerFixture db)
		{
			ForumsDeploymentContext deployment = new ForumsDeploymentContext();
			deployment.DBConnection = connection = db.NewDatabase();
			deployment.DBTableFormat = "{0}";
			deployment.LicenseKey = String.Empty;
			deployment.RootUsername = "admin";
			deployment.RootPassword = "secret1";
			deployment.RootEmail = "admin@example.com";
			deployment.GuestUsername = "Guest";
			new ForumsDeployment().Execute(deployment);
			// Settings.Current is pointed at the same database, so the test's own saves and reads
			// hit the data the host serves.
			Settings.Current.SetDBConnection(connection);
		}

		public void Dispose()
		{
			// Settings.Current is shared by the whole process, so the flag, table format and
			// connection are all cleared.
			Settings.Current.Installing = false;
			Settings.Current.ClearTableNameFormat();
			Settings.Current.ClearDBConnection();
		}

		private PageHost Start()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output directory until an ancestor holds the RalbeToForums folder;
			// the web root is its src folder.
			while (!Directory.Exists(Path.Combine(dir, "RalbeToForums")))
				dir = Path.GetDirectoryName(dir);
			string web = Path.Combine(Path.Combine(dir, "RalbeToForums"), "src");
			// The virtual directory placeholder becomes "test". Both database keys go first inside
			// appSettings, with the connection string escaped so its characters cannot break the
			// XML attribute.
			string config = File.ReadAllText(Path.Combine(Path.Combine(web, "Deployment"), "EmbedWeb.config"))
				.Replace("[--VirtualDirectory--]", "test")
				.Replace("<appSettings>", "<appSettings><add key=\"DB:RalbeTo.Forums\" value=\"" + SecurityElement.Escape(connection) + "\" /><add key=\"DBTableNameFormat:RalbeTo.Forums\" value=\"{0}\" />");
			// The setup action writes the prepared web.config into the host's root before any
			// request is served.
			return PageHost.Start(web, root => File.WriteAllText(Path.Combine(root, "web.config"), config));
		}

		[Fact]
		public void TheTemplatesHandlersServeTheirUrlsAndABannedAddressIsSentToTheBannedPage()
		{
			using (PageHost host = Start())
			{
				PageHost.Response css = host.Get("/css/main.aspx");
				Assert.Equal("text/css", css.Headers["Content-Type"].Split(';')[0]);
				Assert.Contains("color: #222222;", css.Body);
				Assert.Equal("image/jpeg", host.Get("/pollbar.aspx?width=200&height=12&innerwidth=50&ud=%23eeeeee&sd=%232c5d8f").Headers["Content-Type"]);
				Assert.Equal("image/jpeg", host.Get("/image.aspx?id=1").Headers["Content-Type"]);	// no such image: the error picture
			}

			// Installing is on only for the save and is turned off again before the host starts.
			Settings.Current.Installing = true;
			// The wildcard covers the loopback range the host's requests come from, so every
			// request from then on is refused.
			BannedIP.NewBannedIP(new Wildcard("127.0.0.*")).Save();
			Settings.Current.Installing = false;
			// A second host is started after the ban is stored. The same CSS URL that was served
			// before now answers 302 with a Location ending in banned.aspx.
			using (PageHost host = Start())
			{
				PageHost.Response banned = host.Get("/css/main.aspx");
				Assert.Equal(302, banned.Status);
				Assert.EndsWith("/banned.aspx", banned.Headers["Location"]);
			}
		}
	
		[Fact]
		public void AnErrorInQueuedWorkIsRecorded()
		{
			// Init on a bare HttpApplication is enough for the module to hook the thread pool's
			// UnhandledException event.
			ForumModule module = new ForumModule();
			module.Init(new HttpApplication());
			try
			{
				InternalThreadPool.QueueUserWorkItem(delegate { throw new InvalidOperationException("queued work failed"); }, null);
				int recorded = 0;
				ExceptionTracker.ReadOnlyExceptionCollection list = null;
				// Polls up to 100 times at 100 ms, about ten seconds, until the tracker reports at
				// least one recorded exception.
				for (int i = 0; i < 100 && recorded == 0; i++)
				{
					Thread.Sleep(100);
					list = ExceptionTracker.GetPagedList(0, 10, out recorded);
				}
				Assert.Equal(typeof(InvalidOperationException).FullName, list[0].ExceptionType);
			}
			finally
			{
				module.Dispose();
				// the module's hook would outlive the test and record other tests' errors
				Delegate hooks = (Delegate)typeof(InternalThreadPool).GetField("UnhandledException", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				// Only handlers whose target is this module instance are removed; other
				// subscribers stay hooked.
				foreach (Delegate hook in hooks.GetInvocationList())
					if (hook.Target == module)
						InternalThreadPool.UnhandledException -= (UnhandledExceptionEventHandler)hook;
			}
		}
	}
}
