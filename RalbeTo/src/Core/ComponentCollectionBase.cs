/*
 * Base for component collections. IsValid is true only when every item, cast to ComponentBase, is
 * valid, and an empty collection counts as valid. Clone deep-copies by binary-serializing and
 * deserializing the whole collection.
 */
using System;
using System.Collections;
using RalbeTo.Core;

namespace RalbeTo.Core
{
	/// <summary>
	/// Summary description for ComponentCollectionBase.
	/// </summary>
	[Serializable]
	public abstract class ComponentCollectionBase: CollectionBase, ICloneable
	{
		protected ComponentCollectionBase ()
		{

		}
		public bool IsValid
		{
			get
			{
				foreach(ComponentBase cb in this)
				{
					if(!cb.IsValid) return false;
				}
				return true;
			}
		}

		#region ICloneable Members

		public object Clone()
		{
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter cp =
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			cp.Serialize(ms, this);
			ms.Position = 0;
			return cp.Deserialize(ms);
		}
		#endregion
	}
}
