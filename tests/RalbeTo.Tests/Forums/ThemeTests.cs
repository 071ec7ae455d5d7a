/*
 * Checks the default forum theme and the page routing of the web application, without a database
 * or a host. The theme tests ask the theme for every layout and section the pages need, render
 * breadcrumb definitions, and round-trip a theme through Export and Load. They also probe the
 * Template parser and layout cloning. The routing test fakes an HTTP request in this AppDomain so
 * that ForumApplication.Current can map it to a handler or refuse it with 404.
 */
namespace RalbeTo.Tests.Forums
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Web;
	using System.Web.Hosting;
	using RalbeTo.Components.Theme;
	using RalbeTo.Forums;
	using RalbeTo.Forums.Components.Theme;
	using RalbeTo.Forums.Components.Web;
	using Xunit;

	public class ThemeTests
	{
		/// <summary>
		/// Every layout and section the pages and controls ask for.
		/// </summary>
		static readonly string[][] Wanted = new string[][]
		{
			new string[] { "SD_Forum__Pages", "DefaultHeader", "DefaultFooter", "HomePage", "TopicListPage", "PostListPage", "PostingPage",
				"DeletePostPage", "ErrorPage", "IPInfoPage", "MembershipListPage", "PrivateMessageListPage", "PrivateMessageEditorPage",
				"PrivateMessageDisplayPage", "ProfilePage", "RegistrationPage", "SearchPage", "LoginPage", "JoinTopicPage", "MoveTopicPage",
				"SplitTopicPage", "UserAccountSettingsEdit" },
			new string[] { "SD_Breadcrumb", "Layout" },
			new string[] { "SD_PrivateMessageDisplay", "Layout" },
			new string[] { "SD_PrivateMessageEditor", "Layout" },
			new string[] { "SD_AttachmentsEditor", "Layout" },
			new string[] { "SD_JoinTopic", "Layout" },
			new string[] { "SD_IPInfo", "Layout" },
			new string[] { "SD_CreateEditPoll", "Layout" },
			new string[] { "SD_Paging", "Layout" },
			new string[] { "SD_AvatarEditor", "Layout" },
		};

		/// <summary>
		/// Breadcrumb definition names. Each one is evaluated as Definitions. plus the name, inside
		/// the Layout section of SD_Breadcrumb.
		/// </summary>
		static readonly string[] Crumbs = new string[] { "Home", "Category", "Forum", "Topic", "MembershipList", "IPInfo", "Error",
			"DeletePost", "Posting", "Post", "PrivateMessageEditor", "PrivateMessages", "PrivateMessageView", "UserProfile",
			"UserRegistration", "Search", "SignIn", "TopicJoin", "TopicMove", "TopicPage", "TopicSplit", "UserEditSettings" };

		/// <summary>
		/// A linear search on UniqueID. It returns false for a layout with no sections.
		/// </summary>
		static bool HasSection(Layout layout, string id)
		{
			foreach (Layout.Section s in layout.Sections)
			{
				if (s.UniqueID == id) return true;
			}
			return false;
		}

		[Fact]
		public void Default_theme_has_every_layout_and_section_the_code_asks_for()
		{
			ILayoutProvider theme = ForumTheme.NewForumTheme();

			foreach (string[] wanted in Wanted)
			{
				Layout layout = theme.GetLayout(wanted[0]);
				// The layout id serves as the assertion message, so a failure names the missing
				// layout.
				Assert.True(layout != null, wanted[0]);
				for (int i = 1; i < wanted.Length; i++)
				{
					Assert.True(HasSection(layout, wanted[i]), wanted[0] + "/" + wanted[i]);
				}
			}

			Layout crumbs = theme.GetLayout("SD_Breadcrumb");
			foreach (string crumb in Crumbs)
			{
				// Every crumb gets its own parameter set with the same three values, so every
				// definition must render the same selected link.
				IDictionary p = theme.GetParameterSet();
				p["Text"] = "T";
				p["Link"] = "L";
				p["Selected"] = true;
				Assert.Equal("<a href=\"L\" class=\"selected\">T</a>", crumbs.EvaluateSection("Layout", "Definitions." + crumb, p).Trim());
			}
			// The separator is evaluated with no parameters set and only has to be non-empty.
			Assert.NotEqual(string.Empty, crumbs.EvaluateSection("Layout", "Definitions.Separator", theme.GetParameterSet()));
			// the definitions stay out of the rendered trail
			IDictionary trail = theme.GetParameterSet();
			trail["Menu"] = "M";
			Assert.Equal("<div class=\"crumbs\">M</div>", crumbs.ApplySection("Layout", trail).Trim());

			Layout pm = theme.GetLayout("SD_PrivateMessageDisplay");
			IDictionary cp = theme.GetParameterSet();
			cp["ReplyLink"] = "R";
			// Nested definitions are reached by a dotted path, here three levels deep.
			Assert.Contains("href=\"R\"", pm.EvaluateSection("Layout", "Definitions.CommandBar.ReplyCommand", cp));
		}

		[Fact]
		public void A_theme_exported_and_loaded_back_keeps_its_css_parameters_layouts_and_bbcodes()
		{
			ForumTheme theme = ForumTheme.NewForumTheme();
			theme.Name = "Exported";
			// TextColor is merged in and must survive the export, both as a resolved value and
			// inside the MAIN stylesheet.
			CssParameter color = new CssParameter();
			color.Name = "TextColor";
			color.Value = "#123456";
			CssParameter.CssParameterCollection colors = new CssParameter.CssParameterCollection();
			colors.Add(color);
			theme.CssParameters.Merge(colors);
			theme.Layouts[0].Sections[0].Content = "changed [Title]";

			// Export writes into the stream and leaves its position at the end, so Position is
			// reset before Load reads it.
			MemoryStream stream = new MemoryStream();
			theme.Export(stream);
			stream.Position = 0;
			ForumTheme loaded = ForumTheme.Load(stream);

			Assert.Equal("Exported", loaded.Name);
			Assert.Equal(theme.CssParameters.Count, loaded.CssParameters.Count);
			Assert.Equal("#123456", loaded.ResolveCssParameter("TextColor"));
			CssSheet sheet = loaded.GetCssSheet("MAIN");
			Assert.Contains("color: #123456;", sheet.Apply(sheet.GetParameterSet(loaded)));
			Assert.Equal(theme.Layouts.Count, loaded.Layouts.Count);
			Assert.Equal("changed [Title]", loaded.Layouts[0].Sections[0].Content);
			Assert.Equal(theme.BBCodes.Count, loaded.BBCodes.Count);
			// One BBCode string covers bold, a url link given nofollow, and a quote with a user
			// that contains a nested quote without one, whose head is left empty.
			Assert.Equal("<b>x</b> <a href=\"http://a/\" rel=\"nofollow\">y</a> <blockquote class=\"quote\"><div class=\"quotehead\">Jo Doe</div>"
				+ "<blockquote class=\"quote\"><div class=\"quotehead\"></div>in</blockquote> out</blockquote>",
				loaded.ApplyBBCodes("[b]x[/b] [url=http://a/]y[/url] [quote user=Jo Doe][quote]in[/quote] out[/quote]"));
		}

		[Fact]
		public void A_conditioned_opener_nests_only_when_its_bracket_closes_before_the_next_one()
		{
			Hashtable p = new Hashtable();
			p["a"] = false;
			p["b"] = "B";
			// With a false, a conditioned opener and its body up to [/a] drop out. In the first
			// template, the bracket of [%a: only closes after the next opener [b], so it does not
			// nest and the first [/a] closes the outer block. In the second, [%a:x] closes first
			// and nests, so both [/a] are used. Either way only 3 is left.
			Assert.Equal("3", new Template("[%a]1[%a: [b]2[/a]3").Apply(p));
			Assert.Equal("3", new Template("[%a]1[%a:x]2[/a][/a]3").Apply(p));
			// an opener never closed is text
			Assert.Equal("B [%a 1", new Template("[b] [%a 1").Apply(p));
		}

		[Fact]
		public void Layout_clone_is_deep()
		{
			ForumTheme theme = ForumTheme.NewForumTheme();
			ForumLayout.ForumLayoutCollection copy = (ForumLayout.ForumLayoutCollection)theme.Layouts.Clone();
			string before = theme.Layouts[0].Sections[0].Content;
			// Editing a section in the clone must leave the original's content unchanged, so the
			// clone does not share sections with the original.
			copy[0].Sections[0].Content = "edited";
			Assert.Equal(before, theme.Layouts[0].Sections[0].Content);
		}

		/// <summary>
		/// Sets HttpContext.Current to a context built on SimpleWorkerRequest for the given page
		/// and runs the test. The finally block clears it, so a failed assertion leaves no context
		/// behind for later tests.
		/// </summary>
		static void InRequest(string page, Action test)
		{
			// a request outside a hosted application: the request reads the application's paths from the AppDomain
			if (AppDomain.CurrentDomain.GetData(".appVPath") == null)
			{
				// The paths are only set when missing, giving a root of / mapped to the temp
				// directory.
				AppDomain.CurrentDomain.SetData(".appVPath", "/");
				AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());
			}
			HttpContext.Current = new HttpContext(new SimpleWorkerRequest(page, string.Empty, new StringWriter()));
			try
			{
				test();
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		[Fact]
		public void Forum_application_maps_forum_pages_only()
		{
			InRequest("Banned.aspx", delegate
			{
				// A forum page gets its handler and counts as inside the application. IsInPage is
				// true for one page id and false for another, and the Pages map turns a page id
				// into an absolute URL.
				Assert.IsType<BannedHandler>(ForumApplication.Current.GetPageHandler(HttpContext.Current));
				Assert.True(ForumApplication.Current.IsInApplication());
				Assert.True(ForumApplication.Current.IsInPage("77029158-4d31-4613-b8ea-79a339706624"));
				Assert.False(ForumApplication.Current.IsInPage("8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"));
				Assert.Equal("/index.aspx", new Uri(ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"]).AbsolutePath);
			});
			// The admin, installer, css, attachment and export paths are outside the forum pages.
			// They are not in the application, and GetPageHandler throws an HttpException with
			// code 404.
			foreach (string page in new string[] { "admin/login.aspx", "Installation/index.aspx", "css/main.aspx", "attach.aspx", "export.aspx" })
			{
				InRequest(page, delegate
				{
					Assert.False(ForumApplication.Current.IsInApplication(), page);
					HttpException e = Assert.Throws<HttpException>(delegate { ForumApplication.Current.GetPageHandler(HttpContext.Current); });
					Assert.Equal(404, e.GetHttpCode());
				});
			}
		}
	}
}
