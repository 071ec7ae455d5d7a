using System;
using System.Collections;
using System.Globalization;
using System.Web;
using RalbeTo.Core.Settings;
using RalbeTo.Forums.Components;
using RalbeTo.Security;

namespace RalbeTo.Forums
{
	/// <summary>
	/// The forum application: the forum's settings and the table of its pages. Each page is known
	/// by a GUID, is served at a fixed path under the web root (mapped to ForumPageFactory in
	/// web.config) and is handled by one page or handler class.
	/// </summary>
	internal class ForumApplication
	{
		#region Page table

		/// <summary>
		/// GUID, path under the web root, and the class that handles the page.
		/// </summary>
		private static readonly object[,] _pageTable = new object[,]
		{
			{ "8a7aa93e-4dc6-4d0a-855f-07210cca9cb6", "~\\index.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.HomePage) },
			{ "11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6", "~\\topics.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.TopicPage) },
			{ "8a394417-f0e9-49eb-8589-a30f0ad6472f", "~\\posts.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.PostPage) },
			{ "8f69d5f3-0993-4391-b9e9-cde01b3fcc62", "~\\post.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.PostingPage) },
			{ "fffafc46-af3c-43c7-a5f6-79699805c91d", "~\\deletepost.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.PostDeletePage) },
			{ "032e0bbe-bf9b-4382-bc08-ea1664befa44", "~\\members.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.MembershipListPage) },
			{ "51bc038d-6fef-4904-b6ff-791ca3cebd03", "~\\ipinfo.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.IPInfoPage) },
			{ "6e64974a-fb8b-4eb7-9e8c-16693a691f66", "~\\error.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.ErrorPage) },
			{ "c018cb0c-25ab-44b0-aa9e-1aeea1292ef1", "~\\pm.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.PrivateMessagePage) },
			{ "aac0b8f6-4749-45f4-964f-75e4f3ca0022", "~\\pmedit.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.PrivateMessageEditPage) },
			{ "78c76ce0-29b6-4a0c-9123-a1282f36601f", "~\\pmview.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.PrivateMessageViewPage) },
			{ "457d0cac-f1c2-4062-965d-1dd4db9f80be", "~\\profile.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.ProfilePage) },
			{ "d259fd50-7c2e-4112-816b-fa6da965dc75", "~\\register.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.RegistrationPage) },
			{ "5c1f3482-53d8-4431-bea5-6d6e21140de7", "~\\search.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.SearchPage) },
			{ "7a711a9d-4083-429c-836d-0dc4b3f9331d", "~\\login.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.SignInPage) },
			{ "7507db61-c4aa-40d7-b6e3-8801bfa3ad2b", "~\\jointopic.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.TopicJoinPage) },
			{ "0668ee12-e2f8-4439-88c4-601477fc49af", "~\\movetopic.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.TopicMovePage) },
			{ "4d2d0b3a-4de9-4c6e-a692-e62d27f94a39", "~\\splittopic.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.TopicSplitPage) },
			{ "5df53f1e-d73c-4a07-b8c1-80ee61e6a44c", "~\\settings.aspx", typeof(RalbeTo.Forums.Components.Web.Pages.UserEditSettingsPage) },
			{ "77029158-4d31-4613-b8ea-79a339706624", "~\\banned.aspx", typeof(RalbeTo.Forums.Components.Web.BannedHandler) },
			{ "8d2075fe-db8d-4df6-8d75-f37f57627bf5", "~\\unwatch.aspx", typeof(RalbeTo.Forums.Components.Web.UnwatchTopicHandler) }
		};

		#endregion

		#region Fields

		private static ForumApplication _current = new ForumApplication();
		private PageCollection _pages = new PageCollection();

		#endregion

		#region Constructors

		private ForumApplication()
		{
		}

		#endregion

		#region Static properties (settings)

		/// <summary>
		/// The one forum application of this AppDomain.
		/// </summary>
		public static ForumApplication Current
		{
			get { return _current; }
		}

		public static string SiteName
		{
			get { return Settings.Current.GetValue(SettingsProvider.SiteNameKey); }
		}

		public static string SiteAdminEmail
		{
			get { return Settings.Current.GetValue(SettingsProvider.SiteAdministrativeEmailKey); }
		}

		public static string SiteTermsOfService
		{
			get { return Settings.Current.GetValue(SettingsProvider.SiteTermsOfServiceKey); }
		}

		public static UserSignUpMode SiteRegistrationMode
		{
			get { return (UserSignUpMode)Enum.Parse(typeof(UserSignUpMode), Settings.Current.GetValue(SettingsProvider.SiteRegistrationModeKey), true); }
		}

		/// <summary>
		/// A forum path (~\theme) of the folder holding the saved themes.
		/// </summary>
		public static string ThemeDirectory
		{
			get { return Settings.Current.GetValue(SettingsProvider.ThemeDirectoryKey); }
		}

		/// <summary>
		/// The ID of the theme in use; -1 is the built-in default theme.
		/// </summary>
		public static int CurrentTheme
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(SettingsProvider.CurrentThemeKey)); }
			set { Settings.Current.SetValue(SettingsProvider.CurrentThemeKey, value.ToString()); }
		}

		public static int PostsPerPage
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(SettingsProvider.PostPerPageKey)); }
		}

		public static int TopicsPerPage
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(SettingsProvider.TopicsPerPageKey)); }
		}

		public static bool NewUsersModerated
		{
			get { return Convert.ToBoolean(Settings.Current.GetValue(SettingsProvider.NewUsersModeratedKey)); }
		}

		public static int PopularPostThreshold
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(SettingsProvider.PopularPostThresholdKey)); }
		}

		public static TimeSpan NewPostThreshold
		{
			get { return TimeSpan.Parse(Settings.Current.GetValue(SettingsProvider.NewPostThresholdKey)); }
		}

		public static int AvatarWidth
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(SettingsProvider.AvatarWidthKey)); }
		}

		public static int AvatarHeight
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(SettingsProvider.AvatarHeightKey)); }
		}

