/*
 * Case-insensitive parameter dictionary for templates that falls back to ResolveUnknownParameter
 * for missing keys and caches the non-null results. Explicit values are kept apart from cached
 * ones, and enumeration, Count, Keys, Values and Contains see only the explicit values.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace RalbeTo.Components.Theme
{
	/// <summary>
	/// A dictionary object that is for templating.
	/// </summary>
	public class TemplateParameterSet : IDictionary
	{
		readonly HybridDictionary _parameters = new HybridDictionary(true);
		/// <summary>
		/// Holds resolved values, so ResolveUnknownParameter runs at most once per key unless it
		/// returns null.
		/// </summary>
		readonly HybridDictionary _external = new HybridDictionary(true);

		public TemplateParameterSet()
		{ }
			
		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool IsFixedSize
		{
			get { return false; }
		}
		
		public IDictionaryEnumerator GetEnumerator()
		{
			return (_parameters as IDictionary).GetEnumerator();
		}
		
		public bool IsSynchronized
		{
			get { return _parameters.IsSynchronized; }
		}

		public int Count
		{
			get { return _parameters.Count; }
		}

		public object SyncRoot
		{
			get { return _parameters.SyncRoot; }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return (_parameters as IEnumerable).GetEnumerator();
		}

		public void Clear()
		{
			_parameters.Clear();
			_external.Clear();
		}

		public ICollection Values
		{
			get { return _parameters.Values; }
		}
		
		public ICollection Keys
		{
			get { return _parameters.Keys; }
		}

		public void CopyTo(Array array, int index)
		{
			_parameters.CopyTo(array, index);
		}

		public bool Contains(object key)
		{
			if (!(key is string)) {
				throw new ArgumentException("key must be a string", "key");
			}

			return _parameters.Contains(key);
		}

		public object this[object key]
		{
			get
			{
				if (!(key is string)) {
					throw new ArgumentException("key must be a string", "key");
				}

				// A resolved key reads like a stored one but still makes Contains return false.
				return Get(key as string);
			}

			set
			{
				if (!(key is string)) {
					throw new ArgumentException("key must be a string", "key");
				}

				// Setting leaves a cached value in place, but Get checks explicit values first, so
				// the new value wins.
				_parameters[key] = value;
			}
		}

		private object Get(string key)
		{
			if (_parameters.Contains(key)) {
				return _parameters[key];
			} else if (_external.Contains(key)) {
				return _external[key];
			} else {
				// Attempt to resolve unknown parameter
				object ret = ResolveUnknownParameter(key);
				if (ret != null) {
					_external[key] = ret;
				}

				return ret;
			}
		}
		
		/// <summary>
		/// Override point for supplying values on demand; the base returns null, leaving unknown
		/// keys null.
		/// </summary>
		protected virtual object ResolveUnknownParameter(string key)
		{
			return null;
		}

		public void Remove(object key)
		{
			if (!(key is string)) {
				throw new ArgumentException("key must be a string", "key");
			}

			_parameters.Remove(key);
			_external.Remove(key);
		}

		public void Add(object key, object value)
		{
			if (!(key is string)) {
				throw new ArgumentException("key must be a string", "key");
			}

			// A cached resolved value is dropped so it cannot reappear after this key is later
			// removed.
			if (_external.Contains(key)) {
				_external.Remove(key);
			}

			_parameters.Add(key, value);
		}
	}
}
