using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using RalbeTo.Forums.Admin.Pages;
using RalbeTo.Security;
using RalbeTo.Tests.Core;
using Xunit;

namespace RalbeTo.Tests.Admin
{
	/// <summary>
	/// The control panel pages run in-process as the root user "admin". Without a valid licence their bodies are
	/// not rendered (AdminBodyTemplate), so the tests render each page's form themselves (<see cref="Body"/>) to
	/// post it back, and check the effect in the database.
	/// </summary>
	[Collection("Database")]
	public class AdminPagesTests
	{
		private readonly int admin;
		private readonly int plain;

		public AdminPagesTests(SqlServerFixture fixture)
		{
			CoreDatabase.Open(fixture);
			CoreDatabase.Seed();
			Settings.Current.Installing = true;
			RalbeTo.Forums.Components.Emails.Sync();
			Settings.Current.Installing = false;
			admin = User.FindActiveIDByUsernamePassword("admin", "secret");
			plain = User.FindActiveIDByUsernamePassword("plain", "secret");
		}

		/// <summary>Renders the page's form, which AdminBodyTemplate holds back without a licence.</summary>
		internal static void Body(Page page, HtmlTextWriter writer)
		{
			foreach (Control template in page.Controls)
				foreach (Control form in template.Controls)
					form.RenderControl(writer);
		}

		private class Roles : ManageRoles { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Users : ManageUsers { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Home : ControlPanelHome { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Forums : ManageForums { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Permissions : ManageForumPermissions { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class EmailTemplates : ManageForumEmails { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Exceptions : ExceptionReports { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Emails : BannedEmails { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class IPs : BannedIPs { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Usernames : BannedUsernames { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Words : BannedWords { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Extensions : BannedExtensions { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Contact : ContactMessagePage { protected override void Render(HtmlTextWriter w) { Body(this, w); } }

		private AdminRequest Get(IHttpHandler page, string path, string query)
		{
			return AdminRequest.Run(page, path, query, admin, null);
		}

		private AdminRequest Post(IHttpHandler page, string path, string query, NameValueCollection form)
		{
			return AdminRequest.Run(page, path, query, admin, form);
		}

		/// <summary>Posts the form of <paramref name="previous"/> with a postback link of <paramref name="prefix"/> clicked.</summary>
		private AdminRequest Click(AdminRequest previous, IHttpHandler page, string path, string query, string prefix)
		{
			string[] link = previous.PostBackLink(prefix);
			return Post(page, path, query, previous.Form("__EVENTTARGET", link[0], "__EVENTARGUMENT", link[1]));
		}

		private static object Scalar(string sql, params object[] values)
		{
			using (SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				SqlCommand command = new SqlCommand(sql, connection);
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				return command.ExecuteScalar();
			}
		}

		[Fact]
		public void SignInRefusesNonAdministratorsAndSignsOut()
		{
			AdminRequest page = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "", null, null);
			AdminRequest refused = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "", null,
				page.Form(page.Named("usernameBox"), "plain", page.Named("passwordBox"), "secret", page.Button("Login"), "Login"));
			Assert.Null(refused.Location);
			Assert.Contains("Only users with the site adminstration permission", refused.Body);

			AdminRequest signedIn = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "", null,
				page.Form(page.Named("usernameBox"), "admin", page.Named("passwordBox"), "secret", page.Button("Login"), "Login"));
			Assert.EndsWith("/admin/index.aspx", signedIn.Location);
			Assert.Contains(".ASPXAUTH=", signedIn.Headers["Set-Cookie"]);

			AdminRequest signedOut = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "action=logout", admin, null);
			Assert.Contains(".ASPXAUTH=;", signedOut.Headers["Set-Cookie"]);

			// a non-administrator is sent to the login page
			Assert.EndsWith("/admin/login.aspx", AdminRequest.Run(new Users(), "admin/ManageUsers.aspx", "", plain, null).Location);
		}

