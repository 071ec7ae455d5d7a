/*
 * Wraps a single ASP.NET cache store behind static methods for storing, reading and removing
 * objects by string key. The store is chosen once, when the class is first used, and every method
 * then works on that same instance. Inserts skip null objects. Expiry is either never or a number
 * of seconds scaled by the application-wide cache factor. Clear removes every key that starts with
 * a given prefix.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.Caching;
using RalbeTo.Components;

namespace RalbeTo {
	/// <summary>
	/// This class is used to interact with the Cache facility of the ASP.NET application.
	/// </summary>
	internal class Cache {

		#region Declarations
		/// <summary>
		/// The one cache store shared by all methods; the static constructor sets it once and
		/// nothing changes it afterwards.
		/// </summary>
		private static readonly System.Web.Caching.Cache _cache;
		#endregion

		#region Constructors

		/// <summary>
		/// Nobody can instantiate us...but ourself.
		/// </summary>
		private Cache() {
		}

		/// <summary>
		/// This constructor initializes the cache.
		/// </summary>
		static Cache() {
			// Init
			HttpContext context	= HttpContext.Current;
			// Inside a request the context's cache is used; with no current request, for example
			// on a timer or worker thread, the runtime's cache is taken so the class still works.
			if(context != null) {
				Cache._cache	= context.Cache;
			} else {
				Cache._cache	= HttpRuntime.Cache;
			}
		}
		#endregion

		#region Methods - Public

		/// <summary>
		/// This method is used to remove an item from the cache.
		/// </summary>
		/// <param name="key">The key that identifies the item to remove.</param>
		public static void Remove(string key) {
			Cache._cache.Remove(key);
		}

		/// <summary>
		/// This method is used to insert an object into the cache.
		/// </summary>
		/// <param name="key">The key that identifies the new cache item.</param>
		/// <param name="obj">The object to cache.</param>
		/// <param name="depend">A dependency item.</param>
		/// <param name="factor">A caching factor.</param>
		public static void Insert(string key, object obj, CacheDependency depend, double factor) {
			// Null objects are never stored, so for them the call does nothing.
			if(obj != null) {
				// Expiry is absolute: now plus factor times Application.CacheFactor seconds. For
				// example, factor 2 with a cache factor of 30 keeps the item for 60 seconds. No
				// sliding expiry is used.
				Cache._cache.Insert(key, obj, depend, DateTime.Now.AddSeconds(factor * Application.CacheFactor), TimeSpan.Zero, CacheItemPriority.Normal, null);
			}
		}

		/// <summary>
		/// This method is used to insert an object into the cache.
		/// </summary>
		/// <param name="key">The key that identifies the new cache item.</param>
		/// <param name="obj">The object to cache.</param>
		/// <param name="depend">A dependency item.</param>
		public static void Insert(string key, object obj, CacheDependency depend) {
			if(obj != null) {
				// DateTime.MaxValue gives the item no time-based expiry, so it leaves only when
				// the dependency changes, it is removed, or the cache drops it.
				Cache._cache.Insert(key, obj, depend, DateTime.MaxValue, TimeSpan.Zero, CacheItemPriority.Normal, null);
			}
		}

		/// <summary>
		/// This method is used to insert an object into the cache.
		/// </summary>
		/// <param name="key">The key that identifies the new cache item.</param>
		/// <param name="obj">The object to cache.</param>
		/// <param name="factor">A caching factor.</param>
		public static object Insert(string key, object obj, double factor) {
			if(obj != null) {
				Cache._cache.Insert(key, obj, null, DateTime.Now.AddSeconds(factor * Application.CacheFactor), TimeSpan.Zero, CacheItemPriority.Normal, null);
			}
			// The object is returned whether or not it was stored, so a caller can cache a freshly
			// loaded value and use it in one expression.
			return obj;
		}

		/// <summary>
		/// This method is used to insert an object into the cache.
		/// </summary>
		/// <param name="key">The key that identifies the new cache item.</param>
		/// <param name="obj">The object to cache.</param>
		public static void Insert(string key, object obj) {
			if(obj != null) {
				Cache._cache.Insert(key, obj, null, DateTime.MaxValue, TimeSpan.Zero, CacheItemPriority.Normal, null);
			}
		}

		/// <summary>
		/// This method is used to get an object out of cache.
		/// </summary>
		/// <param name="key">The key that identifies the desired cache item.</param>
		/// <returns>The cached object or null if the object is not in cache.</returns>
		public static object Get(string key) {
			// Returns null for a missing or expired key, so callers must test for null before
			// using the result.
			return Cache._cache[key];
		}

		/// <summary>
		/// This method is used to remove items from the cache that start with the same value.
		/// </summary>
		/// <param name="startsWith">The string that the keys start with.</param>
		public static void Clear(string startsWith) {
			// Matching keys are gathered first and removed only after the enumeration has
			// finished.
			StringCollection keys	= new StringCollection();
			// The lock serialises concurrent Clear calls; Insert, Get and Remove don't take it.
			lock(_cache) {
				System.Collections.IDictionaryEnumerator enumerator	= Cache._cache.GetEnumerator();
				while(enumerator.MoveNext()) {
					// The prefix test uses String.StartsWith with its default, culture-sensitive
					// comparison.
					if(enumerator.Key.ToString().StartsWith(startsWith)) {
						keys.Add(enumerator.Key.ToString());
					}
				}
				foreach(string key in keys) {
					Cache._cache.Remove(key);
				}
			}
		}
		#endregion
	}
}
