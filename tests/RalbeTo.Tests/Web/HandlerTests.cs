/*
 * Exercises each resource handler by calling ProcessRequest directly inside a FakeRequest, with no
 * web host. The constructor builds a fresh database holding two roles, four users, a guest row,
 * one forum the Members role may read and post in, and a stored theme made current. Every test
 * then works from those fixtures. Data the handlers need is written inside FakeRequest.Run as the
 * acting user. A handler's exception reaches the test unchanged, and that is how the refusals are
 * asserted.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using RalbeTo.Components;
using RalbeTo.Components.Deployment;
using RalbeTo.Components.PersistanceLayer;
using RalbeTo.Forums;
using RalbeTo.Forums.Admin.Pages.Images;
using RalbeTo.Forums.Components;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.Forums.Components.Web;
using RalbeTo.Security;
using RalbeTo.Tests.Background;
using RalbeTo.Web;
using Xunit;

namespace RalbeTo.Tests.Web
{
	/// <summary>
	/// The resource handlers, each called as the web.config template maps its URL: alice is a member who may read
	/// the forum, bob has no role, admin holds the manage permissions the exports ask for.
	/// </summary>
	[Collection("Database")]
	public class HandlerTests : IDisposable
	{
		/// <summary>
		/// alice belongs to Members, bob to no role, and admin to Admins, which holds the manage
		/// permissions the export handler checks.
		/// </summary>
		private readonly User alice, bob, admin;
		private readonly Forum general;
		private readonly ForumTheme theme;
		/// <summary>
		/// A unique temporary folder per test instance, used as the theme directory and deleted
		/// with its contents in Dispose.
		/// </summary>
		private readonly string themeDirectory = Path.Combine(Path.GetTempPath(), "themes-" + Guid.NewGuid().ToString("N"));

		public HandlerTests(SqlServerFixture db)
		{
			DeploymentContext deployment = new DeploymentContext();
			deployment.DBConnection = db.NewDatabase();
			new DBDeployment().Execute(deployment);
			Settings.Current.SetDBConnection(deployment.DBConnection);
			// Installing stays on for all of the seeding below and is switched off at the end of
			// the constructor.
			Settings.Current.Installing = true;
			Role members = NewRole("Members");
			Role admins = NewRole("Admins", BannedWord.ManagePermission, User.ManagePermission, BannedExtension.ManagePermission,
				ForumPermission.ManagePermission, Role.ManagePermission, ForumTheme.ManagePermission);
			alice = NewUser("alice", members);
			bob = NewUser("bob");
			admin = NewUser("admin", admins);
			// the guest row the installer makes, for requests nobody is signed in to
			using (SqlConnection cn = new SqlConnection(deployment.DBConnection))
			{
				cn.Open();
				// The table name goes through FormatTableName so the update follows the configured
				// table format; the id is passed as a parameter.
				SqlCommand cm = new SqlCommand(string.Format("update {0} set isGuest = 1 where id = @id", Settings.Current.FormatTableName(User.tableName)), cn);
				cm.Parameters.AddWithValue("@id", NewUser("guest").ID);
				cm.ExecuteNonQuery();
			}
			// The permission row for the Members role with NullIntID as forum ID gets view, read,
			// post and reply rights.
			ForumPermission fp = ForumPermission.Load(members.ID, Settings.Current.NullIntID);
			fp.CanView = fp.CanRead = fp.CanPost = fp.CanReply = true;
			fp.Save();
			Category talk = Category.NewCategory();
			talk.Name = "Talk";
			talk.Save();
			general = Forum.NewForum();
			general.CategoryID = talk.ID;
			general.Name = "General";
			general.Save();

			Emails.Sync();
			Directory.CreateDirectory(themeDirectory);
			Settings.Current.SetValue(SettingsProvider.ThemeDirectoryKey, themeDirectory);
			theme = ForumTheme.NewForumTheme();
			theme.Name = "Blue";
			// A single CSS parameter, TextColor set to #0000ff, is the value the CSS test later
			// finds in the generated stylesheet.
			CssParameter.CssParameterCollection colors = new CssParameter.CssParameterCollection();
			colors.Add(new CssParameter());
			colors[0].Name = "TextColor";
			colors[0].Value = "#0000ff";
			theme.CssParameters.Merge(colors);
			ThemeImage logo = new ThemeImage();
			logo.Name = "logo";
			logo.ImageType = ThemeImage.ThemeImageType.Embedded;
			logo.ContentType = "image/png";
			logo.Content = new byte[] { 1, 2, 3 };
			theme.Images.Add(logo);
			ThemeEmoticon smile = new ThemeEmoticon();
			smile.Text = ":)";
			smile.ContentType = "image/gif";
			smile.Content = new byte[] { 4, 5 };
			theme.Emoticons.Add(smile);
			theme.Save();
			// Making this theme current is what lets the CSS, theme image and emoticon handlers
			// find its parameter, logo and smiley.
			ForumApplication.CurrentTheme = theme.ID;
			Settings.Current.Installing = false;
		}

		public void Dispose()
		{
			Settings.Current.Installing = false;
			Settings.Current.ClearDBConnection();
			Directory.Delete(themeDirectory, true);
		}

		/// <summary>
		/// With no permissions given, the role is saved with an empty permission list, as for
		/// Members.
		/// </summary>
		private static Role NewRole(string name, params string[] permissions)
		{
			Role r = Role.NewRole();
			r.Name = name;
			r.Permissions = permissions;
			r.Save();
			return r;
		}

		/// <summary>
		/// With no roles, RoleIDs is an empty array. The user is reloaded by ID after saving, so
		/// the returned object reflects the stored row.
		/// </summary>
		private static User NewUser(string name, params Role[] roles)
		{
			User u = User.NewUser();
			u.Username = name;
			u.Password = "secret1";
			u.Email = name + "@example.com";
			u.RoleIDs = Array.ConvertAll(roles, r => r.ID);
			u.Save();
			return User.LoadUser(u.ID);
		}

		/// <summary>
		/// Splits the URL at its first '?': "pollbar.aspx?width=200" runs with path "pollbar.aspx"
		/// and query "width=200". A URL without '?' gets an empty query, and a null user runs the
		/// request anonymously.
		/// </summary>
		private static FakeRequest Get(string url, User user, IHttpHandler handler)
		{
			int q = url.IndexOf('?');
			return FakeRequest.Run(q < 0 ? url : url.Substring(0, q), q < 0 ? "" : url.Substring(q + 1), user == null ? (int?)null : user.ID,
				context => handler.ProcessRequest(context));
		}

		/// <summary>
		/// The topic is created inside a request signed in as the given user, so the message is
		/// saved as that user's post in the General forum.
		/// </summary>
		private Message PostAs(User user, string subject)
		{
			Message m = null;
			FakeRequest.Run("post.aspx", "", user.ID, delegate
			{
				m = Message.NewTopic(general.ID, TopicTypes.Normal);
				m.Subject = subject;
				m.Body = "Body of " + subject;
				m.Save();
			});
			return m;
		}

		[Fact]
		public void ThemeResourcesAdminIconsAndStoredImagesAreServedWithTheirContentTypes()
		{
			// Every handler request in this test is anonymous; only the avatar's image is stored
			// as a signed-in user.
			FakeRequest css = Get("css/main.aspx", null, new CssHandler());
			Assert.Equal("text/css", css.Headers["Content-Type"].Split(';')[0]);
			Assert.Contains("color: #0000ff;", Encoding.UTF8.GetString(css.Body.ToArray()));

			// Theme images and emoticons are addressed by the item's GetHashCode value used as the
			// file name.
			FakeRequest image = Get("images/" + theme.Images[0].GetHashCode() + ".aspx", null, new ThemeImageHandler());
			Assert.Equal("image/png", image.Headers["Content-Type"]);
			Assert.Equal(new byte[] { 1, 2, 3 }, image.Body.ToArray());

			FakeRequest emoticon = Get("emoticons/" + theme.Emoticons[0].GetHashCode() + ".aspx", null, new EmoticonHandler());
			Assert.Equal("image/gif", emoticon.Headers["Content-Type"]);
			Assert.Equal(new byte[] { 4, 5 }, emoticon.Body.ToArray());

			FakeRequest icon = Get("admin/images/editIcon.gif.aspx", null, new ResourceImagesHandler());
			Assert.Equal("image/gif", icon.Headers["Content-Type"]);
			// The first four bytes, "GIF8", are the GIF file signature, showing the embedded admin
			// icon itself was returned.
			Assert.Equal("GIF8", Encoding.ASCII.GetString(icon.Body.ToArray(), 0, 4));

			// Width comes last, so the two calls differ only in it. A width of 200 gives a JPEG,
			// and a width of 0 throws ArgumentOutOfRangeException out of the generator.
			string bar = "pollbar.aspx?height=12&innerwidth=50&ud=%23eeeeee&sd=%232c5d8f&width=";
			Assert.Equal("image/jpeg", Get(bar + "200", null, new PollBarGenerator()).Headers["Content-Type"]);
			Assert.Throws<ArgumentOutOfRangeException>(() => Get(bar + "0", null, new PollBarGenerator()));

			Avatar avatar = null;
			// The image and the avatar that points at it are stored during a request signed in as
			// alice.
			FakeRequest.Run("settings.aspx", "", alice.ID, delegate
			{
				Image stored = Image.NewImage();
				stored.Filename = "me.png";
				stored.ContentType = "image/png";
				stored.SavedImage = new byte[] { 6, 7, 8 };
				stored.FileSize = 3;
				stored.Save();
				avatar = Avatar.NewAvatar();
				avatar.ImageID = stored.ID;
				avatar.Save();
			});
			FakeRequest picture = Get("image.aspx?avatarID=" + avatar.ID, null, new ImageHandler());
			Assert.Equal("image/png", picture.Headers["Content-Type"]);
			Assert.Equal(new byte[] { 6, 7, 8 }, picture.Body.ToArray());
		}

		[Fact]
		public void AnAttachmentIsServedOnlyToAReaderWithItsHash()
		{
			Message post = PostAs(alice, "With a file");
			Attachment file = null;
			FakeRequest.Run("post.aspx", "", alice.ID, delegate
			{
				Context.Init();
				file = BackgroundTests.NewAttachment();
				file.MessageID = post.ID;
				file.Save();
			});
			// Builds an attachment link for a user ID and hash. The hash is URL-encoded so that it
			// reaches the handler unchanged through the query string.
			Func<User, string, string> link = (user, hash) => string.Format("attach.aspx?u={0}&at={1}&vh={2}", user.ID, file.ID, HttpUtility.UrlEncode(hash));

			// The request itself is anonymous; access rests only on the u and vh parameters.
			FakeRequest served = Get(link(alice, Attachment.GetValidationHash(alice, file.ID)), null, new AttachmentHandler());
			Assert.Equal("application/download", served.Headers["Content-Type"]);
			Assert.Equal("some notes", Encoding.ASCII.GetString(served.Body.ToArray()));

			// bob is refused even with a hash made for him, because he has no role that may read
			// the forum. alice is refused when the hash was made for bob, so a hash only works for
			// its own user.
			Assert.Throws<SecurityViolationException>(() => Get(link(bob, Attachment.GetValidationHash(bob, file.ID)), null, new AttachmentHandler()));
			Assert.Throws<SecurityViolationException>(() => Get(link(alice, Attachment.GetValidationHash(bob, file.ID)), null, new AttachmentHandler()));
		}

		[Fact]
		public void EachExportGivesItsXml()
		{
			// Each row holds the export parameter, the expected download file name and the
			// expected root element; the theme export is named after the theme.
			string[][] exports = new string[][]
			{
				new string[] { "bannedwords", "BannedWords.xml", "BannedWords" },
				new string[] { "defaultusers", "DefaultUsers.xml", "DefaultUsers" },
				new string[] { "bannedextensions", "BannedExtensions.xml", "BannedExtensions" },
				new string[] { "forumPermissions", "ForumPermissions.xml", "ForumPermissions" },
				new string[] { "roles", "Roles.xml", "Roles" },
				new string[] { "theme&id=" + theme.ID, "Blue.xml", "Theme" },
			};
			foreach (string[] export in exports)
			{
				FakeRequest xml = Get("export.aspx?export=" + export[0], admin, new ExportHandler());
				Assert.Equal("attachment; filename=\"" + export[1] + "\"", xml.Headers["content-disposition"]);
				XmlDocument doc = new XmlDocument();
				doc.Load(new MemoryStream(xml.Body.ToArray()));
				Assert.Equal(export[2], doc.DocumentElement.Name);
			}
			// alice lacks Role.ManagePermission, so the same roles export throws for her.
			Assert.Throws<SecurityViolationException>(() => Get("export.aspx?export=roles", alice, new ExportHandler()));
		}

		[Fact]
		public void TheUnwatchLinkOfTheNotificationRemovesTheWatch()
		{
			Message post = PostAs(alice, "Watched");
			Topic.ToggleWatchedStatus(post.TopicID, alice.ID, true);
			// A reply by another user to the watched topic queues a notification mail to alice in
			// the Email table, which is read back directly.
			FakeRequest.Run("post.aspx", "", admin.ID, delegate
			{
				Message reply = Message.NewReply(post.TopicID);
				reply.Subject = "Re: Watched";
				reply.Body = "A reply";
				reply.Save();
			});
			string mail;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection))
			{
				cn.Open();
				SqlCommand cm = new SqlCommand(string.Format("select body from {0} where recipients = @to", Settings.Current.FormatTableName("Email")), cn);
				cm.Parameters.AddWithValue("@to", alice.Email);
				mail = (string)cm.ExecuteScalar();
			}
			// Takes the unwatch.aspx link from the mail body, from its name up to the first
			// whitespace.
			string link = Regex.Match(mail, @"unwatch\.aspx\?\S+").Value;

			// The link alone, requested anonymously, removes the watch and redirects to the
			// topic's posts page.
			FakeRequest unwatch = Get(link, null, new UnwatchTopicHandler());
			Assert.False(Topic.IsWatched(post.TopicID, alice.ID));
			Assert.EndsWith("/posts.aspx?t=" + post.TopicID, unwatch.Headers["Location"]);
		}
	}
}