		[Fact]
		public void PagesShowTheLicenceNoticeAndNoBodyExceptSettings()
		{
			AdminRequest roles = Get(new ManageRoles(), "admin/ManageRoles.aspx", "");
			Assert.Contains("Your license is not valid", roles.Body);
			Assert.DoesNotContain("redlCtrl", roles.Body);
			Assert.Contains(">Roles</a>", roles.Body);

			AdminRequest settings = Get(new EditSettings(), "admin/settings.aspx", "");
			Assert.Contains("Your license is not valid", settings.Body);
			foreach (RalbeTo.Core.Settings.Category category in Settings.Current.SettingCategories)
				Assert.Contains(">" + category.Name + "<", settings.Body);
		}

		[Fact]
		public void HomeShowsMetricsAndOnlineUsers()
		{
			AdminRequest home = Get(new Home(), "admin/index.aspx", "");
			Assert.Contains("Forum Statistics", home.Body);
			Assert.Contains("Online Users", home.Body);
		}

		[Fact]
		public void SettingsAreSavedAndTheLicenceKeyJudged()
		{
			AdminRequest page = Get(new EditSettings(), "admin/settings.aspx", "");
			Post(new EditSettings(), "admin/settings.aspx", "", page.Form(page.Field("SMTP Server"), "mail.example", page.Field("License Key"), "ABCD-EFGH-1234", page.Button("Save"), "Save"));
			Assert.Equal("mail.example", Settings.Current.GetValue(RalbeTo.Core.Settings.CoreSettingsProvider.SmtpServerKey));
			Assert.Equal("ABCD-EFGH-1234", Settings.Current.License.Key);
			Assert.False(Settings.Current.License.IsValid);
		}

		[Fact]
		public void RolesAreCreatedWithPermissionsEditedAndDeleted()
		{
			AdminRequest form = Get(new Roles(), "admin/ManageRoles.aspx", "action=create");
			AdminRequest empty = Post(new Roles(), "admin/ManageRoles.aspx", "action=create", form.Form(form.Button("Create"), "Create"));
			Assert.Null(empty.Location);
			Assert.Contains("Name must be entered.", empty.Body);

			AdminRequest created = Post(new Roles(), "admin/ManageRoles.aspx", "action=create",
				form.Form(form.Field("Name"), "Editors", form.CheckBox(Role.ManagePermission), Role.ManagePermission, form.Button("Create"), "Create"));
			Assert.EndsWith("/admin/ManageRoles.aspx", created.Location);
			int id = Convert.ToInt32(Scalar("select id from sdRole where name = 'Editors'"));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from sdRolePermission where roleID = @p0", id)));
			Assert.Equal(new string[] { Role.ManagePermission }, Role.LoadRole(id).Permissions);

			form = Get(new Roles(), "admin/ManageRoles.aspx", "action=edit&id=" + id);
			Post(new Roles(), "admin/ManageRoles.aspx", "action=edit&id=" + id, form.Form(form.Field("Name"), "Writers", form.CheckBox(Role.ManagePermission), null, form.Button("Save"), "Save"));
			Assert.Equal("Writers", Role.LoadRole(id).Name);
			Assert.Empty(Role.LoadRole(id).Permissions);

			form = Get(new Roles(), "admin/ManageRoles.aspx", "action=delete&id=" + id);
			Post(new Roles(), "admin/ManageRoles.aspx", "action=delete&id=" + id, form.Form(form.Button("Yes"), "Yes"));
			Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from sdRole where id = @p0", id)));
		}

