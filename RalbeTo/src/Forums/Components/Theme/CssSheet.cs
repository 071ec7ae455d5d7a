using System;
using System.Collections;
using System.Xml.Serialization;
using RalbeTo.Components.Theme;
using RalbeTo.Core;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// A style sheet of a forum theme. Its content is a template, so [css.Name] and [image.Name]
	/// in it are filled from the theme when the sheet is served.
	/// </summary>
	[Serializable]
	public class CssSheet : ComponentBase
	{
		private string _name = null;
		private string _description = null;
		private string _content = null;

		[NonSerialized]
		private Template _template = null;

		public CssSheet()
		{
		}

		/// <summary>
		/// The name of the sheet; the sheet is served at ~\css\{Name}.aspx.
		/// </summary>
		[XmlAttribute()]
		public string Name{ get{ return this._name; } set{ this._name = value; } }

		[XmlElement()]
		public string Description{ get{ return this._description; } set{ this._description = value; } }

		[XmlElement()]
		public string Content
		{
			get{ return this._content; }
			set
			{
				this._content = value;
				this._template = null;
			}
		}

		/// <summary>
		/// The parameters a sheet of this theme is applied with.
		/// </summary>
		public IDictionary GetParameterSet( ForumTheme theme )
		{
			return ((ILayoutProvider)theme).GetParameterSet();
		}

		/// <summary>
		/// The content with its parameters filled in.
		/// </summary>
		public string Apply( IDictionary parameters )
		{
			if( this._template == null )
			{
				this._template = new Template( this._content == null ? String.Empty : this._content );
			}
			return this._template.Apply( parameters );
		}

		#region CssSheet collection class...
		[Serializable]
		public class CssSheetCollection : CollectionBase
		{
			public CssSheetCollection() {}

			public void Add( CssSheet o )
			{
				this.InnerList.Add( o );
			}

			public CssSheet this[ int index ]
			{
				get
				{
					return this.InnerList[ index ] as CssSheet;
				}
			}
		}
		#endregion
	}
}
