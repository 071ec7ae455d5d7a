/*
 * Tests user accounts against a database: sign-in through forms authentication, the validation
 * rules and their messages, export and import of roles and default users, and permission checks.
 * The sign-in test hosts SignInRequest in a separate ASP.NET application domain that it builds in
 * a temporary folder, and calls into it across the domain boundary. Static settings are per
 * application domain, so the connection string is passed on each call. The users mod and plain,
 * with password secret, are loaded after CoreDatabase.Seed.
 */
namespace RalbeTo.Tests.Core
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Web;
	using System.Web.Hosting;
	using RalbeTo.Security;
	using Xunit;

	[Collection("Database")]
	public class UserTests
	{
		readonly SqlServerFixture fixture;

		public UserTests(SqlServerFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void Signs_in_with_the_right_password_only_and_only_when_approved()
		{
			// The connection string is kept so it can be handed to the other application domain.
			string connection = CoreDatabase.Open(fixture);
			CoreDatabase.Seed();

			User pending = User.NewUser();
			pending.Username = "pending";
			pending.Password = "secret";
			pending.Email = "pending@example.com";
			pending.AccountStatus = UserAccountStatus.PendingApproval;
			pending.Save();

			// Forms authentication reads web.config, so the sign-ins run in an ASP.NET application domain.
			string root = Path.Combine(Path.GetTempPath(), "signin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(root, "bin"));
			try
			{
				// ApplicationHost loads the hosted type from the bin folder under the application
				// root, so the assemblies that hold User and SignInRequest are copied there first.
				foreach (Type type in new[] { typeof(User), typeof(SignInRequest) })
					File.Copy(type.Assembly.Location, Path.Combine(root, "bin", Path.GetFileName(type.Assembly.Location)));
				SignInRequest request = (SignInRequest)ApplicationHost.CreateApplicationHost(typeof(SignInRequest), "/", root);

				// A wrong password, an account pending approval and the guest account all leave
				// the guest as the current user; only the approved account with its right password
				// signs in.
				Assert.Equal("Guest", request.SignIn(connection, "mod", "wrong"));
				Assert.Equal("Guest", request.SignIn(connection, "pending", "secret"));
				Assert.Equal("Guest", request.SignIn(connection, "Guest", ""));
				Assert.Equal("mod", request.SignIn(connection, "mod", "secret"));
			}
			finally
			{
				Directory.Delete(root, true);
			}

			// Back in the test domain, the account's last sign-in time is no longer the null date,
			// and a wrong password throws SecurityException.
			Assert.NotEqual(Settings.Current.NullDateTime, User.LoadUser("mod", "secret").LastLoggedIn);
			Assert.Throws<System.Security.SecurityException>(() => User.LoadUser("mod", "wrong"));
		}

		/// <summary>
		/// A request in an ASP.NET application domain: signs in and gives the username of the current user after it.
		/// </summary>
		public class SignInRequest : MarshalByRefObject
		{
			/// <summary>
			/// Runs inside the hosted domain. It points that domain's settings at the test database
			/// and gives Context.Init and SignIn an HttpContext built on a fake request for
			/// default.aspx, then returns the name of whoever is signed in. The finally block
			/// clears HttpContext.Current, so one call's context never carries over into the next.
			/// </summary>
			public string SignIn(string connection, string username, string password)
			{
				Settings.Current.SetDBConnection(connection);
				HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", new StringWriter()));
				try
				{
					RalbeTo.Context.Init();
					RalbeTo.Context.SignIn(username, password, false);
					return User.CurrentUser.Username;
				}
				finally
				{
					HttpContext.Current = null;
				}
			}
		}

		[Fact]
		public void The_username_password_and_email_rules_give_their_messages()
		{
			string message;
			Assert.False(User.IsUsernameValid("", out message));
			Assert.Equal("Username must be entered.", message);
			// 65 characters is one over the 64-character limit, and abc is one under the
			// 4-character password minimum.
			Assert.False(User.IsUsernameValid(new string('a', 65), out message));
			Assert.Equal("Username must be 64 characters or less.", message);
			Assert.False(User.IsPasswordValid("abc", out message));
			Assert.Equal("Password must be at least 4 characters.", message);
			Assert.False(User.IsEmailValid("someone.example.com", out message));
			Assert.Equal("is not a valid email address.", message);
			Assert.True(User.IsEmailValid("someone@example.com", out message));
			Assert.Null(message);

			User user = User.NewUser();
			user.Username = "someone";
			user.Password = "abc";
			user.Email = "someone@example.com";
			// The same rules drive IsValid and BrokenRules on the object: only Password is broken
			// until it reaches four characters.
			Assert.False(user.IsValid);
			Assert.True(user.BrokenRules.IsBroken("Password"));
			Assert.False(user.BrokenRules.IsBroken("Username"));
			user.Password = "abcd";
			Assert.True(user.IsValid);
		}

		[Fact]
		public void Exported_roles_and_default_users_import_into_a_new_database()
		{
			CoreDatabase.Open(fixture);
			CoreDatabase.Seed();
			MemoryStream roles = new MemoryStream(), users = new MemoryStream();
			// Roles and default users are exported from the seeded database into memory.
			Role.ExportAll(roles);
			User.ExportDefaultUsers(users);

			// Opening again gives an empty target for the import; Permission.Sync runs there
			// before the roles are imported.
			CoreDatabase.Open(fixture);
			Permission.Sync();
			Assert.True(Role.ImportAll(new MemoryStream(roles.ToArray())));
			User.ImportDefaultUsers(new StreamReader(new MemoryStream(users.ToArray())));

			User admin = User.LoadUser("admin", "secret");
			Assert.True(admin.IsRoot);
			Assert.True(User.GetGuestUser().IsGuest);
			// Only default users come across, the root admin and the guest, so mod is not found.
			// The single imported role keeps exactly the banned-IP permission.
			Assert.Throws<System.Security.SecurityException>(() => User.LoadUser("mod", "secret"));
			Role.ReadOnlyRole moderators = Assert.Single(Role.LoadAll().Cast<Role.ReadOnlyRole>());
			Assert.Equal(new[] { BannedIP.ManagePermission }, Role.LoadRole(moderators.ID).Permissions);
		}

		[Fact]
		public void A_permission_is_held_through_a_role_and_by_root_only()
		{
			CoreDatabase.Open(fixture);
			CoreDatabase.Seed();

			User mod = User.LoadUser("mod", "secret");
			User plain = User.LoadUser("plain", "secret");
			User root = User.GetRootUser();

			Assert.True(mod.HasPermission(BannedIP.ManagePermission));
			Assert.False(mod.HasPermission(User.ManagePermission));
			// A permission array passes only if every entry is held; mod has the banned-IP
			// permission but not User.ManagePermission, so this check fails.
			Assert.False(mod.HasPermission(new string[] { BannedIP.ManagePermission, User.ManagePermission }));
			Assert.False(plain.HasPermission(BannedIP.ManagePermission));
			Assert.True(root.IsRoot);
			// Root holds a permission that no role grants it.
			Assert.True(root.HasPermission(User.ManagePermission));
			// Outside a request the current user lacks the permission, but the check passes while
			// Installing is on. The finally block turns Installing off so that later tests see
			// normal checks.
			Assert.False(User.CurrentUser.HasPermission(BannedIP.ManagePermission));

			Settings.Current.Installing = true;
			try
			{
				Assert.True(User.CurrentUser.HasPermission(BannedIP.ManagePermission));
			}
			finally
			{
				Settings.Current.Installing = false;
			}
		}
	}
}
