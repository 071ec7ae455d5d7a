using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// A BB code of a forum theme. By its style the code is written
	/// <list type="bullet">
	/// <item>Simple: [name]text[/name]</item>
	/// <item>SingleAttribute: [name=value]text[/name], or [name]text[/name] where the text is the value</item>
	/// <item>FixedValueSingleAttribute: [name=FixedValue]text[/name]</item>
	/// <item>SingleNamedAttribute: [name AttributeName=value]text[/name], the attribute being optional</item>
	/// </list>
	/// and becomes OpenTag, the text and CloseTag, where {0} in the tags stands for the value.
	/// </summary>
	[Serializable]
	public class BBCodeDefinition : IComparable
	{
		private string _name = null;
		private BBCodeStyle _style = BBCodeStyle.Simple;
		private string _attributeName = null;
		private string _fixedValue = null;
		private string _openTag = null;
		private string _closeTag = null;

		public BBCodeDefinition()
		{
		}

		[XmlAttribute()]
		public string Name{ get{ return this._name; } set{ this._name = value; } }

		[XmlAttribute()]
		public BBCodeStyle Style{ get{ return this._style; } set{ this._style = value; } }

		/// <summary>
		/// The name of the attribute of a SingleNamedAttribute code (user in [quote user=x]).
		/// </summary>
		[XmlAttribute()]
		public string AttributeName{ get{ return this._attributeName; } set{ this._attributeName = value; } }

		/// <summary>
		/// The value of a FixedValueSingleAttribute code (large in [size=large]).
		/// </summary>
		[XmlAttribute()]
		public string FixedValue{ get{ return this._fixedValue; } set{ this._fixedValue = value; } }

		[XmlElement()]
		public string OpenTag{ get{ return this._openTag; } set{ this._openTag = value; } }

		[XmlElement()]
		public string CloseTag{ get{ return this._closeTag; } set{ this._closeTag = value; } }

		/// <summary>
		/// The codes that apply this definition; none while it has no name.
		/// </summary>
		public BBCode[] GetBBCodes()
		{
			if( this._name == null || this._name.Trim() == String.Empty ) return new BBCode[ 0 ];

			string name = Regex.Escape( this._name.Trim() );
			// the text may not hold another opening of the same code, so nested codes match innermost first
			string content = String.Format( @"(?<content>(?:(?!\[{0}[\]= ]).)*?)", name );
			string close = String.Format( @"\[/{0}\]", name );
			string open;

			switch( this._style )
			{
				case BBCodeStyle.SingleAttribute:
					open = String.Format( @"\[{0}(?:=(?<attr>[^\]]*))?\]", name );
					break;
				case BBCodeStyle.FixedValueSingleAttribute:
					open = String.Format( @"\[{0}=(?<attr>{1})\]", name, Regex.Escape( this._fixedValue == null ? String.Empty : this._fixedValue ) );
					break;
				case BBCodeStyle.SingleNamedAttribute:
					open = String.Format( @"\[{0}(?:\s+{1}=(?<attr>[^\]]*))?\]", name, Regex.Escape( this._attributeName == null ? String.Empty : this._attributeName ) );
					break;
				default:
					open = String.Format( @"\[{0}\]", name );
					break;
			}

			return new BBCode[]{ new BBCode( open + content + close, this._openTag, this._closeTag, this._style == BBCodeStyle.SingleAttribute ) };
		}

		/// <summary>
		/// Definitions sort by name.
		/// </summary>
		public int CompareTo( object obj )
		{
			return String.Compare( this.Name, ( obj as BBCodeDefinition ).Name, true );
		}

		#region BBCodeDefinition collection class...
		[Serializable]
		public class BBCodeDefinitionCollection : CollectionBase
		{
			public BBCodeDefinitionCollection() {}

			public void Add( BBCodeDefinition o )
			{
				this.InnerList.Add( o );
			}

			public BBCodeDefinition this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as BBCodeDefinition;
				}
			}

			/// <summary>
			/// Adds the definitions, replacing those of the same name.
			/// </summary>
			public void Merge( BBCodeDefinitionCollection mergeWith )
			{
				foreach( BBCodeDefinition mrg in mergeWith )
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

			public void Sort()
			{
				this.InnerList.Sort();
			}
		}
		#endregion
	}
}
