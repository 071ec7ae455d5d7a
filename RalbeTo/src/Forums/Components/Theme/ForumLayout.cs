using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using RalbeTo.Components.Theme;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// A layout of a forum theme (SD_Forum__Pages, SD_Breadcrumb, ...), found by its UniqueID.
	/// </summary>
	[Serializable]
	public class ForumLayout : Layout
	{
		public ForumLayout()
		{
		}

		#region ForumLayout collection class...
		[Serializable]
		public class ForumLayoutCollection : CollectionBase, ICloneable
		{
			public ForumLayoutCollection() {}

			public void Add( ForumLayout o )
			{
				this.InnerList.Add( o );
			}

			public ForumLayout this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as ForumLayout;
				}
			}

			/// <summary>
			/// Adds the layouts, replacing those of the same UniqueID.
			/// </summary>
			public void Merge( ForumLayoutCollection mergeWith )
			{
				foreach( ForumLayout mrg in mergeWith )
				{
					int remove = -1;
					for( int i = 0; i < this.Count; i++ )
					{
						if( String.Compare( mrg.UniqueID, this[ i ].UniqueID, true ) == 0 ) remove = i;
					}
					if( remove != -1 ) this.RemoveAt( remove );
					this.Add( mrg );
				}
			}

			/// <summary>
			/// Layouts sort by name.
			/// </summary>
			public void Sort()
			{
				this.InnerList.Sort();
			}

			/// <summary>
			/// A deep copy, so editing the copy leaves the layouts of the original (a cached theme) alone.
			/// </summary>
			public object Clone()
			{
				MemoryStream ms = new MemoryStream();
				BinaryFormatter bf = new BinaryFormatter();
				bf.Serialize( ms, this );
				ms.Position = 0;
				return bf.Deserialize( ms );
			}
		}
		#endregion
	}
}
