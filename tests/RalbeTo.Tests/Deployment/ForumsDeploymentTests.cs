/*
 * Runs the full forum installer into fresh databases and reads the results back through the
 * library: the license key, the root account and its role, guest permissions, banned extensions
 * and words, and the welcome email template. Install fills the deployment context, runs
 * ForumsDeployment, checks that Installing is off again and then points the static settings at the
 * new database. xUnit disposes each test's instance, so Dispose clears those settings after every
 * test.
 */
using System;
using System.Data.SqlClient;
using RalbeTo.Components;
using RalbeTo.Core.Settings;
using RalbeTo.Forums.Components;
using RalbeTo.Forums.Deployment;
using RalbeTo.Security;
using Xunit;

namespace RalbeTo.Tests.Deployment
{
	/// <summary>
	/// The installer's last step, ForumsDeployment.Execute, into a fresh database, then the install's
	/// results read back through the library's own classes.
	/// </summary>
	[Collection("Database")]
	public class ForumsDeploymentTests : IDisposable
	{
		/// <summary>
		/// Permission ID that the root account must hold and that the Administrators role must
		/// list.
		/// </summary>
		private const string SiteAdministrator = "38f3e04b-8d29-4002-9d43-fc21a4a79ae8";

		private readonly SqlServerFixture db;

		public ForumsDeploymentTests(SqlServerFixture db)
		{
			this.db = db;
		}

		public void Dispose()
		{
			Settings.Current.ClearDBConnection();
			Settings.Current.ClearTableNameFormat();
		}

		private ForumsDeploymentContext Install(bool bannedWords)
		{
			ForumsDeploymentContext context = new ForumsDeploymentContext();
			context.DBConnection = db.NewDatabase();
			context.DBTableFormat = "sd_{0}";
			context.LicenseKey = "not a key";
			// The root account loads below as root, without the surrounding spaces, and the
			// password with its & and < characters signs in unchanged.
			context.RootUsername = " root ";
			context.RootPassword = "s&cret<1";
			context.RootEmail = "root@example.com";
			context.GuestUsername = "guest";
			context.InstallDefaultBannedWords = bannedWords;
			new ForumsDeployment().Execute(context);

			Assert.False(Settings.Current.Installing);
			Settings.Current.SetDBConnection(context.DBConnection);
			Settings.Current.SetTableNameFormat(context.DBTableFormat);
			return context;
		}

		[Fact]
		public void Execute_InstallsTheForumOnceIntoAnEmptyDatabase()
		{
			ForumsDeploymentContext context = Install(true);

			Assert.Equal("not a key", Settings.Current.GetValue(CoreSettingsProvider.LicenseKey));

			User root = User.LoadUser("root", "s&cret<1");
			Assert.True(root.IsRoot);
			Assert.True(root.HasPermission(SiteAdministrator));
			// Starts at the null ID and takes the ID of the role named Administrators; root must
			// belong to that one role and no other.
			int administrators = Settings.Current.NullIntID;
			foreach (Role.ReadOnlyRole role in Role.LoadAll())
				if (role.Name == "Administrators")
					administrators = role.ID;
			Assert.Equal(new int[] { administrators }, root.RoleIDs);
			Assert.Contains(SiteAdministrator, Role.LoadRole(administrators).Permissions);

			// The guest reads through the Guests role's default forum permission, and may not post.
			User guest = User.GetGuestUser();
			Assert.Equal("guest", guest.Username);
			// The null forum ID asks for the guest's default forum permission.
			ForumPermission guestCan = ForumPermission.GetForUser(guest.ID, Settings.Current.NullIntID);
			Assert.True(guestCan.CanView && guestCan.CanRead);
			Assert.False(guestCan.CanPost);

			Assert.True(BannedExtension.LoadAll().IsBanned(".exe"));
			Assert.NotEmpty(BannedWord.GetAll());
			Assert.Equal("Welcome", EmailTemplate.LoadEmailTemplate(new Guid(Emails.WelcomeEmail), null).Name);

			// A second install into the same database stops at the tables, which are there already.
			Assert.ThrowsAny<SqlException>(() => new ForumsDeployment().Execute(context));
			// Installing is off again even after the failed run.
			Assert.False(Settings.Current.Installing);
		}

		[Fact]
		public void Execute_LeavesOutTheBannedWordsUnlessAsked()
		{
			Install(false);

			// With InstallDefaultBannedWords false, no banned words are written.
			Assert.Empty(BannedWord.GetAll());
		}
	}
}
