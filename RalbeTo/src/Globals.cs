using System;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.IO;
using System.Reflection;
using System.Web;
using System.Configuration;
using System.Security.Cryptography;

// For external configuration
[assembly: AssemblyConfigurationAttribute(
	  "Debug: " +
#if DEBUG			//when using the debug block in the config file
		"True"
#else
		"False"
#endif

	  + "; Webfarm: " +
#if WEBFARM        //when using the webfarm block in the config file
		"True"
#else
		"False"
#endif
)]
namespace RalbeTo
{
	/// <summary>
	/// This class is used as a helper in making formatting decisions.
	/// </summary>
	public class Globals
	{
		#region Constant Declarations

		const long Poly = 1207959552;

		#endregion

		#region Constructor
		/// <summary>
		/// Returns an instance of the Globals class.
		/// </summary>
		private Globals()
		{
		}

		#endregion

		#region Global Functions

		internal static Assembly[] GetLinkedAssemblies()
		{
			Assembly[] ass = new Assembly[1];
			ass[0] = typeof(Globals).Assembly;

			return ass;
		}


		internal static string ModifyQueryValue(string uri, string key, string newValue)
		{
			System.UriBuilder builder = new UriBuilder(uri);

			if(builder.Query == null || builder.Query == string.Empty)
			{
				builder.Query = string.Format("{0}={1}", key, newValue);
				return builder.ToString();
			}

			string query = builder.Query.Remove(0, 1);
			string[] pieces = query.Split('&');
			bool found = false;

			for(int i = 0; i < pieces.Length; i++)
			{
				string[] split = pieces[i].Split('=');
				if(split.Length == 2 && string.Compare(split[0], key, true) == 0)
				{
					if(newValue == string.Empty)
						pieces[i] = string.Empty;
					else
						pieces[i] = string.Format("{0}={1}", key, newValue);

					found = true;
				}
			}

			if(!found && newValue != null && newValue != string.Empty)
			{
				builder.Query = builder.Query.Remove(0, 1) + string.Format("&{0}={1}", key, newValue);
			}
			else if(found)
			{
				ArrayList set = new ArrayList();
				for(int i = 0; i < pieces.Length; i++)
					if(pieces[i] != null && pieces[i] != string.Empty)
						set.Add(pieces[i]);

				builder.Query = string.Join("&", (string[])set.ToArray(typeof(string)));
			}

			return builder.ToString();
		}


		/// <summary>
		/// Constant to use for prefixing "url" values in the web.config.
		/// </summary>
		protected static string HostBase
		{
			get
			{
				string hostValue = System.Configuration.ConfigurationSettings.AppSettings["URLHost:RalbeTo.Forums"];
				if(hostValue != null && hostValue.Trim().Length == 0)
					hostValue = null;

				return hostValue;
			}
		}


		/// <summary>
		/// Constant to use for prefixing "url" values in the web.config.
		/// </summary>
		protected static string DirBase
		{
			get
			{
				string dirValue = System.Configuration.ConfigurationSettings.AppSettings["DirBase:RalbeTo.Forums"];
				if(dirValue != null && dirValue.Trim().Length == 0)
					dirValue = null;

				return dirValue;
			}
		}


		/// <summary>
		/// Gets an absolute URI from a forum path.
		/// </summary>
		/// <param name="path">A forum path (ie. ~\\Administration\\)</param>
		/// <returns>An absolute URI.</returns>
		/// <remarks>
		/// This method is meant to create absolute uris from forum paths.
		/// </remarks>
		public static string UriHelper(string path)
		{
			if(path.StartsWith("~\\"))
			{
				string host = HostBase;
				string dirBase = DirBase;

				if(HttpContext.Current != null)
				{
					if(host == null)
						host = HttpContext.Current.Request.Url.Host;

					System.UriBuilder ubInstance = new System.UriBuilder(HttpContext.Current.Request.Url.Scheme, host);

					if(dirBase == null)
						dirBase = HttpContext.Current.Request.ApplicationPath;

					ubInstance.Path = Path.Combine(dirBase, path.Substring(2).Replace('\\', '/'));
					ubInstance.Query = string.Empty;
					return ubInstance.ToString();
				}

				if(host == null)
					host = "localhost";

				UriBuilder builder = new UriBuilder(Uri.UriSchemeHttp, host);
				if(dirBase == null)
					dirBase = Environment.CurrentDirectory;

				builder.Path = Path.Combine(dirBase, path.Substring(2).Replace('\\', '/'));
				return builder.ToString();
			}

			return path;
		}


		/// <summary>
		/// Gets a file system path from a forum path.
		/// </summary>
		/// <param name="path">A forum path (ie. ~\\Administration\\)</param>
		/// <returns>A file system path.</returns>
		/// <remarks>
		/// This method is meant to create file system paths from forum paths.
		/// </remarks>
		public static string PathHelper(string path)
		{
			if(path.StartsWith("~\\"))
			{
				string dirBase = DirBase;
				if(dirBase == null)
					dirBase = HttpContext.Current.Request.PhysicalApplicationPath;
				else
					dirBase = Path.Combine(HttpContext.Current.Request.PhysicalApplicationPath, dirBase);

				return Path.Combine(dirBase, path.Substring(2).Replace('\\', Path.DirectorySeparatorChar));
			}

			return path;
		}

		#endregion

		


		#region Alternate Hashing

		internal static int AlternateHash(string str)
		{
			return (int)GetAltHash(str);
		}

		private static uint[] CrcTable = null;

		private static void CRCInit()
		{
			// Filled before it is published, so a concurrent first call never hashes with a half-built table.
			uint[] table = new uint[128];

			for(int i = 0; i < 128; i++)
			{
				int j;
				long CRC = 0;

				for(j = 6; j >= 0; j--)
				{
					if((i & (1 << j)) != 0)
						CRC = CRC ^ (Poly >> j);
				}

				table[i] = (uint) CRC;
			}
			CrcTable = table;
		}

		private static uint GetAltHash(object obj)
		{
			string str = obj.ToString();
			uint hash = 0;

			if(CrcTable == null)
				CRCInit();

			for(int i = 0; i < str.Length; i++)
				hash = (hash >> 7) ^ CrcTable[(hash ^ str[i]) & 0x7F];

			return hash;
		}		

		#endregion
			
		#region Update Support

		public static string GetUpdateURL()
		{
			return string.Format("http://www.vendor.example/forums/checkupdate.aspx?v={0}&l={1}",
				HttpUtility.UrlEncode(Settings.CurrentVersion),
				HttpUtility.UrlEncode(GetLicenseHash()));
		}


		public static string GetLicenseHash()
		{
			SHA1Managed instance = new SHA1Managed();
			byte[] data = instance.ComputeHash(System.Text.Encoding.Default.GetBytes(Settings.Current.License.Key == null ? string.Empty : Settings.Current.License.Key));

			StringBuilder builder = new StringBuilder(data.Length * 2);
			foreach(byte b in data)
				builder.AppendFormat("{0:X}", b);

			return builder.ToString();
		}

		#endregion
	}
}
