// The library keeps its database, application paths and current user in process-wide state, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeTo.Tests
{
	using System;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using Xunit;

	[CollectionDefinition("Database")]
	public class DatabaseCollection : ICollectionFixture<SqlServerFixture> { }

	/// <summary>
	/// Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port with its own data folder for the data
	/// tests, and stops it and deletes the folder when they are done.
	/// </summary>
	public sealed class SqlServerFixture : IDisposable
	{
		const string User = "sa", Password = "Stand-in-1";
		readonly Process server;
		readonly string dataDir;
		int databases;

		public SqlServerFixture()
		{
			// the test assembly is in tests/RalbeTo.Tests/bin/<config>/net48; the stand-in in stubs/SqlServer/bin/<config>/net10.0
			string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
			string config = Path.GetFileName(Path.GetDirectoryName(bin));
			string root = bin;
			while (root != null && !Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
			if (root == null) throw new InvalidOperationException("stubs/SqlServer not found above " + bin);
			string dll = Path.Combine(root, "stubs", "SqlServer", "bin", config, "net10.0", "SqlServer.dll");
			dataDir = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
			ProcessStartInfo start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port 0 --data \"{1}\" --user {2} --password {3}", dll, dataDir, User, Password));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			server = Process.Start(start);
			string line = server.StandardOutput.ReadLine();	// "Listening on 127.0.0.1:<port>" once it accepts connections
			if (line == null || !line.StartsWith("Listening on "))
			{
				Dispose();
				throw new InvalidOperationException("The SQL Server stand-in did not start (" + dll + ").");
			}
			ServerConnectionString = string.Format("Data Source={0};User ID={1};Password={2}", line.Substring(13).Replace(':', ','), User, Password);
		}

		/// <summary>Connection string without Initial Catalog (the installer's view).</summary>
		public string ServerConnectionString { get; private set; }

		/// <summary>Creates a fresh empty database and returns a connection string to it.</summary>
		public string NewDatabase()
		{
			string name = "test" + Interlocked.Increment(ref databases);
			using (SqlConnection conn = new SqlConnection(ServerConnectionString))
			{
				conn.Open();
				using (SqlCommand cmd = new SqlCommand("CREATE DATABASE [" + name + "]", conn))
					cmd.ExecuteNonQuery();
			}
			return ServerConnectionString + ";Initial Catalog=" + name;
		}

		public void Dispose()
		{
			SqlConnection.ClearAllPools();
			if (!server.HasExited)
			{
				server.Kill();
				server.WaitForExit();
			}
			if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
		}
	}
}
