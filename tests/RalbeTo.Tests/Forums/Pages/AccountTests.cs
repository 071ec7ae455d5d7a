/*
 * Drives the forum's register and settings pages through a PageHost started from ForumSite,
 * checking both the page text and the rows written to the database. Mode sets the registration
 * mode between requests, with site.Use before and site.Done after the SetValue. Register fetches
 * the form first because the posted field names are read from it with ForumSite.Field, and leaves
 * the password fields out when asked. Status reads a user's account status straight from the user
 * table.
 */
using System;
using RalbeTo.Forums.Components;
using RalbeTo.Security;
using Xunit;

namespace RalbeTo.Tests.Forums.Pages
{
	/// <summary>Registration in each sign-up mode, and a member editing their own settings.</summary>
	[Collection("Database")]
	public class AccountTests
	{
		private readonly ForumSite site;

		public AccountTests(SqlServerFixture sql)
		{
			site = new ForumSite(sql);
		}

		private void Mode(UserSignUpMode mode)
		{
			site.Use();
			Settings.Current.SetValue(SettingsProvider.SiteRegistrationModeKey, mode.ToString());
			site.Done();
		}

		private PageHost.Response Register(PageHost host, string name, bool password)
		{
			// Field names are taken from the fetched page, so the post matches whatever names the
			// form gives its controls.
			PageHost.Response page = host.Get("/register.aspx");
			if (!password)
				return host.Post("/register.aspx", ForumSite.Field(page, "usernameBox"), name, ForumSite.Field(page, "emailBox"), name + "@example.org",
					ForumSite.Field(page, "signUpButton"), "Sign Up");
			return host.Post("/register.aspx", ForumSite.Field(page, "usernameBox"), name, ForumSite.Field(page, "emailBox"), name + "@example.org",
				ForumSite.Field(page, "passwordBox"), "secret1", ForumSite.Field(page, "confirmPasswordBox"), "secret1", ForumSite.Field(page, "signUpButton"), "Sign Up");
		}

		private object Status(string name)
		{
			return site.Scalar("select accountStatus from sdUser where username = @p0", name);
		}

		[Fact]
		public void Registration_in_each_sign_up_mode()
		{
			using (PageHost host = site.Start())
			{
				// In Closed mode the form is hidden and a notice shows instead.
				Mode(UserSignUpMode.Closed);
				PageHost.Response page = host.Get("/register.aspx");
				Assert.Contains("Registration is closed.", page.Body);
				Assert.DoesNotContain("usernameBox", page.Body);

				Mode(UserSignUpMode.Open);
				// alice exists already, so her name is refused; bob registers as active with
				// status 1 and is placed in Registered Users.
				page = Register(host, "alice", true);
				Assert.Contains("is already in use", page.Body);
				page = Register(host, "bob", true);
				Assert.Contains("you may now sign in", page.Body);
				Assert.Equal(1, Convert.ToInt32(Status("bob")));
				Assert.Equal("Registered Users", site.Scalar("select r.name from sdRole r inner join sdUserRole ur on r.id = ur.roleID inner join sdUser u on u.id = ur.userID where u.username = 'bob'"));
				// the new member's post shows on the topic page, is counted, and lists bob among the members
				ForumSite.SignIn(host, "bob");
				site.NewTopic(host, "From bob", "Hello from bob");
				page = host.Get("/posts.aspx?p=" + site.Scalar("select id from Message where subject = 'From bob'"));
				Assert.Contains("Hello from bob", page.Body);
				Assert.Equal(1, Convert.ToInt32(site.Scalar("select p.forumPosts from sdUserProfile p inner join sdUser u on u.id = p.userID where u.username = 'bob'")));
				Assert.Contains("bob", host.Get("/members.aspx").Body);
				host.Get("/login.aspx?so=y");

				// In PasswordEmailed mode the form has no password box, the account is active at
				// once, and exactly one more mail is queued than before the registration.
				Mode(UserSignUpMode.PasswordEmailed);
				page = host.Get("/register.aspx");
				Assert.DoesNotContain("passwordBox", page.Body);
				int mails = Convert.ToInt32(site.Scalar("select count(*) from Email"));
				page = Register(host, "carol", false);
				Assert.Contains("your password was sent", page.Body);
				Assert.Equal(1, Convert.ToInt32(Status("carol")));
				Assert.Equal(mails + 1, Convert.ToInt32(site.Scalar("select count(*) from Email")));

				// ApprovalRequired leaves the new account pending approval.
				Mode(UserSignUpMode.ApprovalRequired);
				page = Register(host, "dave", true);
				Assert.Contains("awaits the approval", page.Body);
				Assert.Equal((int)UserAccountStatus.PendingApproval, Convert.ToInt32(Status("dave")));
			}
		}

		[Fact]
		public void A_member_edits_their_settings_which_a_guest_may_not()
		{
			using (PageHost host = site.Start())
			{
				// A guest asking for the settings page is refused before anyone signs in.
				ForumSite.Refused(host.Get("/settings.aspx"));
				ForumSite.SignIn(host, "alice");
				PageHost.Response page = host.Get("/settings.aspx");
				Assert.Contains("alice@example.org", page.Body);
				page = host.Post("/settings.aspx", ForumSite.Field(page, "locationBox"), "Lisbon", ForumSite.Field(page, "emailBox"), "alice@example.net",
					ForumSite.Field(page, "saveButton"), "Save");
				Assert.Contains("Your settings were saved.", page.Body);
				Assert.Equal("Lisbon", site.Scalar("select location from sdUserProfile where userID = @p0", site.AliceID));
				Assert.Equal("alice@example.net", site.Scalar("select email from sdUser where id = @p0", site.AliceID));

				// An invalid address is not saved: no confirmation shows, and the stored email
				// stays the one saved before.
				page = host.Post("/settings.aspx", ForumSite.Field(page, "emailBox"), "not an address", ForumSite.Field(page, "saveButton"), "Save");
				Assert.DoesNotContain("Your settings were saved.", page.Body);
				Assert.Equal("alice@example.net", site.Scalar("select email from sdUser where id = @p0", site.AliceID));
			}
		}
	}
}
