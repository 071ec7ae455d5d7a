/*
 * Holds selected columns of one data-reader row in a case-insensitive dictionary. Subclasses list
 * column names in DataKeys, and LoadFromReader copies each named value from the reader's current
 * row.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using RalbeTo.Core;

namespace RalbeTo.Core
{
	/// <summary>
	/// Represents a collection of a single IDataReader.
	/// </summary>
	[Serializable]
	public abstract class ReadOnlyDataList
	{
		public ReadOnlyDataList ()
		{
		}
		protected IDictionary InnerDictionary
		{
			get
			{
				return this._innerStore;
			}
		}

		abstract protected string[] DataKeys{ get; }
		private HybridDictionary _innerStore = new HybridDictionary(true);

		protected virtual void LoadFromReader(IDataReader reader)
		{
			foreach(string key in DataKeys)
			{
				InnerDictionary[key] = reader[ key ];
			}
		}
	}
}
