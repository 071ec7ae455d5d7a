/*
 * A named text value that layouts show through 'label.' tokens, kept in a collection that
 * XmlSerializer fills and that can be merged with an overriding set.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// the text label object to be used by forum layouts. Typically, they are put in 
	/// the theme object so they are forum wide, but they could easily
	/// be placed in a layout for local access only.
	/// </summary>
	[Serializable()]
	public class TextLabel
	{
		private string _name, _value;
	
		public TextLabel()
		{
		}

		/// <summary>
		/// the name of the label. This should be alphanumeric.
		/// </summary>
		[XmlAttribute()]
		public string Name{ get{ return this._name; } set{ _name = value; } }

		/// <summary>
		/// the text value of this key. On consumption by a forum layout the result of this is returned
		/// like text in a literal.
		/// </summary>
		[XmlElement()]
		public string Value{ get{ return this._value; } set{ _value = value; } }

		#region Labels collection class...
		[Serializable]
		public class TextLabelCollection : CollectionBase
		{
			public TextLabelCollection() {}
			
			public void Add( TextLabel o )
			{
				this.InnerList.Add( o );
			}
			
			public TextLabel this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as TextLabel;
				}
			}

			/// <summary>
			/// Each incoming label replaces the existing one with the same name ignoring case (the
			/// last one, if several match) and is appended at the end: merging [A, B] with [a']
			/// gives [B, a'].
			/// </summary>
			public void Merge( TextLabelCollection mergeWith )
			{
				foreach( TextLabel mrg in mergeWith )
				{
					int remove = -1;
					for( int i = 0; i < this.Count; i++ )
					{
						if( String.Compare( mrg.Name, this[ i ].Name, true ) == 0 ) remove = i;
					}
					if( remove != -1 ) this.RemoveAt( remove );
					this.Add( mrg );
				}
			}
		}
		#endregion
	}
}
