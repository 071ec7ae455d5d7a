/*
 * Drives the forum's admin control panel pages through AdminRequest, which runs a page handler as
 * one request for a given user, optionally with a posted form and an uploaded file, and hands back
 * the rendered body, any redirect location and the response headers. Most tests follow the same
 * path: GET a page, build a postback form from the fields it rendered, POST that form to a fresh
 * page instance, then check the result through Scalar or the domain loaders. The nested page
 * subclasses swap Render for Body so their forms appear even though the licence gate would hide
 * them. Every test reopens and reseeds the shared database in the constructor, and the "Database"
 * collection keeps these tests from running alongside the others that use it.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using RalbeTo.Forums.Admin.Pages;
using RalbeTo.Forums.Components.Theme;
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
		/// <summary>
		/// Id of the seeded administrator, found once per test; Get and Post always run their
		/// requests as this user.
		/// </summary>
		private readonly int admin;
		/// <summary>
		/// Id of the seeded non-administrator, used to check refusals and the online-users count.
		/// </summary>
		private readonly int plain;

		public AdminPagesTests(SqlServerFixture fixture)
		{
			// Opening comes before seeding, and both run for every test, so each test starts from
			// the same seeded data.
			CoreDatabase.Open(fixture);
			CoreDatabase.Seed();
			// Installing is set only around Emails.Sync and cleared before any page runs, so no
			// request in these tests sees it set.
			Settings.Current.Installing = true;
			RalbeTo.Forums.Components.Emails.Sync();
			Settings.Current.Installing = false;
			// Both seeded accounts use the password "secret"; the same call later checks that an
			// approved new user can sign in.
			admin = User.FindActiveIDByUsernamePassword("admin", "secret");
			plain = User.FindActiveIDByUsernamePassword("plain", "secret");
		}

		/// <summary>Renders the page's form, which AdminBodyTemplate holds back without a licence.</summary>
		internal static void Body(Page page, HtmlTextWriter writer)
		{
			// Renders the children of each top-level control but never calls RenderControl on the
			// top-level control itself, so whatever that container's own Render holds back is
			// skipped and the forms inside it still reach the writer.
			foreach (Control template in page.Controls)
				foreach (Control form in template.Controls)
					form.RenderControl(writer);
		}

		/// <summary>
		/// Each subclass changes only Render, so postback handling and saving stay the page's own;
		/// tests that check the licence notice use the unwrapped page types instead.
		/// </summary>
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
		private class Themes : ManageTheme { protected override void Render(HtmlTextWriter w) { Body(this, w); } }
		private class Contact : ContactMessagePage { protected override void Render(HtmlTextWriter w) { Body(this, w); } }

		/// <summary>Runs an action in a request.</summary>
		private class Handler : IHttpHandler
		{
			/// <summary>
			/// Code run inside the request context, which lets tests read or change per-request
			/// state such as the session, settings or appSettings.
			/// </summary>
			private readonly Action<HttpContext> action;
			public Handler(Action<HttpContext> action) { this.action = action; }
			/// <summary>
			/// False, so each instance serves a single request.
			/// </summary>
			public bool IsReusable { get { return false; } }
			public void ProcessRequest(HttpContext context) { action(context); }
		}

		private AdminRequest Get(IHttpHandler page, string path, string query)
		{
			// A null form makes this a plain GET with no postback.
			return AdminRequest.Run(page, path, query, admin, null);
		}

		private AdminRequest Post(IHttpHandler page, string path, string query, NameValueCollection form)
		{
			return AdminRequest.Run(page, path, query, admin, form);
		}

		/// <summary>Posts the form of <paramref name="previous"/> with a postback link of <paramref name="prefix"/> clicked.</summary>
		private AdminRequest Click(AdminRequest previous, IHttpHandler page, string path, string query, string prefix)
		{
			// Element 0 is the postback target and element 1 its argument, and they fill the two
			// hidden fields the WebForms postback script would set. Because the form is built from
			// the earlier page, several tests click more than one link on the same list page.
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
			// This first run, with no user, only renders the login form so the later posts can
			// reuse its field names.
			AdminRequest page = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "", null, null);
			AdminRequest refused = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "", null,
				page.Form(page.Named("usernameBox"), "plain", page.Named("passwordBox"), "secret", page.Button("Login"), "Login"));
			// A refused sign-in has no redirect and shows the permission message on the same page.
			Assert.Null(refused.Location);
			Assert.Contains("Only users with the site adminstration permission", refused.Body);

			AdminRequest signedIn = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "", null,
				page.Form(page.Named("usernameBox"), "admin", page.Named("passwordBox"), "secret", page.Button("Login"), "Login"));
			Assert.EndsWith("/admin/index.aspx", signedIn.Location);
			Assert.Contains(".ASPXAUTH=", signedIn.Headers["Set-Cookie"]);
			// A redirect query value replaces the default destination after a successful sign-in.
			Assert.EndsWith("/admin/ManageUsers.aspx", AdminRequest.Run(new LoginPage(), "admin/login.aspx", "redirect=%2Fadmin%2FManageUsers.aspx", null,
				page.Form(page.Named("usernameBox"), "admin", page.Named("passwordBox"), "secret", page.Button("Login"), "Login")).Location);

			AdminRequest signedOut = AdminRequest.Run(new LoginPage(), "admin/login.aspx", "action=logout", admin, null);
			// Signing out sends the auth cookie back with an empty value.
			Assert.Contains(".ASPXAUTH=;", signedOut.Headers["Set-Cookie"]);

			// a non-administrator is sent to the login page
			Assert.EndsWith("/admin/login.aspx", AdminRequest.Run(new Users(), "admin/ManageUsers.aspx", "", plain, null).Location);
		}

		[Fact]
		public void PagesShowTheLicenceNoticeAndNoBodyExceptSettings()
		{
			IHttpHandler served = null;
			// The factory's handler for the path is captured inside a request so its type can be
			// checked.
			AdminRequest.Run(new Handler(c => served = new RalbeTo.Web.AdminPageFactory().GetHandler(c, "GET", "/admin/ManageRoles.aspx", null)), "admin/ManageRoles.aspx", "", admin, null);
			Assert.IsType<ManageRoles>(served);
			// The unwrapped page renders through the licence gate: the notice appears, the form's
			// marker text "redlCtrl" is absent, but the navigation link to Roles is still
			// rendered.
			AdminRequest roles = Get(new ManageRoles(), "admin/ManageRoles.aspx", "");
			Assert.Contains("Your license is not valid", roles.Body);
			Assert.DoesNotContain("redlCtrl", roles.Body);
			Assert.Contains(">Roles</a>", roles.Body);

			AdminRequest settings = Get(new EditSettings(), "admin/settings.aspx", "");
			Assert.Contains("Your license is not valid", settings.Body);
			// The settings page still lists every setting category even though it shows the
			// notice.
			foreach (RalbeTo.Core.Settings.Category category in Settings.Current.SettingCategories)
				Assert.Contains(">" + category.Name + "<", settings.Body);
		}

		[Fact]
		public void HomeShowsMetricsAndOnlineUsers()
		{
			// Asking for a session as plain inside a request is what lets the home page list plain
			// as the one online user with no guests.
			AdminRequest.Run(new Handler(c => RalbeTo.Components.SDSession.GetSessionID(60)), "index.aspx", "", plain, null);
			AdminRequest home = Get(new Home(), "admin/index.aspx", "");
			Assert.Contains("Forum Statistics", home.Body);
			Assert.Contains("plain<br />1 users and 0 guests are online.", home.Body);
		}

		[Fact]
		public void SettingsAreSavedAndTheLicenceKeyJudged()
		{
			AdminRequest page = Get(new EditSettings(), "admin/settings.aspx", "");
			// Fields are found by their labels, and the licence key is posted together with the
			// SMTP server in the same save.
			Post(new EditSettings(), "admin/settings.aspx", "", page.Form(page.Field("SMTP Server"), "mail.example", page.Field("License Key"), "ABCD-EFGH-1234", page.Button("Save"), "Save"));
			Assert.Equal("mail.example", Settings.Current.GetValue(RalbeTo.Core.Settings.CoreSettingsProvider.SmtpServerKey));
			// a value saved in a request is read back in that request
			string seen = null;
			// The first read happens before SetValue, so the second read, the only one asserted,
			// has to return the new value even though the same request has already read the
			// setting once.
			AdminRequest.Run(new Handler(c => { seen = RalbeTo.Application.SmtpServer;
				Settings.Current.SetValue(RalbeTo.Core.Settings.CoreSettingsProvider.SmtpServerKey, "smtp.example"); seen = RalbeTo.Application.SmtpServer; }),
				"admin/settings.aspx", "", admin, null);
			Assert.Equal("smtp.example", seen);
			// The key is stored as posted, yet it is judged invalid.
			Assert.Equal("ABCD-EFGH-1234", Settings.Current.License.Key);
			Assert.False(Settings.Current.License.IsValid);
		}

		[Fact]
		public void RolesAreCreatedWithPermissionsEditedAndDeleted()
		{
			AdminRequest form = Get(new Roles(), "admin/ManageRoles.aspx", "action=create");
			// Posting with no Name leaves the page in place with no redirect and shows the
			// validation message.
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
			// The check box is posted as null while Name changes; afterwards the role has no
			// permissions and the new name.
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
			// The form leaves out Username, so creation fails and nothing redirects.
			AdminRequest empty = Post(new Users(), "admin/ManageUsers.aspx", "action=create", form.Form(form.Field("Email"), "new@example.com", form.Field("Password"), "secret1", form.Button("Create"), "Create"));
			Assert.Null(empty.Location);

			// Account Status is posted as the enum's integer value, here PendingApproval.
			Post(new Users(), "admin/ManageUsers.aspx", "action=create", form.Form(form.Field("Username"), "newbie", form.Field("Email"), "new@example.com",
				form.Field("Password"), "secret1", form.Field("Account Status"), ((int)UserAccountStatus.PendingApproval).ToString(), form.Button("Create"), "Create"));
			int id = Convert.ToInt32(Scalar("select id from sdUser where username = 'newbie'"));
			Assert.Equal(UserAccountStatus.PendingApproval, User.LoadUser(id).AccountStatus);
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from sdUserProfile where userID = @p0", id)));

			form = Get(new Users(), "admin/ManageUsers.aspx", "action=edit&id=" + id);
			// Approving the user also queues one Email row addressed to the new user, and the
			// account can then sign in.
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
			// News is created second, so the move-up click below is what puts it first.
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
			// The link argument carries the category id, so moving News up makes it the first of
			// ReadOnlyCategories.
			list = Click(list, new Forums(), path, "", "moveCategoryUp:" + news);
			Assert.Equal(news, RalbeTo.Forums.Components.Category.ReadOnlyCategories[0].ID);

			AdminRequest edit = Click(list, new Forums(), path, "", "categoryEdit:" + talk);
			// The edit page reached by the click holds the category's form, and saving it renames
			// Talk to Chat.
			Post(new Forums(), path, "", edit.Form(edit.Field("Name"), "Chat", edit.Button("Save"), "Save"));
			Assert.Equal("Chat", RalbeTo.Forums.Components.Category.LoadCategory(talk).Name);

			AdminRequest confirm = Click(list, new Forums(), path, "", "forumDelete:" + general);
			Post(new Forums(), path, "", confirm.Form(confirm.Button("Yes"), "Yes"));
			// General was the only forum, so deleting it leaves the Forum table empty.
			Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from Forum")));
			confirm = Click(list, new Forums(), path, "", "categoryDelete:" + talk);
			Post(new Forums(), path, "", confirm.Form(confirm.Button("Yes"), "Yes"));
			// Of the two categories created, only News is left after Chat is deleted.
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from Category")));
		}

		[Fact]
		public void ForumPermissionsAreEditedPerRole()
		{
			int moderators = Convert.ToInt32(Scalar("select id from sdRole where name = 'Moderators'"));
			string path = "admin/fp.aspx";
			AdminRequest list = Get(new Permissions(), path, "");
			// The link is named by NullIntID followed by the role id, and Load reads the same pair
			// back as the Moderators row not tied to one forum.
			AdminRequest edit = Click(list, new Permissions(), path, "", Settings.Current.NullIntID + ":" + moderators);
			Post(new Permissions(), path, "", edit.Form(edit.Named("canModerateBox"), "True", edit.Named("canViewBox"), "True", edit.Button("Save"), "Save"));
			RalbeTo.Forums.Components.ForumPermission permission = RalbeTo.Forums.Components.ForumPermission.Load(moderators, Settings.Current.NullIntID);
			Assert.True(permission.CanModerate);
			Assert.True(permission.CanView);
			// Only the moderate and view boxes were posted, so posting stays off.
			Assert.False(permission.CanPost);
		}

		[Fact]
		public void EmailTemplatesAreEdited()
		{
			string path = "admin/emailtemplates.aspx";
			AdminRequest list = Get(new EmailTemplates(), path, "");
			Assert.Contains(">Pending Approval<", list.Body);
			// The "edit:" prefix selects the first template's edit link, which belongs to the
			// Pending Approval template the list was just checked for.
			AdminRequest edit = Click(list, new EmailTemplates(), path, "", "edit:");
			// An empty Subject is refused; the second post then saves one template with the new
			// subject.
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
				// The exception is thrown rather than only created, so it carries a stack trace
				// when it is recorded.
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
			// The "edit:" link opens the report's detail, which shows the exception message.
			Assert.Contains("recorded for the test", Click(list, new Exceptions(), path, "", "edit:").Body);

			AdminRequest confirm = Click(list, new Exceptions(), path, "", "delete:");
			Post(new Exceptions(), path, "", confirm.Form(confirm.Button("Yes"), "Yes"));
			// The report recorded here is the only row in the table, so deleting it empties the
			// table.
			Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from Exception")));
		}

		/// <summary>Inserts <paramref name="values"/> in the inline list's new row (the last text boxes), and returns the page.</summary>
		private AdminRequest Insert(IHttpHandler get, IHttpHandler post, string path, params string[] values)
		{
			// Each call issues its own GET, so every insert starts from the list as it stands at
			// that moment.
			AdminRequest page = Get(get, path, "");
			string[] boxes = page.TextBoxes();
			NameValueCollection form = page.Form();
			for (int i = 0; i < values.Length; i++)
				form[boxes[boxes.Length - values.Length + i]] = values[i];
			// An image button is posted as its name with .x and .y coordinates, and any values
			// count as a click.
			form[page.Insert() + ".x"] = "1";
			form[page.Insert() + ".y"] = "1";
			return Post(post, path, "", form);
		}

		[Fact]
		public void BannedEntriesAreAddedOnlyOnce()
		{
			Insert(new Emails(), new Emails(), "admin/BannedEmails.aspx", "*@spam.example");
			// Each second insert of the same value is rejected with the page's duplicate message.
			Assert.Contains("Email already exists.", Insert(new Emails(), new Emails(), "admin/BannedEmails.aspx", "*@spam.example").Body);
			Insert(new IPs(), new IPs(), "admin/BannedIPs.aspx", "10.0.*");
			Assert.Contains("IP already exists.", Insert(new IPs(), new IPs(), "admin/BannedIPs.aspx", "10.0.*").Body);
			Insert(new Usernames(), new Usernames(), "admin/BannedUsernames.aspx", "spammer");
			Assert.Contains("Username already exists.", Insert(new Usernames(), new Usernames(), "admin/BannedUsernames.aspx", "spammer").Body);
			Insert(new Extensions(), new Extensions(), "admin/BannedExtensions.aspx", "exe");
			Assert.Contains("Extension already exists.", Insert(new Extensions(), new Extensions(), "admin/BannedExtensions.aspx", "exe").Body);
			Insert(new Words(), new Words(), "admin/BannedWords.aspx", "darn", "d**n");
			Assert.Contains("Word already exists.", Insert(new Words(), new Words(), "admin/BannedWords.aspx", "darn", "x").Body);
			// An empty word is rejected before the duplicate check can matter.
			Assert.Contains("Word is a required field.", Insert(new Words(), new Words(), "admin/BannedWords.aspx", "", "x").Body);

			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedEmails")));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedIPs")));
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedUsernames")));
			// The extension was entered as "exe" and is stored with a leading dot.
			Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from BannedExtensions where extension = '.exe'")));
			// The replacement stays "d**n" because the second insert, with "x", was refused.
			Assert.Equal("d**n", Scalar("select replacement from BannedWords where word = 'darn'"));
		}

		[Fact]
		public void BannedWordsAreImportedFromAnExport()
		{
			Settings.Current.Installing = true;
			// The word is saved with Installing set, as the constructor does for Emails.Sync, and
			// the flag is cleared before any page runs.
			RalbeTo.Forums.Components.BannedWord.NewBannedWord("heck", "h**k").Save();
			Settings.Current.Installing = false;
			System.IO.MemoryStream export = new System.IO.MemoryStream();
			RalbeTo.Forums.Components.BannedWord.ExportAll(export);
			// The rows are deleted after the export, so only the import can bring "heck" back.
			Scalar("delete from BannedWords");

			AdminRequest page = Get(new Words(), "admin/BannedWords.aspx", "action=import");
			// This overload posts a file under the page's file field; two arbitrary bytes are
			// rejected as not a banned words file.
			AdminRequest bad = AdminRequest.Run(new Words(), "admin/BannedWords.aspx", "action=import", admin, page.Form(page.Button("Import"), "Import"), page.File(), new byte[] { 1, 2 });
			Assert.Contains("The file is not a banned words file.", bad.Body);
			AdminRequest imported = AdminRequest.Run(new Words(), "admin/BannedWords.aspx", "action=import", admin, page.Form(page.Button("Import"), "Import"), page.File(), export.ToArray());
			Assert.EndsWith("/admin/BannedWords.aspx", imported.Location);
			Assert.Equal("h**k", Scalar("select replacement from BannedWords where word = 'heck'"));
		}

		[Fact]
		public void ThemesAreCreatedCopiedEditedImportedExportedAndDeleted()
		{
			// A directory unique to this run means the counts of theme files below include only
			// themes made here.
			string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "themes-" + Guid.NewGuid().ToString("N"));
			Settings.Current.SetValue(RalbeTo.Forums.Components.SettingsProvider.ThemeDirectoryKey, directory);
			// The cached theme list is dropped so the next read uses the new directory.
			RalbeTo.Cache.Remove("__SD__FORUM__THEMES_COLLECTION");
			try
			{
				string path = "admin/ManageTheme.aspx";

				AdminRequest form = Get(new Themes(), path, "action=create");
				AdminRequest created = Post(new Themes(), path, "action=create", form.Form(form.Field("Name"), "Blue", form.Button("Create"), "Create"));
				// the theme list is cached until the directory's watcher sees the new file
				for (int i = 0; i < 50 && ForumTheme.GetThemes().Count == 0; i++)
					System.Threading.Thread.Sleep(100);
				// "blue" is refused although "Blue" was created, so the name check ignores case.
				Assert.Contains("Blue is already used", Post(new Themes(), path, "action=create", form.Form(form.Field("Name"), "blue", form.Button("Create"), "Create")).Body);
				// Blue is the only theme in the new directory, so it is at index 0.
				int id = ForumTheme.GetThemes()[0].ID;
				Assert.EndsWith("th=" + id, created.Location);
				Assert.Contains("Blue", Get(new Themes(), path, "").Body);

				string q = "th=" + id;
				AdminRequest info = Get(new Themes(), path, q);
				AdminRequest labels = Click(info, new Themes(), path, q, "textlabels");
				// Posting the add button's link target adds an empty label row; its name and value
				// boxes are the last two text boxes.
				labels = Post(new Themes(), path, q, labels.Form("__EVENTTARGET", labels.LinkTarget("addLabelBtn")));
				string[] boxes = labels.TextBoxes();
				Post(new Themes(), path, q, labels.Form(boxes[boxes.Length - 2], "Greeting", boxes[boxes.Length - 1], "Hello", labels.Button("Save"), "Save"));
				// A label named Greeting is resolved under the key "Label.Greeting".
				Assert.Equal("Hello", ForumTheme.Load(id).ResolveLabel("Label.Greeting", null));

				AdminRequest parameters = Click(info, new Themes(), path, q, "cssparameters");
				parameters = Post(new Themes(), path, q, parameters.Form("__EVENTTARGET", parameters.LinkTarget("addParameterBtn")));
				boxes = parameters.TextBoxes();
				Post(new Themes(), path, q, parameters.Form(boxes[boxes.Length - 2], "testColor", boxes[boxes.Length - 1], "#123456", parameters.Button("Save"), "Save"));
				Assert.Equal("#123456", ForumTheme.Load(id).ResolveCssParameter("testColor"));

				AdminRequest bbcodes = Click(info, new Themes(), path, q, "bbcodes");
				boxes = bbcodes.TextBoxes();
				// The first text box holds the name of the first BBCode, and boxes[3] is posted as
				// its open tag; the loop checks that tag on the definition with that name.
				string bbcode = bbcodes.Form()[boxes[0]];
				Post(new Themes(), path, q, bbcodes.Form(boxes[3], "<strong>", bbcodes.Button("Save"), "Save"));
				foreach (RalbeTo.Forums.Components.Theme.BBCodeDefinition definition in ForumTheme.Load(id).BBCodes)
					if (definition.Name == bbcode)
						Assert.Equal("<strong>", definition.OpenTag);

				// Takes the first layout link's argument, drops its first seven characters (the
				// length of "layout:") and keeps the rest, which the loop below compares with the
				// hash code of each layout's UniqueID.
				string layout = info.PostBackLink("layout:")[1].Substring(7);
				AdminRequest layouts = Click(info, new Themes(), path, q, "layout:");
				Post(new Themes(), path, q, layouts.Form(layouts.Named("contentBox"), "<p>[Content]</p>", layouts.Button("Save"), "Save"));
				foreach (RalbeTo.Components.Theme.Layout l in ForumTheme.Load(id).Layouts)
					if (l.UniqueID.GetHashCode().ToString() == layout)
						Assert.Equal("<p>[Content]</p>", l.Sections[0].Content);

				AdminRequest sheet = Click(info, new Themes(), path, q, "csssheet:");
				Post(new Themes(), path, q, sheet.Form(sheet.Field("Content"), "body { color: red; }", sheet.Button("Save"), "Save"));
				// The posted sheet content is read back as the theme's first CSS sheet.
				Assert.Equal("body { color: red; }", ForumTheme.Load(id).CssSheets[0].Content);

				AdminRequest linked = Click(info, new Themes(), path, q, "linkedimages");
				boxes = linked.TextBoxes();
				NameValueCollection insert = linked.Form(boxes[boxes.Length - 2], "logo", boxes[boxes.Length - 1], "http://127.0.0.1/logo.png");
				// The chained assignment sets both image-button coordinates to "1", which posts a
				// click on the linked-images insert button.
				insert[linked.Insert() + ".x"] = insert[linked.Insert() + ".y"] = "1";
				Post(new Themes(), path, q, insert);
				Assert.Equal("http://127.0.0.1/logo.png", ForumTheme.Load(id).Images.GetLinked()[0].Uri);

				// These bytes are posted as the upload for both the emoticon and the embedded
				// image, and only their length is checked afterwards.
				byte[] gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");
				AdminRequest emoticons = Click(info, new Themes(), path, q, "emoticons");
				boxes = emoticons.TextBoxes();
				insert = emoticons.Form(boxes[boxes.Length - 2], ":dot:", boxes[boxes.Length - 1], "A dot");
				insert[emoticons.Insert() + ".x"] = insert[emoticons.Insert() + ".y"] = "1";
				// The file goes with the insert click, so the new emoticon row takes its content
				// from the upload.
				AdminRequest.Run(new Themes(), path, q, admin, insert, emoticons.File(), gif);
				Assert.Contains(ForumTheme.Load(id).Emoticons.Cast<RalbeTo.Forums.Components.Theme.ThemeEmoticon>(), e => e.Text == ":dot:" && e.Content.Length == gif.Length);

				AdminRequest images = Click(info, new Themes(), path, q, "embeddedimages");
				boxes = images.TextBoxes();
				insert = images.Form(boxes[boxes.Length - 1], "dot");
				insert[images.Insert() + ".x"] = insert[images.Insert() + ".y"] = "1";
				AdminRequest.Run(new Themes(), path, q, admin, insert, images.File(), gif);
				Assert.Contains(ForumTheme.Load(id).Images.GetEmbedded().Cast<RalbeTo.Forums.Components.Theme.ThemeImage>(), i => i.Name == "dot" && i.Content.Length == gif.Length);

				// Export answers with a redirect whose query names this theme.
				Assert.Contains("export=theme&id=" + id, Click(info, new Themes(), path, q, "export").Location);
				// Copying writes a second theme file into the directory.
				Assert.Contains("th=", Click(info, new Themes(), path, q, "copy").Location);
				Assert.Equal(2, System.IO.Directory.GetFiles(directory, "*.xml").Length);

				System.IO.MemoryStream export = new System.IO.MemoryStream();
				ForumTheme.Load(id).Export(export);
				AdminRequest import = Get(new Themes(), path, "action=import");
				// Importing the exported theme adds a third file and redirects to the new theme.
				AdminRequest imported = AdminRequest.Run(new Themes(), path, "action=import", admin, import.Form(import.Button("Import"), "Import"), import.File(), export.ToArray());
				Assert.Contains("th=", imported.Location);
				Assert.Equal(3, System.IO.Directory.GetFiles(directory, "*.xml").Length);

				// Deleting the original theme removes its file, leaving the copy and the imported
				// theme.
				AdminRequest confirm = Click(info, new Themes(), path, q, "delete");
				Post(new Themes(), path, q, confirm.Form(confirm.Button("Yes"), "Yes"));
				Assert.Equal(2, System.IO.Directory.GetFiles(directory, "*.xml").Length);
			}
			finally
			{
				// the theme list and built themes are cached for the whole process
				RalbeTo.Cache.Remove("__SD__FORUM__THEMES_COLLECTION");
				// Removes every cached theme entry whose key starts with this prefix.
				RalbeTo.Cache.Clear("__sd_theme_id_");
			}
		}

		[Fact]
		public void ContactMessagesAreSentToTheMessageService()
		{
			// the message service's stand-in: answers SendMessage with a new id and keeps the request
			int port;
			// Binding to port 0 lets the system choose a free port; the listener stops right away
			// so HttpListener can take that port.
			System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			free.Start();
			port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			System.Net.HttpListener service = new System.Net.HttpListener();
			service.Prefixes.Add("http://127.0.0.1:" + port + "/");
			service.Start();
			string received = null;
			// Serves exactly one call: it keeps the request body for the assertions and answers
			// with a SOAP SendMessageResponse holding a new Guid.
			System.Threading.Tasks.Task answer = System.Threading.Tasks.Task.Run(() =>
			{
				System.Net.HttpListenerContext call = service.GetContext();
				received = new System.IO.StreamReader(call.Request.InputStream).ReadToEnd();
				byte[] reply = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><SendMessageResponse xmlns=\"http://www.vendor.example/webservices/\"><SendMessageResult>"
					+ Guid.NewGuid() + "</SendMessageResult></SendMessageResponse></soap:Body></soap:Envelope>");
				call.Response.ContentType = "text/xml; charset=utf-8";
				call.Response.OutputStream.Write(reply, 0, reply.Length);
				call.Response.Close();
			});
			// the page's appSettings, as the web.config template sets the key
			NameValueCollection appSettings = null;
#pragma warning disable 618
			// Reads appSettings inside a request; the call is to an obsolete API, which is why
			// warning 618 is turned off around it.
			AdminRequest.Run(new Handler(c => appSettings = System.Configuration.ConfigurationSettings.AppSettings), "admin/contact.aspx", "", admin, null);
#pragma warning restore 618
			// The collection is read-only, so its non-public IsReadOnly flag is cleared by
			// reflection to allow the key below to be added.
			typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(appSettings, false);
			appSettings["RalbeTo.Messaging.MessageService.Url"] = "http://127.0.0.1:" + port + "/MessageService.asmx";
			try
			{
				string path = "admin/contact.aspx";
				AdminRequest form = Get(new Contact(), path, "");
				Assert.Contains("Subject is a required field.", Post(new Contact(), path, "", form.Form(form.Field("Message"), "Hello", form.Button("Send"), "Send")).Body);
				// A post that fails validation sends nothing to the service.
				Assert.Null(received);
				AdminRequest sent = Post(new Contact(), path, "", form.Form(form.Field("Subject"), "A question", form.Field("Message"), "Hello", form.Button("Send"), "Send"));
				Assert.Contains("Your message has been sent.", sent.Body);
				// Waits up to ten seconds for the one served call to finish before its body is
				// checked.
				Assert.True(answer.Wait(10000));
				Assert.Contains("<Subject>A question</Subject>", received);
				Assert.Contains("<returnEmail>admin@example.com</returnEmail>", received);
			}
			finally
			{
				// Removing the key again keeps later tests from reaching the closed listener.
				appSettings.Remove("RalbeTo.Messaging.MessageService.Url");
				service.Close();
			}
		}
	}
}
