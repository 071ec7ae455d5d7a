using System;
using RalbeTo.Core.Settings;

namespace RalbeTo
{
	/// <summary>
	/// Typed access to the application-wide settings of <see cref="CoreSettingsProvider"/>.
	/// </summary>
	internal class Application
	{
		private Application()
		{
		}

		#region Settings

		/// <summary>
		/// Gets the number of seconds in one caching unit.
		/// </summary>
		public static double CacheFactor
		{
			get
			{
				return Convert.ToDouble(Settings.Current.GetValue(CoreSettingsProvider.CacheFactorKey));
			}
		}

		/// <summary>
		/// Gets the number of caching units the banned IP list is kept for.
		/// </summary>
		public static double BannedIPCacheFactor
		{
			get
			{
				return Convert.ToDouble(Settings.Current.GetValue(CoreSettingsProvider.BannedIPCacheFactorKey));
			}
		}

		/// <summary>
		/// Gets the default number of rows on a page.
		/// </summary>
		public static int DefaultPageSize
		{
			get
			{
				return Convert.ToInt32(Settings.Current.GetValue(CoreSettingsProvider.DefaultPageSize));
			}
		}

		/// <summary>
		/// Gets the quality (0 to 100) JPEG images are saved with.
		/// </summary>
		public static long JpegImageQuality
		{
			get
			{
				return Convert.ToInt64(Settings.Current.GetValue(CoreSettingsProvider.JpegQualityKey));
			}
		}

		/// <summary>
		/// Gets the SMTP server the email queue sends through.
		/// </summary>
		public static string SmtpServer
		{
			get
			{
				return Settings.Current.GetValue(CoreSettingsProvider.SmtpServerKey);
			}
		}

		#endregion
	}
}
