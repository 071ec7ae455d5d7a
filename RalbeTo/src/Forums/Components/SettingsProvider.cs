/*
 * Describes the forum's configurable settings, and the categories that group them, to the settings
 * system through ISettingsProvider. GetSettingsDescriptors pairs each setting GUID below with a
 * display name, help text, a default value stored as a string, the editor type used to change it,
 * and a category GUID. GetSettingsCategoryDescriptors names those categories. Both methods build
 * new arrays on every call and hold no state, and the key fields are public, so callers can use
 * the same keys.
 */
using System;

using RalbeTo.Core.Settings;
using RalbeTo.Security;
using RalbeTo.UI.SettingsUI;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// An implementation of the ISettingsProvider interface to provide
	/// system settings to the Forum Software System.
	/// </summary>
	internal class SettingsProvider : ISettingsProvider {
		/// <summary>
		/// Category keys are strings and are turned into Guid values where descriptors are built,
		/// both for the category list and for each setting's category, so the two stay matched only
		/// through these constants.
		/// </summary>
		public const string ThemeSettingsCategoryKey = 
			"0ab97e6e-19c7-46d3-ab3a-079d7c9f165a";
		public const string ForumSettingsCategoryKey =
			"8cb62d44-0eea-42e4-89ed-9831c2457237";
		public const string AvatarSettingsCategoryKey =
			"e146503c-5368-4ec3-a81c-b6b58baa5ef9";
		public const string SiteSettingsCategoryKey =
			"66049bb9-0ff1-44a9-8cf3-1033593d32ea";

		/// <summary>
		/// Keys are fixed GUIDs rather than names, so the display names in the descriptors can
		/// change without changing the key.
		/// </summary>
		public static Guid ThemeDirectoryKey = 
			new Guid("5214936c-da08-4f9e-a762-3c4f093eb241");
		public static Guid CurrentThemeKey =
			new Guid("786068be-7e49-4363-a7c0-03a048366188");
		public static Guid PostPerPageKey =
			new Guid("b75faca2-b26d-4c12-90ce-6feb5fb58413");
		public static Guid TopicsPerPageKey =
			new Guid("f46cdc99-24d1-4c27-8014-0f024d1804cb");
		public static Guid NewUsersModeratedKey =
			new Guid("31f80632-f79b-42fb-8b94-b6754bff3fdc");
		public static Guid AvatarWidthKey =
			new Guid("b36abe38-04ec-4c4a-98bf-35c33edf84f0");
		public static Guid AvatarHeightKey =
			new Guid("9dc21530-13bc-4698-b863-d6e8d825777d");
		public static Guid AvatarApprovedKey =
			new Guid("188b5fda-ef31-41b7-8c8d-34ed3f34f63d");
		public static Guid PopularPostThresholdKey = 
			new Guid("083fa9aa-9254-4654-ae90-ca15ec27a761");
		public static Guid NewPostThresholdKey =
			new Guid("b6415190-115e-40ab-abae-f2c03ff5329d");
		public static Guid BannedWordsCacheFactorKey = 
			new Guid("d36c65f7-544b-40d9-a33a-ce9ecde073c4");
		public static Guid SiteNameKey = 
			new Guid("2e6fac3a-5f94-463c-8ffc-ff20ab396e57");
		public static Guid SiteTermsOfServiceKey = 
			new Guid("7eff11a5-dca7-44d1-94d9-c39f15d1b4ee");
		public static Guid SiteAdministrativeEmailKey = 
			new Guid("bbd319b0-bb52-45a0-b42d-a05b9e449e6e");
		public static Guid SiteRegistrationModeKey =
			new Guid("cc44e866-582a-4f7d-97c9-800a32586205");

		/// <summary>
		/// Holds no instance state; every member reads only constants and static fields.
		/// </summary>
		public SettingsProvider() {
			// nothing to do in constructor.
		}

		#region ISettingsProvider Members

		/// <summary>
		/// Defaults are strings that the editor type must parse: TimeSpan.FromHours(6).ToString()
		/// gives "06:00:00", bool.FalseString and bool.TrueString give "False" and "True", and
		/// UserSignUpMode.Open.ToString() gives "Open". The "~\\theme" literal is the string
		/// ~\theme with one backslash.
		/// </summary>
		public SettingsDescriptor[] GetSettingsDescriptors() {
			// Fifteen descriptors, in the order returned: two theme, five forum and three avatar
			// settings, then banned words units, then four site settings. The banned words setting
			// takes its category from an inline GUID instead of one of the four constants.
			return new SettingsDescriptor[] {
					new SettingsDescriptor(
						ThemeDirectoryKey, 
						"Theme Directory",
						"Contains all of the your site's themes.",
						"~\\theme",
						typeof(DirectoryEditor),
						new Guid(ThemeSettingsCategoryKey)),
					new SettingsDescriptor(
						CurrentThemeKey,
						"Current Theme",
						"The Current Theme",
						"-1",
						typeof(ThemeEditor),
						new Guid(ThemeSettingsCategoryKey)),
					new SettingsDescriptor(
						PostPerPageKey,
						"Posts Per Page",
						"The number of posts shown per page of a topic.",
						"15",
						typeof(PostiveIntegerEditor),
						new Guid(ForumSettingsCategoryKey)),
					new SettingsDescriptor(
						TopicsPerPageKey,
						"Topics Per Page",
						"The number of topics shown before paging is invoked.",
						"25",
						typeof(PostiveIntegerEditor),
						new Guid(ForumSettingsCategoryKey)),
					new SettingsDescriptor(
						NewUsersModeratedKey,
						"New Users Are Moderated",
						"Whether new users' posts are automatically moderated.",
						bool.FalseString,
						typeof(BooleanEditor),
						new Guid(ForumSettingsCategoryKey)),
					new SettingsDescriptor(
						PopularPostThresholdKey,
						"Popular Post Threshold",
						"The minimum number of view a post must have for the 'popular' icon flag on topics.",
						"25",
						typeof(PostiveIntegerEditor),
						new Guid(ForumSettingsCategoryKey)),
					new SettingsDescriptor(
						NewPostThresholdKey,
						"New Post Threshold",
						"How new does a post have to be to receive the 'new' icon flag.",
						TimeSpan.FromHours(6).ToString(),
						typeof(TimeSpanEditor),
						new Guid(ForumSettingsCategoryKey)),
					new SettingsDescriptor(
						AvatarWidthKey,
						"Avatar Width",
						"The width in pixels of user avatars.",
						"80",
						typeof(PostiveIntegerEditor),
						new Guid(AvatarSettingsCategoryKey)),
					new SettingsDescriptor(
						AvatarHeightKey,
						"Avatar Height",
						"The height in pixels of user avatars.",
						"80",
						typeof(PostiveIntegerEditor),
						new Guid(AvatarSettingsCategoryKey)),
					new SettingsDescriptor(
						AvatarApprovedKey,
						"Avatars are Preapproved",
						"Whether avatars are preapproved or liable for moderation.",
						bool.TrueString,
						typeof(BooleanEditor),
						new Guid(AvatarSettingsCategoryKey)),
					new SettingsDescriptor(
						BannedWordsCacheFactorKey,
						"Banned Words Units",
						"A word that is similar too or contains any word on the banned " +
						"words list.  One unit is equal to one character.",
						"20",
						typeof(PostiveIntegerEditor),
						new Guid("b20994b3-55e7-4ae2-9547-2965020735c7")),
					new SettingsDescriptor(
						SiteNameKey,
						"Name",
						"Your site's name.",
						"YourSite",
						typeof(TextEditor),
						new Guid(SiteSettingsCategoryKey)),
					new SettingsDescriptor(
						SiteTermsOfServiceKey,
						"Terms of Service",
						"The agreement all newly registered users must abide by when using your site.",
						string.Empty,
						typeof(MultiTextEditor),
						new Guid(SiteSettingsCategoryKey)),
					new SettingsDescriptor(
						SiteAdministrativeEmailKey,
						"Administrative Email",
						"The address that emails from your site originate from.",
						"noreply@yoursite.com",
						typeof(TextEditor),
						new Guid(SiteSettingsCategoryKey)),
					new SettingsDescriptor(
						SiteRegistrationModeKey,
						"Registration Mode",
						"The sign up mode for your site.",
						UserSignUpMode.Open.ToString(),
						typeof(UserSignUpModeEditor),
						new Guid(SiteSettingsCategoryKey))};
		}

		/// <summary>
		/// Returns one descriptor per category constant, four in all, each keyed by the same Guid
		/// conversion used for settings, so a setting's category GUID equals its category's key.
		/// </summary>
		public SettingsCategoryDescriptor[] GetSettingsCategoryDescriptors() {
			return new SettingsCategoryDescriptor[] {
					new SettingsCategoryDescriptor(
						new Guid(ThemeSettingsCategoryKey),
						"Theme Settings",
						"This category handles all the various aspects of your forums theme."),
					new SettingsCategoryDescriptor(
						new Guid(ForumSettingsCategoryKey),
						"Forum Settings",
						"This category handles all the various aspects of your forums."),
					new SettingsCategoryDescriptor(
						new Guid(AvatarSettingsCategoryKey),
						"Avatar Settings",
						"This category handles the various aspects of users' avatars."),
					new SettingsCategoryDescriptor(
						new Guid(SiteSettingsCategoryKey),
						"Site Settings",
						"This category contains basic information about your site.")};
		}

		#endregion
	}
}