		[Fact]
		public void UsersAreListedCreatedApprovedEditedAndDeleted()
		{
			Assert.Contains("plain@example.com", Get(new Users(), "admin/ManageUsers.aspx", "").Body);

			AdminRequest form = Get(new Users(), "admin/ManageUsers.aspx", "action=create");
			AdminRequest empty = Post(new Users(), "admin/ManageUsers.aspx", "action=create", form.Form(form.Field("Email"), "new@example.com", form.Field("Password"), "secret1", form.Button("Create"), "Create"));
			Assert.Null(empty.Location);

			Post(new Users(), "admin/ManageUsers.aspx", "action=create", form.Form(form.Field("Username"), "newbie", form.Field("Email"), "new@example.com",
				form.Field("Password"), "secret1", form.Field("Account Status"), ((int)UserAccountStatus.PendingApproval).ToString(), form.Button("Create"), "Create"));
			int id = Convert.ToInt32(Scalar("select id from sdUser where username = 'newbie'"));
			Assert.Equal(UserAccountStatus.PendingApproval, User.LoadUser(id).AccountStatus);

			form = Get(new Users(), "admin/ManageUsers.aspx", "action=edit&id=" + id);
			Post(new Users(), "admin/ManageUsers.aspx", "action=edit&id=" + id, form.Form(form.Field("Account Status"), ((int)UserAccountStatus.Approved).ToString(), form.Button("Save"), "Save"));
			Assert.Equal(UserAccountStatus.Approved, User.LoadUser(id).AccountStatus);
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from Email where recipients like '%new@example.com%'")));
			Assert.Equal(id, User.FindActiveIDByUsernamePassword("newbie", "secret1"));

			form = Get(new Users(), "admin/ManageUsers.aspx", "action=delete&id=" + id);
			Post(new Users(), "admin/ManageUsers.aspx", "action=delete&id=" + id, form.Form(form.Button("Yes"), "Yes"));
			Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from sdUser where id = @p0", id)));
		}

		[Fact]
		public void CategoriesAndForumsAreCreatedEditedReorderedAndDeleted()
		{
			string path = "admin/ManageForums.aspx";
			foreach (string name in new string[] { "Talk", "News" })
			{
				AdminRequest form = Get(new Forums(), path, "action=createCategory");
				Post(new Forums(), path, "action=createCategory", form.Form(form.Field("Name"), name, form.Button("Create"), "Create"));
			}
			int talk = Convert.ToInt32(Scalar("select id from Category where name = 'Talk'"));
			int news = Convert.ToInt32(Scalar("select id from Category where name = 'News'"));

			AdminRequest forum = Get(new Forums(), path, "action=createForum");
			Post(new Forums(), path, "action=createForum", forum.Form(forum.Field("Name"), "General", forum.Field("Category"), news.ToString(), forum.Button("Create"), "Create"));
			int general = Convert.ToInt32(Scalar("select id from Forum where name = 'General'"));
			Assert.Equal(news, RalbeTo.Forums.Components.Forum.LoadForum(general).CategoryID);

			AdminRequest list = Get(new Forums(), path, "");
			list = Click(list, new Forums(), path, "", "moveCategoryUp:" + news);
			Assert.Equal(news, RalbeTo.Forums.Components.Category.ReadOnlyCategories[0].ID);

			AdminRequest edit = Click(list, new Forums(), path, "", "categoryEdit:" + talk);
			Post(new Forums(), path, "", edit.Form(edit.Field("Name"), "Chat", edit.Button("Save"), "Save"));
			Assert.Equal("Chat", RalbeTo.Forums.Components.Category.LoadCategory(talk).Name);

			AdminRequest confirm = Click(list, new Forums(), path, "", "forumDelete:" + general);
			Post(new Forums(), path, "", confirm.Form(confirm.Button("Yes"), "Yes"));
			Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from Forum")));
			confirm = Click(list, new Forums(), path, "", "categoryDelete:" + talk);
			Post(new Forums(), path, "", confirm.Form(confirm.Button("Yes"), "Yes"));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from Category")));
		}

		[Fact]
		public void ForumPermissionsAreEditedPerRole()
		{
			int moderators = Convert.ToInt32(Scalar("select id from sdRole where name = 'Moderators'"));
			string path = "admin/fp.aspx";
			AdminRequest list = Get(new Permissions(), path, "");
			AdminRequest edit = Click(list, new Permissions(), path, "", Settings.Current.NullIntID + ":" + moderators);
			Post(new Permissions(), path, "", edit.Form(edit.Named("canModerateBox"), "True", edit.Named("canViewBox"), "True", edit.Button("Save"), "Save"));
			RalbeTo.Forums.Components.ForumPermission permission = RalbeTo.Forums.Components.ForumPermission.Load(moderators, Settings.Current.NullIntID);
			Assert.True(permission.CanModerate);
			Assert.True(permission.CanView);
			Assert.False(permission.CanPost);
		}

