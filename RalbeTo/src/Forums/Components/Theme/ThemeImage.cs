/*
 * A theme image is either embedded as bytes with a content type or linked by URI, with validation
 * rules recorded through BrokenRules. Its collection can be merged and filtered by kind. The
 * image's ID is the hash of its lowercased name, which FindImage and image URLs use.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Xml.Serialization;
using System.Collections;
using System.Globalization;

namespace RalbeTo.Forums.Components.Theme
{
	[Serializable]
	public class ThemeImage : RalbeTo.Core.ComponentBase
	{
		/// <summary>
		/// Unset is the initial value, and GetImageLink throws for it.
		/// </summary>
		public enum ThemeImageType{ Unset = 0, Embedded, Linked }
		private string _name = null;
		private ThemeImageType _imageType = ThemeImageType.Unset;
		private string _uri = string.Empty;
		private string _contentType = null;
		private byte[] _content = null;

		public ThemeImage()
		{
		}
		[XmlAttribute()]
		public string Name
		{
			get{ return this._name; }
			set 
			{
				if( value == null ) value = String.Empty;
				value = value.Trim();
				this._name = value; 
				BrokenRules.Assert ( "NameReq", "Name is a required field.", "Name", this._name == String.Empty );

			}
		}
		[XmlAttribute()]
		public ThemeImageType ImageType{ get{ return this._imageType; } set{ this._imageType = value; } }
		[XmlElement()]
		public string Uri
		{
			get{ return this._uri; }
			// The UriReq rule is asserted only if ImageType is already Linked when Uri is set, so
			// the type has to be set first.
			set
			{
				if( value == null ) value = String.Empty;
				value = value.Trim();
				this._uri = value; 
				if( ImageType == ThemeImageType.Linked ) BrokenRules.Assert( "UriReq", "Uri is a required field.", "Uri", this._uri == String.Empty );
			}
		}
		[XmlAttribute()]
		public string ContentType{ get{ return this._contentType; } set{ this._contentType = value; } }
		[XmlElement()]
		public byte[] Content
		{
			get{ return this._content; }
			// Likewise, ContentReq is asserted only if ImageType is already Embedded when Content
			// is set.
			set
			{
				this._content = value;
				if( ImageType == ThemeImageType.Embedded ) BrokenRules.Assert( "ContentReq", "Image is a required field.", "Image", this._content == null || this._content.Length == 0 );
			}
		}
		/// <summary>
		/// Lowercasing with the invariant culture makes 'Logo' and 'logo' one ID.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Name.ToLower(CultureInfo.InvariantCulture).GetHashCode();
		}
		[ Serializable() ]
		public class ThemeImageCollection : CollectionBase
		{
			public ThemeImageCollection() {}
			
			public void Add( ThemeImage o )
			{
				this.InnerList.Add( o );
			}
			
			public ThemeImage this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as ThemeImage;
				}
			}

			/// <summary>
			/// Replaces an existing image with the same name ignoring case, then appends, as
			/// TextLabelCollection.Merge does.
			/// </summary>
			public void Merge( ThemeImageCollection mergeWith )
			{
				foreach( ThemeImage mrg in mergeWith )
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

			/// <summary>
			/// Both filters return new collections holding the same image objects; Unset images
			/// appear in neither.
			/// </summary>
			public ThemeImageCollection GetEmbedded()
			{
				ThemeImageCollection coll = new ThemeImageCollection();
				foreach( ThemeImage img in this )
				{
					if( img.ImageType == ThemeImageType.Embedded ) coll.Add( img );
				}
				return coll;
			}

			public ThemeImageCollection GetLinked()
			{
				ThemeImageCollection coll = new ThemeImageCollection();
				foreach( ThemeImage img in this )
				{
					if( img.ImageType == ThemeImageType.Linked ) coll.Add( img );
				}
				return coll;
			}

		}
	}
}
