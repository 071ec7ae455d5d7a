/*
 * Keeps one state object per request in HttpContext.Items under a fixed key. Init creates it and
 * Current reads it back; Data is a Hashtable created on first use that holds the invalid
 * components, the signed-in user and the layout provider. A separate dictionary travels between
 * requests in a hidden form field: LoadViewstate reads it from the posted form and SaveViewstate
 * writes it into the page, so Init must run before either. The static SignIn and SignOut set or
 * clear the forms authentication cookie and the user stored in Current.Data. The formatting
 * helpers shift UTC times into the current user's time zone and render dates, times and byte
 * counts.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Security;

using RalbeTo.Components;
using RalbeTo.Security;
using RalbeTo.Components.Theme;
using RalbeTo.Core;

namespace RalbeTo
{
	/// <summary>
	/// Holds the state for the current request.
	/// </summary>
	internal class Context
	{
		/// <summary>
		/// HttpContext.Items lasts for one request only, so each request sees only the instance
		/// that Init stored during that request.
		/// </summary>
		private const string contextKey = "b902cdf9-aa70-4412-8d1c-11e4b1ebc620";
		/// <summary>
		/// Serves as both the hidden field name and the LosFormatter key string. LoadViewstate and
		/// SaveViewstate must use the same value, or the posted field is not found or does not
		/// decode.
		/// </summary>
		private const string _viewstateKey = "__sd__viewstate";
		/// <summary>
		/// This key goes into Data, not into HttpContext.Items.
		/// </summary>
		private const string layoutProviderKey = "56886ca4-3a52-4872-8b5b-99d3ba79034a";

		/// <summary>
		/// Starts empty, so SaveViewstate still writes a valid field when nothing was posted.
		/// LoadViewstate replaces the whole table rather than merging into it.
		/// </summary>
		private Hashtable _internalViewstate = new Hashtable();
		/// <summary>
		/// Stays null until Data is first read.
		/// </summary>
		private Hashtable _items = null;

		/// <summary>
		/// Constructor. Protected to prevent external access.
		/// </summary>
		protected Context()
		{
		}


		/// <summary>
		/// Initialize the Context object for the current <see cref="HttpContext"/>
		/// object.
		/// </summary>
		/// <remarks>
		/// This should only be called by the RalbeTo.Forums.ForumModule class just once per request.
		/// </remarks>
		public static void Init()
		{
			// Replaces any instance already stored for this request, which drops its Data and
			// viewstate.
			Context.Current = new Context();
		}


		/// <summary>
		/// Gets the current Context object.
		/// </summary>
		static public Context Current
		{
			get
			{
				// Outside a request, such as on a background thread, there is no HttpContext, so
				// callers get null and must check for it.
				if(HttpContext.Current == null)
					return null;

				// The as cast yields null when Init has not yet run for this request.
				return HttpContext.Current.Items[contextKey] as Context;
			}

			set
			{
				// There is no check for a missing HttpContext here, so calling Init outside a
				// request throws NullReferenceException.
				HttpContext.Current.Items[contextKey] = value;
			}
		}


		/// <summary>
		/// Returns the internal viewstate object.
		/// </summary>
		public virtual IDictionary InternalViewstate
		{
			get
			{
				// Returns the live table, so any change a caller makes is what SaveViewstate later
				// serializes.
				return _internalViewstate;
			}
		}


		/// <summary>
		/// Loads the viewstate from the current request.
		/// </summary>
		public void LoadViewstate()
		{
			try
			{
				// When no field was posted, such as on a first GET, the empty table is kept.
				if(HttpContext.Current.Request[_viewstateKey] == null)
					return;

				// Uses the same MAC setting and key string as SaveViewstate, so a string written
				// there decodes here.
				LosFormatter formatter = new LosFormatter(true, _viewstateKey);
				// If decoding or the Hashtable cast fails, the empty catch leaves the previous
				// table in place.
				_internalViewstate = (Hashtable)formatter.Deserialize(HttpContext.Current.Request[_viewstateKey]);
			}
			catch
			{
			}
		}


		/// <summary>
		/// Saves the viewstate for the current request.
		/// </summary>
		public void SaveViewstate()
		{
			// Only Page handlers can register hidden fields, so other handlers skip saving.
			Page page = HttpContext.Current.Handler as Page;
			if(page == null)
				return;

			LosFormatter formatter = new LosFormatter(true, _viewstateKey);
			StringWriter viewstateString = new StringWriter();
			// The whole table is serialized, so every value stored in it must be one that
			// LosFormatter can serialize.
			formatter.Serialize(viewstateString, _internalViewstate);

			// The field is posted back on the next request under the same name, where
			// LoadViewstate reads it. It must be registered before rendering, which is why it runs
			// from the page's PreRender.
			page.RegisterHiddenField(_viewstateKey, viewstateString.ToString());

			viewstateString.Close();
		}


		#region Component Issues support

		/// <summary>
		/// Gets a boolean stating whether or not the components are all properly loaded.
		/// </summary>
		public bool AreComponentsValid
		{
			get
			{
				// Only AddInvalidComponent adds this key, so its presence means at least one
				// component failed.
				return !Data.Contains("invalidComponents");
			}
		}


		/// <summary>
		/// Gets the collecton of componets that failed to initialize.
		/// </summary>
		public IEnumerable GetInvalidComponents()
		{
			// Returns null when no component has been added.
			return Data["invalidComponents"] as IEnumerable;
		}


		/// <summary>
		/// Adds a component to the list of invalid components.
		/// </summary>
		/// <param name="component">The component which failed to validate.</param>
		public void AddInvalidComponent(ComponentBase component)
		{
			// The cast throws InvalidCastException if anything other than an ArrayList was stored
			// under this key.
			ArrayList components = (ArrayList)Data["invalidComponents"];
			if(components == null)
				components = new ArrayList();

			components.Add(component);
			// Writing the list back matters the first time, when the list was just created and is
			// not yet in Data.
			Data["invalidComponents"] = components;
		}

		#endregion


		#region SignIn / SignOut support

		/// <summary>
		/// Signs in the specified user.
		/// </summary>
		/// <param name="username">The username of the user.</param>
		/// <param name="password">The clear-text password of the user.</param>
		/// <param name="persist">True to use a permament cookie, false to use a session-based cookie.</param>
		/// <returns>True if the user was signed in, false otherwise.</returns>
		public static bool SignIn(string username, string password, bool persist)
		{
			// Passes true, so the credentials are always checked on this overload.
			return SignIn(username, password, persist, true);
		}


		/// <summary>
		/// Signs in the specified user.
		/// </summary>
		/// <param name="username">The username of the user.</param>
		/// <param name="password">The clear-text password of the user.</param>
		/// <param name="persist">True to use a permament cookie, false to use a session-based cookie.</param>
		/// <param name="checkValid">True to validate that the given credientals are valid.</param>
		/// <returns>True if the user was signed in, false otherwise.</returns>
		public static bool SignIn(string username, string password, bool persist, bool checkValid)
		{
			// With checkValid false the lookup is skipped and LoadUser runs whatever the
			// credentials are. A lookup that returns Settings.Current.NullIntID means no active
			// user matched.
			if(!checkValid || User.FindActiveIDByUsernamePassword(username, password) != Settings.Current.NullIntID)
			{
				User user = User.LoadUser(username, password);
				// The cookie stores the user's ID as a string, not the username.
				FormsAuthentication.SetAuthCookie(user.ID.ToString(), persist);

				// Set their login date
				user.SetLoggedInNow();
				
				
				// Needs Current to be non-null, that is, Init must have run for this request, or
				// this line throws NullReferenceException.
				Current.Data["__sd__currentUser"] = user;
				return true;
			}
			else
			{
				return false;
			}
		}


		/// <summary>
		/// Signs out the currently logged in user.
		/// </summary>
		public static void SignOut()
		{
			try
			{
				// Any exception from FormsAuthentication.SignOut is swallowed, so the stored user
				// below is still cleared.
				FormsAuthentication.SignOut();
			}
			catch
			{
			}
			
			// Stores null under the key instead of removing it.
			Current.Data["__sd__currentUser"] = null;
		}

		#endregion


		#region DataStore support
			
		/// <summary>
		/// Gets the internal dictionary for the context.
		/// </summary>
		public IDictionary Data
		{
			get
			{
				// Created lazily on first access.
				if(_items == null)
					_items = new Hashtable();

				return _items;
			}
		}

		#endregion


		#region Layout Provider

		/// <summary>
		/// Gets or sets the <see cref="ILayoutProvider"/> object to use for the current request.
		/// </summary>
		public ILayoutProvider LayoutProvider
		{
			get
			{
				// Yields null if nothing was set or the stored value is not an ILayoutProvider.
				return Data[layoutProviderKey] as ILayoutProvider;
			}

			set
			{
				Data[layoutProviderKey] = value;
			}
		}

		#endregion


		#region String Formatting

		/// <summary>
		/// Formats the given date for the current user.
		/// </summary>
		/// <param name="dateTime">The date to format in UTC time.</param>
		/// <returns>A string with the resulting date.</returns>
		public string FormatDate(DateTime dateTime)
		{
			string dateFormat = User.CurrentUser.DateFormat;

			// The current time is shifted by the same offset as dateTime, so the Today and
			// Yesterday checks compare two times on the same local clock. For example, with an
			// offset of -5, 03:00 UTC on day 10 becomes 22:00 local on day 9.
			DateTime now = DateTime.UtcNow + TimeSpan.FromHours(
				(double) TimeZones.GetUtcOffset(
					User.CurrentUser.TimeZoneID,
					TimeZones.IsDaylightSavings(User.CurrentUser.TimeZoneID)));

			// The offset is recomputed here with the daylight-saving state at the time of this
			// call, not the state at the stored date.
			dateTime += TimeSpan.FromHours(
				(double) TimeZones.GetUtcOffset(
					User.CurrentUser.TimeZoneID,
					TimeZones.IsDaylightSavings(User.CurrentUser.TimeZoneID)));

			// The year must match too, because the same day-of-year recurs every year.
			if(dateTime.DayOfYear == now.DayOfYear && dateTime.Year == now.Year)
				return "Today";

			// The check compares against the day before now, including its year, so a date of 31
			// December still counts as yesterday when now is 1 January.
			if(dateTime.DayOfYear == now.AddDays(-1d).DayOfYear)
				if(dateTime.Year == now.AddDays(-1d).Year)
					return "Yesterday";

			// Any other date uses the user's own format string.
			return dateTime.ToString(dateFormat);
		}


		/// <summary>
		/// Formats the time portion of the given date for the current user.
		/// </summary>
		/// <param name="dateTime">The date to format in UTC time.</param>
		/// <returns>A string with the resulting time.</returns>
		public string FormatTime(DateTime dateTime)
		{
			// Applies the same time-zone shift as FormatDate but never substitutes Today or
			// Yesterday.
			dateTime += TimeSpan.FromHours(
				(double) TimeZones.GetUtcOffset(
					User.CurrentUser.TimeZoneID,
					TimeZones.IsDaylightSavings(User.CurrentUser.TimeZoneID)));

			string timeFormat = User.CurrentUser.TimeFormat;
			return dateTime.ToString(timeFormat);
		}


		/// <summary>
		/// Formats the given file size.
		/// </summary>
		/// <param name="size">The size of the file.</param>
		/// <returns>A string with the formatted size.</returns>
		public string FormatSize(long size)
		{
			// Below 1024 bytes the count is shown whole and pluralised unless it is exactly 1, so
			// 1 gives "1 Byte" and 0 gives "0 Bytes".
			if(size < 1024)
				return String.Format("{0:###,##0} Byte{1}",
					size,
					(size != 1 ? "s" : ""));

			// Below 1,048,576 bytes the size is shown in KB with up to two decimals, so 1536 gives
			// "1.5 KB". Separators follow the current culture.
			if(size < 1024 * 1024)
				return String.Format("{0:###,##0.##} KB", size / 1024.0);

			// Everything larger stays in MB with no GB step, so 3,145,728 gives "3 MB" and 2 GiB
			// gives "2,048 MB".
			return String.Format("{0:###,##0.##} MB", size / 1048576.0);
		}


		/// <summary>
		/// Formats the given user agent string.
		/// </summary>
		/// <param name="userAgent">The user agent string to format.</param>
		/// <returns>The resultant string.</returns>
		public string FormatUserAgent(string userAgent)
		{
			// Returns the input unchanged.
			return userAgent;
		}

		#endregion
	}
}