		[Fact]
		public void EmailTemplatesAreEdited()
		{
			string path = "admin/emailtemplates.aspx";
			AdminRequest list = Get(new EmailTemplates(), path, "");
			AdminRequest edit = Click(list, new EmailTemplates(), path, "", "edit:");
			AdminRequest empty = Post(new EmailTemplates(), path, "", edit.Form(edit.Field("Subject"), "", edit.Button("Save"), "Save"));
			Assert.Contains("Subject is a required field.", empty.Body);
			Post(new EmailTemplates(), path, "", edit.Form(edit.Field("Subject"), "Welcome aboard", edit.Button("Save"), "Save"));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from EmailTemplate where subject = 'Welcome aboard'")));
		}

		[Fact]
		public void ExceptionReportsAreListedViewedAndDeleted()
		{
			try
			{
				throw new InvalidOperationException("recorded for the test");
			}
			catch (InvalidOperationException e)
			{
				AdminRequest.Run(new Home(), "admin/index.aspx", "", admin, null);
				RalbeTo.Components.ExceptionTracker.RecordException(e);
			}
			string path = "admin/Exceptions.aspx";
			AdminRequest list = Get(new Exceptions(), path, "");
			Assert.Contains("System.InvalidOperationException", list.Body);
			Assert.Contains("recorded for the test", Click(list, new Exceptions(), path, "", "edit:").Body);

			AdminRequest confirm = Click(list, new Exceptions(), path, "", "delete:");
			Post(new Exceptions(), path, "", confirm.Form(confirm.Button("Yes"), "Yes"));
			Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from Exception")));
		}

		/// <summary>Inserts <paramref name="values"/> in the inline list's new row (the last text boxes), and returns the page.</summary>
		private AdminRequest Insert(IHttpHandler get, IHttpHandler post, string path, params string[] values)
		{
			AdminRequest page = Get(get, path, "");
			string[] boxes = page.TextBoxes();
			NameValueCollection form = page.Form();
			for (int i = 0; i < values.Length; i++)
				form[boxes[boxes.Length - values.Length + i]] = values[i];
			form[page.Insert() + ".x"] = "1";
			form[page.Insert() + ".y"] = "1";
			return Post(post, path, "", form);
		}

		[Fact]
		public void BannedEntriesAreAddedOnlyOnce()
		{
			Insert(new Emails(), new Emails(), "admin/BannedEmails.aspx", "*@spam.example");
			Assert.Contains("Email already exists.", Insert(new Emails(), new Emails(), "admin/BannedEmails.aspx", "*@spam.example").Body);
			Insert(new IPs(), new IPs(), "admin/BannedIPs.aspx", "10.0.*");
			Assert.Contains("IP already exists.", Insert(new IPs(), new IPs(), "admin/BannedIPs.aspx", "10.0.*").Body);
			Insert(new Usernames(), new Usernames(), "admin/BannedUsernames.aspx", "spammer");
			Assert.Contains("Username already exists.", Insert(new Usernames(), new Usernames(), "admin/BannedUsernames.aspx", "spammer").Body);
			Insert(new Extensions(), new Extensions(), "admin/BannedExtensions.aspx", "exe");
			Assert.Contains("Extension already exists.", Insert(new Extensions(), new Extensions(), "admin/BannedExtensions.aspx", "exe").Body);
			Insert(new Words(), new Words(), "admin/BannedWords.aspx", "darn", "d**n");
			Assert.Contains("Word already exists.", Insert(new Words(), new Words(), "admin/BannedWords.aspx", "darn", "x").Body);
			Assert.Contains("Word is a required field.", Insert(new Words(), new Words(), "admin/BannedWords.aspx", "", "x").Body);

			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedEmails")));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedIPs")));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedUsernames")));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedExtensions where extension = '.exe'")));
			Assert.Equal("d**n", Scalar("select replacement from BannedWords where word = 'darn'"));
		}
	}
}