		public static bool AvatarsApproved
		{
			get { return Convert.ToBoolean(Settings.Current.GetValue(SettingsProvider.AvatarApprovedKey)); }
		}

		public static double BannedWordsCacheFactor
		{
			get { return Convert.ToDouble(Settings.Current.GetValue(SettingsProvider.BannedWordsCacheFactorKey), CultureInfo.InvariantCulture); }
		}

		#endregion

		#region Instance members

		/// <summary>
		/// The absolute URLs of the forum pages, by page GUID.
		/// </summary>
		public PageCollection Pages
		{
			get { return _pages; }
		}

		/// <summary>
		/// The session length in minutes.
		/// </summary>
		public int SessionLength
		{
			get { return Convert.ToInt32(Settings.Current.GetValue(CoreSettingsProvider.SessionLengthKey)); }
		}

		/// <summary>
		/// True when the current request is for the page with that GUID.
		/// </summary>
		public bool IsInPage(string pageID)
		{
			int index = FindPage(pageID);
			if(index == -1)
				return false;

			return String.Compare(GetRequestPath(), GetPagePath(index), false, CultureInfo.InvariantCulture) == 0;
		}

		/// <summary>
		/// True when the current request is for one of the forum's pages (not for the admin,
		/// installer or resource handlers).
		/// </summary>
		public bool IsInApplication()
		{
			return FindRequestedPage() != -1;
		}

		/// <summary>
		/// Creates the handler of the requested forum page; an unknown path is a 404.
		/// </summary>
		public IHttpHandler GetPageHandler(HttpContext context)
		{
			int index = FindPage(context.Request.Url);
			if(index == -1)
				throw new HttpException(404, String.Format("The page {0} was not found.", context.Request.Path));

			return (IHttpHandler)Activator.CreateInstance((Type)_pageTable[index, 2]);
		}

		/// <summary>
		/// The absolute link of an external (linked) resource; forum paths (~\) are resolved.
		/// </summary>
		public string GetExternalLink(string url)
		{
			return Globals.UriHelper(url);
		}

		#endregion

		#region Helpers

		private static int FindPage(string pageID)
		{
			for(int i = 0; i < _pageTable.GetLength(0); i++)
			{
				if(String.Compare((string)_pageTable[i, 0], pageID, true, CultureInfo.InvariantCulture) == 0)
					return i;
			}

			return -1;
		}

		private static int FindPage(Uri url)
		{
			string path = GetPath(url);
			for(int i = 0; i < _pageTable.GetLength(0); i++)
			{
				if(path == GetPagePath(i))
					return i;
			}

			return -1;
		}

		private static int FindRequestedPage()
		{
			if(HttpContext.Current == null)
				return -1;

			return FindPage(HttpContext.Current.Request.Url);
		}

		private static string GetRequestPath()
		{
			if(HttpContext.Current == null)
				return null;

			return GetPath(HttpContext.Current.Request.Url);
		}

		/// <summary>
		/// The lower-case path of a page's absolute URL, as AdminPageFactory matches its pages.
		/// </summary>
		private static string GetPagePath(int index)
		{
			return GetPath(new Uri(Globals.UriHelper((string)_pageTable[index, 1])));
		}

		private static string GetPath(Uri url)
		{
			return url.AbsolutePath.ToLower(CultureInfo.InvariantCulture);
		}

		#endregion

		#region PageCollection

		/// <summary>
		/// The absolute URL (no query string) of each forum page, by page GUID.
		/// </summary>
		public class PageCollection
		{
			internal PageCollection()
			{
			}

			/// <summary>
			/// Null for an unknown GUID.
			/// </summary>
			public string this[string pageID]
			{
				get
				{
					int index = FindPage(pageID);
					if(index == -1)
						return null;

					return Globals.UriHelper((string)_pageTable[index, 1]);
				}
			}
		}

		#endregion
	}
}
