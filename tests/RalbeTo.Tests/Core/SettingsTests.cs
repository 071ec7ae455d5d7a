/*
 * Checks that Application reads its settings through Settings.Current.
 */
namespace RalbeTo.Tests.Core
{
	using RalbeTo.Core.Settings;
	using Xunit;

	[Collection("Database")]
	public class SettingsTests
	{
		readonly SqlServerFixture fixture;

		public SettingsTests(SqlServerFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void A_saved_setting_is_read_back_and_an_unsaved_one_gives_its_default()
		{
			CoreDatabase.Open(fixture);

			// No page size was saved, so the default of 15 is returned.
			Assert.Equal(15, Application.DefaultPageSize);

			Settings.Current.SetValue(CoreSettingsProvider.SmtpServerKey, "mail.example.com");
			// The second SetValue on the same key replaces the first.
			Settings.Current.SetValue(CoreSettingsProvider.SmtpServerKey, "smtp.example.com");
			Assert.Equal("smtp.example.com", Application.SmtpServer);
		}
	}
}
