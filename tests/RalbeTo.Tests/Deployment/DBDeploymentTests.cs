/*
 * Runs DBDeployment into a new database with a table-name format, then points the static settings
 * at that database and format to check that the settings table and the email queue work there. The
 * finally block clears both settings, so other tests in the Database collection start without
 * them.
 */
using System;
using System.Data.SqlClient;
using RalbeTo.Components;
using RalbeTo.Components.Deployment;
using RalbeTo.Components.PersistanceLayer;
using RalbeTo.Core.Settings;
using Xunit;

namespace RalbeTo.Tests.Deployment
{
	/// <summary>
	/// The schema that DBDeployment creates, used through the library's own classes.
	/// </summary>
	[Collection("Database")]
	public class DBDeploymentTests
	{
		private readonly SqlServerFixture db;

		public DBDeploymentTests(SqlServerFixture db)
		{
			this.db = db;
		}

		[Fact]
		public void Execute_CreatesTheTablesUnderTheTableNameFormat()
		{
			DeploymentContext context = new DeploymentContext();
			context.DBConnection = db.NewDatabase();
			// With this format the Email table is created as sd_Email, which the direct query
			// below reads.
			context.DBTableFormat = "sd_{0}";
			new DBDeployment().Execute(context);

			Settings.Current.SetDBConnection(context.DBConnection);
			Settings.Current.SetTableNameFormat(context.DBTableFormat);
			try
			{
				Settings.Current.SetValue(CoreSettingsProvider.InstallDateKey, "42");
				Assert.Equal("42", Settings.Current.GetValue(CoreSettingsProvider.InstallDateKey));

				// The queue's insert leaves out locked, which must default to 0 for the pump to pick the mail up.
				Email email = Email.NewEmail();
				email.From = "admin@example.com";
				email.To = new string[] { "member@example.com" };
				email.Subject = "Subject";
				email.Body = "Body";
				email.Save();
				// A count of 1 shows that the saved row has locked equal to 0.
				using (SqlConnection conn = new SqlConnection(context.DBConnection))
				{
					conn.Open();
					SqlCommand command = new SqlCommand("select count(*) from sd_Email where locked = 0 and subject = 'Subject'", conn);
					Assert.Equal(1, Convert.ToInt32(command.ExecuteScalar()));
				}
			}
			finally
			{
				Settings.Current.ClearDBConnection();
				Settings.Current.ClearTableNameFormat();
			}
		}
	}
}
