using System.Text;
using System.Resources;

namespace RalbeTo
{
	/// <summary>
	/// Provides access to internal strings.
	/// </summary>
	/// <remarks>
	/// These strings will be used when a nicer string is not provided via a user-defined resource manager.
	/// </remarks>
	internal class InternalRM
	{
		public const string Yes = "Yes";
		public const string No = "No";
		public const string Create = "Create";
		public const string Edit = "Edit";
		public const string Delete = "Delete";
		public const string Save = "Save";
		public const string Cancel = "Cancel";


		// Prevent instantiation by other classes
		private InternalRM()
		{
		}
		

		private static ResourceManager GetRM()
		{
			if(_rm == null)
				_rm = new ResourceManager(typeof(InternalRM));

			return _rm;
		}

		public static string GetString(string key, params object[] args)
		{
			return string.Format(GetString(key), args);
		}

		public static string GetString(string key)
		{
			string ret = GetRM().GetString(key);
			
			if(ret == null)
				return key;

			return ret;
		}

		private static ResourceManager _rm = null;
	}
}
