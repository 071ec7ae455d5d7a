using System;
using System.Xml.Serialization;
using System.Collections;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// A named value of a forum theme, used as [css.Name] in the theme's style sheets and layouts.
	/// </summary>
	[Serializable()]
	public class CssParameter
	{
		private string _name, _value;

		public CssParameter()
		{
		}

		[XmlAttribute()]
		public string Name{ get{ return this._name; } set{ _name = value; } }

		[XmlElement()]
		public string Value{ get{ return this._value; } set{ _value = value; } }

		#region CssParameter collection class...
		[Serializable]
		public class CssParameterCollection : CollectionBase
		{
			public CssParameterCollection() {}

			public void Add( CssParameter o )
			{
				this.InnerList.Add( o );
			}

			public CssParameter this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as CssParameter;
				}
			}

			/// <summary>
			/// Adds the parameters, replacing those of the same name.
			/// </summary>
			public void Merge( CssParameterCollection mergeWith )
			{
				foreach( CssParameter mrg in mergeWith )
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
