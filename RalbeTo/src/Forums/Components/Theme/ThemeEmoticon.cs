/*
 * An emoticon holds its trigger text and image bytes with their content type, with validation
 * rules recorded through ComponentBase's BrokenRules. Its collection can be merged, shallow-cloned
 * and sorted by text length. Everywhere the emoticon's ID is GetHashCode, which is built from its
 * trimmed, lowercased text.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Xml.Serialization;
using System.Collections;
using RalbeTo.Components.Theme;
using RalbeTo.Core;
using System.Web;

namespace RalbeTo.Forums.Components.Theme
{
	[Serializable]
	public class ThemeEmoticon : ComponentBase
	{

		private string _text = null, _description = null;
		private string _contentType = null;
		private byte[] _content = null;

		public ThemeEmoticon()
		{
		}

		[XmlAttribute()]
		public string Text
		{
			get{ return this._text; }
			// Null becomes empty and whitespace is trimmed before the TextReq rule is asserted on
			// the text being empty.
			set 
			{
				if( value == null ) value = String.Empty;
				value = value.Trim();
				this._text = value; 
				BrokenRules.Assert ( "TextReq", "Emoticon is a required field.", "Text", this._text == String.Empty );

			}
		}

		[XmlAttribute()]
		public string Description{ get{ return this._description; } set{ this._description = value; } }

		[XmlAttribute()]
		public string ContentType{ get{ return this._contentType; } set{ this._contentType = value; } }

		[XmlElement()]
		public byte[] Content{ get{ return this._content; } set{ this._content = value; BrokenRules.Assert( "ContentReq", "Image is a required field.", "Content", this._content == null || this._content.Length == 0 ); } }

		/// <summary>
		/// Ignores case in the text, so ':D' and ':d' give the same ID; FindEmoticon and emoticon
		/// URLs rely on this value.
		/// </summary>
		public override int GetHashCode()
		{
			return Globals.AlternateHash( this.Text.Trim().ToLower() );
		}

		#region Emoticon Collection and Emoticon Processor...
		
		/// <summary>
		/// Negates the length comparison, so longer text sorts first.
		/// </summary>
		private class ThemeEmoticonLengthComparer : IComparer
		{
			#region IComparer Members

			public int Compare(object x, object y)
			{
				return -(x as ThemeEmoticon).Text.Length.CompareTo( ( y as ThemeEmoticon ).Text.Length );
			}

			#endregion
		}

		[Serializable]
		public class ThemeEmoticonCollection : CollectionBase, ICloneable
		{
			public ThemeEmoticonCollection() {}

			public void Add( ThemeEmoticon o )
			{
				this.InnerList.Add( o );
			}
			
			public ThemeEmoticon this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as ThemeEmoticon;
				}
			}

			/// <summary>
			/// Follows the same replace-then-append rule as TextLabelCollection.Merge, matching on
			/// Text ignoring case.
			/// </summary>
			public void Merge( ThemeEmoticonCollection mergeWith )
			{
				foreach( ThemeEmoticon mrg in mergeWith )
				{
					int remove = -1;
					for( int i = 0; i < this.Count; i++ )
					{
						if( String.Compare( mrg.Text, this[ i ].Text, true ) == 0 ) remove = i;
					}
					if( remove != -1 ) this.RemoveAt( remove );
					this.Add( mrg );
				}
			}

			/// <summary>
			/// The new list holds the same emoticon objects. Only the list is copied, so sorting
			/// the copy leaves this one in its order.
			/// </summary>
			public object Clone()
			{
				ThemeEmoticonCollection c = new ThemeEmoticonCollection();
				c.InnerList.AddRange( (ICollection)this.InnerList.Clone() );
				return c;
			}

			public void SortByLength()
			{
				this.InnerList.Sort( new ThemeEmoticonLengthComparer() );
			}
		}
		#endregion
	}
}
