/*
 * Declares the admin menu categories through assembly attributes and supplies the display
 * callbacks for their items. Each callback passes its permission id to Show, which sets e.Display
 * from whether the current user holds that permission. An item is hidden unless that check passes,
 * and the check runs each time a callback is invoked.
 */
using RalbeTo.Menu;
using RalbeTo.Security;

[assembly: MenuCategory("Forums", "Manage the forums", "ef59bd61-1269-44e9-b395-4d629c2c8054", 0)]
[assembly: MenuCategory("Users", "Manage users and roles", "819a86f3-d1ae-45f9-a23a-f9ba0f78f83f", 100)]
[assembly: MenuCategory("System", "Settings and exception reports", "592d25cb-bb8b-49e3-9c86-c2406ef734da", 200)]
[assembly: MenuCategory("Contact", "Contact RalbeTo Inc.", "bc0de21b-7beb-4cf0-952b-59d2cefe0e6e", 300)]

namespace RalbeTo.Forums.Admin.Pages
{
	/// <summary>
	/// Display callbacks of the admin menu items: an item shows only to users holding the
	/// permission its page requires.
	/// </summary>
	internal sealed class AdminMenuHandler
	{
		/// <summary>
		/// Only static callbacks live here; the private constructor keeps the class from being
		/// instantiated.
		/// </summary>
		private AdminMenuHandler()
		{
		}

		private static void Show(MenuDisplayEventArgs e, string permission)
		{
			// Overwrites whatever Display held, so the same callback can both show and hide its
			// item depending on the current user.
			e.Display = User.CurrentUser.HasPermission(permission);
		}

		internal static void SettingsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "8b668062-7ae5-4129-a0e8-65a1a31967ec");
		}

		internal static void ExceptionsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "9c3adac9-bf25-4fcd-bea6-6eeb6ca3a927");
		}

		internal static void ManageForumEmails(object sender, MenuDisplayEventArgs e)
		{
			// The same permission string EmailTemplate checks before any insert, update or delete,
			// so the menu item and the template writes are gated by one permission.
			Show(e, "f8a94e9e-757b-4b59-a306-9012778e5a2d");
		}

		internal static void ManageForumPermissionsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "079b0ed7-2d07-4fd8-88b4-be93997fc1e9");
		}

		internal static void ManageForumsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "49a2560a-efe8-486d-87e3-79c8898ed59d");
		}

		internal static void ManageRolesCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "5a871fe9-dbc5-40f8-98af-405117f5c071");
		}

		internal static void ManageForumThemesCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "90bd9033-4429-428f-9627-e8229004696c");
		}

		internal static void ManageUsersCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "c78cd181-acab-4938-82ac-a8bd2134b7fa");
		}

		internal static void BannedEmailsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "dbedfccf-4502-48e3-b785-eae2f8fde715");
		}

		internal static void BannedIPsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "ccaa0506-68ee-406b-8ccb-441fd695a051");
		}

		internal static void BannedUsernamesCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "60ba25b3-b87c-42cc-906b-1b292d2f5e8a");
		}

		internal static void BannedWordsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "59450de7-36e0-4269-8f8b-6164d29fd254");
		}

		internal static void BannedExtensionsCallback(object sender, MenuDisplayEventArgs e)
		{
			Show(e, "91e87d2f-3467-44ca-8af7-4606dc2b5d0d");
		}
	}
}
