namespace RalbeTo.Tests.Core
{
	using RalbeTo.Components.Deployment;
	using RalbeTo.Components.PersistanceLayer;
	using System.IO;
	using System.Text;
	using RalbeTo.Security;

	/// <summary>
	/// A fresh database with the library's tables, the settings pointed at it.
	/// </summary>
	internal static class CoreDatabase
	{
		/// <summary>
		/// Creates the database with the tables of DBDeployment and points <see cref="Settings.Current"/> at it.
		/// </summary>
		public static string Open(SqlServerFixture fixture)
		{
			DeploymentContext deployment = new DeploymentContext();
			deployment.DBConnection = fixture.NewDatabase();
			new DBDeployment().Execute(deployment);
			string connection = deployment.DBConnection;

			Settings.Current.Installing = false;
			Settings.Current.ClearTableNameFormat();
			Settings.Current.SetDBConnection(connection);
			return connection;
		}

		/// <summary>
		/// Creates the permissions, a Moderators role holding the banned IP permission, and the users
		/// root "admin", guest "Guest", "mod" (a moderator) and "plain" (no role), all with the password
		/// "secret", and their profiles, as the installer does.
		/// </summary>
		public static void Seed()
		{
			Permission.Sync();

			string roles = "<Roles><RoleProxy><Name>Moderators</Name><Permissions><Permission>" + BannedIP.ManagePermission + "</Permission></Permissions></RoleProxy></Roles>";
			Xunit.Assert.True(Role.ImportAll(new MemoryStream(Encoding.UTF8.GetBytes(roles))));

			string users = "<DefaultUsers>"
				+ "<UserProxy><Username>admin</Username><Password>secret</Password><Email>admin@example.com</Email><IsRoot>true</IsRoot></UserProxy>"
				+ "<UserProxy><Username>Guest</Username><IsGuest>true</IsGuest></UserProxy>"
				+ "<UserProxy><Username>mod</Username><Password>secret</Password><Email>mod@example.com</Email><Roles><Role>Moderators</Role></Roles></UserProxy>"
				+ "<UserProxy><Username>plain</Username><Password>secret</Password><Email>plain@example.com</Email></UserProxy>"
				+ "</DefaultUsers>";
			User.ImportDefaultUsers(new StringReader(users));

			int total;
			User.GetPagedList(0, 10, out total);
			Xunit.Assert.Equal(4, total);
		}
	}
}
