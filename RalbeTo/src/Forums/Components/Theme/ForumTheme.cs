/*
 * Loads, caches, saves and resolves forum themes: XML files in the theme directory are
 * deserialized into ForumTheme, and a default theme is embedded in the assembly. GetThemes lists
 * the files as summaries whose ID is the hash of the file path, and Load(int), Delete and
 * BuildTheme(int) look themes up by that ID. BuildTheme and BuildDefault keep finished themes in
 * the ASP.NET cache, so one instance is shared by many requests. ResolveThemeFromContext accepts a
 * preview theme only if its link carries a matching validation hash.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Specialized;
using RalbeTo.Components.Theme;
using RalbeTo.Core;
using System.IO;
using System.Web;
using System.Reflection;
using System.Web.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using RalbeTo.Security;
using System.Security.Principal;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// Besides its own metadata, a theme holds the CSS sheets, layouts, BBCode definitions, CSS
	/// parameters, text labels, images and emoticons, which XmlSerializer writes and reads as child
	/// elements of the Theme root.
	/// </summary>
	[Serializable]
	[Permission( "Manage Forum Themes", "The ability to manage forum themes.", ForumTheme.ManagePermission )]
	[XmlRoot( "Theme" )]
	public class ForumTheme : ComponentBase, ILayoutProvider
	{
		/// <summary>
		/// Summary of one theme file as listed by GetThemes. ID is the hash of the file path, the
		/// same value Load(string) gives the full theme, which is how Load(int) and Delete match
		/// the two.
		/// </summary>
		public struct ReadOnlyForumTheme
		{
			int _id;
			string _filename;
			string _name;
			string _description;
			string _author;
			string _copyright;
			bool _editable;

			public ReadOnlyForumTheme( string filename, string name, string description, string author, string copyright, bool editable )
			{
				_id = filename.GetHashCode();
				_filename = filename;
				_name = name;
				_description = description;
				_author = author;
				_copyright = copyright;
				_editable = editable;
			}
			public int ID{ get{ return _id; } }
			public string Filename{ get{ return _filename; } }
			public string Name{ get{ return _name; } }
			public string Description{ get{ return _description; } }
			public string Author{ get{ return _author; } }
			public string Copyright{ get{ return _copyright; } }
			public bool Editable{ get{ return _editable; } }
		}

		/// <summary>
		/// The instance GetThemes returns is the cached one, shared by all callers.
		/// </summary>
		public class ReadOnlyForumThemeCollection : CollectionBase
		{
			public ReadOnlyForumThemeCollection ()
			{
			}

			public void Add( ReadOnlyForumTheme o )
			{
				this.InnerList.Add( o );
			}
			
			public ReadOnlyForumTheme this[ int index ]
			{
				get
				{
					return (ReadOnlyForumTheme)this.InnerList[ index ];
				}
			}
		}

		/// <summary>
		/// Manifest resource name of the default theme read by BuildDefault. GetThemes and the
		/// BuildTheme overloads declare locals with the same name as cache keys, which hide this
		/// constant inside them.
		/// </summary>
		const string __tName = "RalbeTo.Forums.Components.Theme.DefaultTheme.xml";
		/// <summary>
		/// Permission key checked by ResolveThemeFromContext before it uses a theme other than the
		/// current one.
		/// </summary>
		public const string ManagePermission = "90bd9033-4429-428f-9627-e8229004696c";

		/// <summary>
		/// These stay at the null ID and null filename until the theme is loaded from a file or
		/// saved to one.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private string _filename = null;
		private string _name = null, _inherits = null;
		private string _description = null;
		private string _author = null, _copyright = null;

		private CssSheet.CssSheetCollection _cssSheets = new CssSheet.CssSheetCollection();
		private ForumLayout.ForumLayoutCollection _layouts = new ForumLayout.ForumLayoutCollection();
		private BBCodeDefinition.BBCodeDefinitionCollection _bbcodes = new BBCodeDefinition.BBCodeDefinitionCollection();
		private CssParameter.CssParameterCollection _cssparameters = new CssParameter.CssParameterCollection();
		private TextLabel.TextLabelCollection _textlabels = new TextLabel.TextLabelCollection();
		private ThemeImage.ThemeImageCollection _images = new ThemeImage.ThemeImageCollection();
		private ThemeEmoticon.ThemeEmoticonCollection _emoticons = new ThemeEmoticon.ThemeEmoticonCollection();
		/// <summary>
		/// Built on the first read of SortedEmoticons.
		/// </summary>
		private ThemeEmoticon.ThemeEmoticonCollection _sortedEmoticons = null;
		
		/// <summary>
		/// Lookup tables filled on first use from the collections above; they are not refreshed if
		/// those collections change afterwards.
		/// </summary>
		[NonSerialized]
		private StringDictionary __labels = null;
		[NonSerialized]
		private StringDictionary __cssParameters = null;
		[NonSerialized]
		private BBCode[] _codes = null;
		private Hashtable __themeEmoticons = null;
		private Hashtable __themeImages = null;

		public ForumTheme() : base() {}

		/// <summary>
		/// Starts from a clone of the default theme so a new theme has every default layout and
		/// setting, then clears identity and metadata so the first Save writes a new file.
		/// </summary>
		public static ForumTheme NewForumTheme()
		{
			ForumTheme t = (ForumTheme.BuildDefault()).Clone() as ForumTheme;
			t._id = Settings.Current.NullIntID;
			t._filename = null;
			t._name = null;
			t._description = null;
			t._author = null;
			t._copyright = null;
			return t;
		}

		#region Theme Access Methods...
		/// <summary>
		/// Lists every *.xml file in the theme directory, cached with a dependency on that
		/// directory, so adding, changing or removing a file rebuilds the list. Each file is fully
		/// deserialized only to read its metadata. If the directory cannot be read, an empty list
		/// is returned and nothing is cached, so the next call tries again.
		/// </summary>
		public static ReadOnlyForumThemeCollection GetThemes()
		{
			string __tName = "__SD__FORUM__THEMES_COLLECTION";

			ReadOnlyForumThemeCollection themes = Cache.Get( __tName ) as ReadOnlyForumThemeCollection;
			if( themes != null ) return themes;
			themes = new ReadOnlyForumThemeCollection();
			try
			{
				string[] files = Directory.GetFiles( Globals.PathHelper( ForumApplication.ThemeDirectory ), "*.xml" );
				foreach( string filename in files )
				{
					try
					{
						ForumTheme tempTheme = ForumTheme.Load( filename );

						// Every listed theme is marked editable; the embedded default theme is
						// never in this list.
						themes.Add(	new ReadOnlyForumTheme( filename, tempTheme.Name, 
													tempTheme.Description, tempTheme.Author, tempTheme.Copyright, true ) );
					}
					// A theme file that cannot be read is left out; the others are still listed.
					catch{ }
				}
				Cache.Insert( __tName, themes, new CacheDependency( Globals.PathHelper( ForumApplication.ThemeDirectory ) ) );
			}
			catch
			{
			}
			return themes;
		}
		#endregion

		#region Properties...
		[XmlIgnore()]
		public int ID{ get{ return this._id; } }
		[XmlIgnore()]
		public string Filename{ get{ return this._filename; } }
		[XmlAttribute()]
		public string Name{ get{ return this._name; } set{ this._name = value; } }
		[XmlAttribute()]
		public string Inherits{ get{ return this._inherits; } set{ this._inherits = value; } }
		[XmlAttribute()]
		public string Author{ get{ return this._author; } set{ this._author = value; } }
		[XmlAttribute()]
		public string Copyright{ get{ return this._copyright; } set{ this._copyright = value; } }
		[XmlElement()]
		public string Description{ get{ return this._description; } set{ this._description = value; } }
		public CssSheet.CssSheetCollection CssSheets{ get{ return this._cssSheets; } }
		public CssParameter.CssParameterCollection CssParameters{ get{ return _cssparameters; } }
		public TextLabel.TextLabelCollection TextLabels{ get{ return this._textlabels; } }
		[XmlArrayItem( "Layout", Type=typeof( ForumLayout ) )]
		public ForumLayout.ForumLayoutCollection Layouts{ get{ return this._layouts; } }
		[XmlArrayItem( "BBCode", Type=typeof( BBCodeDefinition ) )]
		public BBCodeDefinition.BBCodeDefinitionCollection BBCodes{ get{ return this._bbcodes; } }
		public ThemeImage.ThemeImageCollection Images{ get{ return this._images; } }
		public ThemeEmoticon.ThemeEmoticonCollection Emoticons{ get{ return this._emoticons; } }
		/// <summary>
		/// Emoticons ordered longest text first, e.g. ':-))' (4 chars) before ':)' (2). A null or
		/// empty collection is returned as is. The sorted copy is made once and is not rebuilt if
		/// Emoticons changes later.
		/// </summary>
		[XmlIgnore()]
		public ThemeEmoticon.ThemeEmoticonCollection SortedEmoticons
		{ 
			get
			{
				if( _emoticons == null || _emoticons.Count == 0 )
					return _emoticons;
				if ( this._sortedEmoticons == null )
				{
					_sortedEmoticons = (ThemeEmoticon.ThemeEmoticonCollection)_emoticons.Clone();
					_sortedEmoticons.SortByLength();
				}
				return this._sortedEmoticons; 
			}
		}
		#endregion

		#region ILayoutProvider Members...

		/// <summary>
		/// Scans every layout without stopping, so when two share a UniqueID the later one is
		/// returned; null when none matches.
		/// </summary>
		Layout ILayoutProvider.GetLayout( string layoutID )
		{
			ForumLayout l = null;
			for( int i = 0; i < this.Layouts.Count; i++ )
			{
				if( this.Layouts[ i ].UniqueID == layoutID )
				{
					l = this.Layouts[ i ];
				}
			}
			return l;
		}

		IEnumerable ILayoutProvider.Layouts
		{
			get
			{
				return this._layouts;
			}
		}

		IDictionary ILayoutProvider.GetParameterSet()
		{
			return new ForumLayoutParameters( this );
		}
		#endregion

		/// <summary>
		/// Matches the sheet name ignoring case; the first match wins, null if none.
		/// </summary>
		public CssSheet GetCssSheet( string name )
		{
			foreach( CssSheet css in this.CssSheets )
			{
				if( String.Compare( name, css.Name, true ) == 0 )
				{
					return css;
				}
			}
			return null;
		}
		#region Load and Save functionality...
		/// <summary>
		/// Deserializes a theme from XML and sorts its layouts and BBCodes; ApplyBBCodes runs the
		/// BBCodes in this sorted order. Filename and ID are not set here; the string overload sets
		/// them after reading.
		/// </summary>
		public static ForumTheme Load( Stream strm )
		{
			ForumTheme theme = null;

				XmlSerializer ser = new XmlSerializer( typeof( ForumTheme ) );
				
				theme = (ForumTheme)ser.Deserialize( strm );
				theme.MarkOld();
				theme.Layouts.Sort();
				theme.BBCodes.Sort();

			return theme;
		}

		public static ForumTheme Load( string filename )
		{
			ForumTheme t = null;

			// FileShare.Read lets other requests read the same file at the same time.
			using( FileStream fs = File.Open( filename, FileMode.Open, FileAccess.Read, 
																FileShare.Read ) )
			{
				t = Load( fs );
			}
			// Set after deserializing because both properties are XmlIgnore'd and have no setter.
			t._filename = filename;
			t._id = filename.GetHashCode();
			return t;
		}

		/// <summary>
		/// Linear search of the cached list; null when no file has this ID.
		/// </summary>
		public static ForumTheme Load( int id )
		{
			foreach( ReadOnlyForumTheme rof in GetThemes() )
			{
				if( rof.ID == id )
				{
					return ForumTheme.Load( rof.Filename );
				}
			}
			return null;
		}

		/// <summary>
		/// Writes the theme to the given path, creating the directory first; from then on the
		/// theme's ID and Filename refer to that file.
		/// </summary>
		public void Save( string file )
		{
			XmlSerializer ser = new XmlSerializer( typeof( ForumTheme ) );

			Directory.CreateDirectory( Path.GetDirectoryName( file ) );
			using( StreamWriter sw = File.CreateText( file ) )
			{
				ser.Serialize( sw.BaseStream, this );
			}
			
			this._id = file.GetHashCode();
			this._filename = file;
			MarkOld();
			return;
		}

		/// <summary>
		/// A theme without a name is rejected. One without a file gets a new GUID-named file in the
		/// theme directory, so an unsaved theme is never written over an existing file.
		/// </summary>
		public override ComponentBase Save()
		{
			if( this._name == null || this._name == String.Empty )
				throw new InvalidOperationException( "Theme name cannot be empty" );
			if( this._filename == null || this._filename == String.Empty )
				this._filename = ResolveThemePath( Guid.NewGuid().ToString() );
			Save( this._filename );
			return this;
		}

		/// <summary>
		/// Returns null if the stream is not a valid theme. The imported theme is renamed until no
		/// listed theme has the same name ignoring case, then saved as a new file.
		/// </summary>
		public static ForumTheme Import( Stream inputStream )
		{
			XmlSerializer ser = new XmlSerializer( typeof( ForumTheme ) );
			ForumTheme t;
			try{ t = (ForumTheme)ser.Deserialize( inputStream ); }
			catch{ return null; }
			
			ReadOnlyForumThemeCollection themes = ForumTheme.GetThemes();
			int num = 0;
			string temp;
			bool fail;
			do
			{
			    // num++ is tested before it increments, so the first pass uses the bare name and
			    // later passes add ' (2)', ' (3)' and so on: with 'Blue' taken, the result is
			    // 'Blue (2)'.
			    temp = String.Format( "{0}{1}", t.Name, ( num++ > 0 ? String.Format( " ({0})", num ) : "" ) );
				fail = false;
				for( int i = 0; i < themes.Count; i++ )
				{
					if( String.Compare( themes[ i ].Name, temp, true ) == 0 )
					{
						fail = true;
						break;
					}
				}
			} while( fail );


			t.Name = temp;
			t.Save();

			return t;
		}

		public void Export( Stream outputStream )
		{
			XmlSerializer ser = new XmlSerializer( typeof( ForumTheme ) );
			ser.Serialize( outputStream, this );
		}

		/// <summary>
		/// Resets the site theme to -1, which Current treats as the default theme, before removing
		/// the file, so the site never points at a deleted ID.
		/// </summary>
		public static void Delete( int id )
		{
			if( ForumApplication.CurrentTheme == id )
			{
				ForumApplication.CurrentTheme = -1;
			}

			foreach( ReadOnlyForumTheme rof in GetThemes() )
			{
				if( rof.ID == id )
				{
					// Removing the file changes the theme directory, which drops the cached list
					// built by GetThemes.
					File.Delete( rof.Filename );
				}
			}
		}
		#endregion

		/// <summary>
		/// Cached per ID with a dependency on the theme file. The default layouts are cloned and
		/// the theme's own layouts are merged over them, so a theme that defines only some layouts
		/// still has the rest.
		/// </summary>
		public static ForumTheme BuildTheme( int id )
		{
			string __tName = String.Format( "__sd_theme_id_:{0}", id );

			ForumTheme t = Cache.Get( __tName ) as ForumTheme;
			if( t != null ) return t;
			t = ForumTheme.Load( id );
			ForumTheme def = ForumTheme.BuildDefault();
			ForumLayout.ForumLayoutCollection mrg = ( def.Layouts.Clone() as ForumLayout.ForumLayoutCollection );
			mrg.Merge( t.Layouts );
			t._layouts = mrg;
			Cache.Insert( __tName, t,
				new CacheDependency( t.Filename ) );
			return t;
		}
		
		/// <summary>
		/// Follows the Inherits chain by name until a theme has no Inherits value. The list is
		/// reversed so the base-most theme is merged first: for A inherits B, layouts go default,
		/// then B, then A, so A's win. Only layouts come from the chain. The cache entry depends on
		/// every file in it.
		/// </summary>
		private static ForumTheme BuildTheme( string name )
		{
			string __tName = String.Format( "__sd_theme:{0}", name );

			ForumTheme t = Cache.Get( __tName ) as ForumTheme;
			if( t != null ) return t;
			ArrayList themes = new ArrayList();
			string next = name;
			ForumTheme nextTheme;
			do
			{
				nextTheme = ForumTheme.Load( ResolveThemePath( next ) );
				themes.Add( new DictionaryEntry( next, nextTheme ) );
				next = nextTheme.Inherits;
			} while( next != null && next.Trim() != String.Empty );
			themes.Reverse();
			t = ForumTheme.BuildDefault().Clone() as ForumTheme;
			foreach( DictionaryEntry de in themes )
			{
				nextTheme = de.Value as ForumTheme;
				t.Layouts.Merge( nextTheme.Layouts );
			}
			string[] files = new string[ themes.Count ];
			int i = 0;
			foreach( DictionaryEntry de in themes )
			{
				files[ i++ ] = ResolveThemePath( (string)de.Key );
			}
			Cache.Insert( __tName, t, new CacheDependency( files ) );
			return t;
		}

		/// <summary>
		/// -1 selects the embedded default theme; any failure while building the chosen theme also
		/// falls back to the default.
		/// </summary>
		private static ForumTheme Current
		{
			get
			{
				try
				{
					if( ForumApplication.CurrentTheme == -1 ) return ForumTheme.BuildDefault();
					else return ForumTheme.BuildTheme( ForumApplication.CurrentTheme );
				}
				catch
				{
					return ForumTheme.BuildDefault();
				}
			}
		}
		/// <summary>
		/// Read once from the embedded resource and cached with no dependency.
		/// </summary>
		private static ForumTheme BuildDefault()
		{
			ForumTheme t = Cache.Get( "__SD_Default_ForumTheme" ) as ForumTheme;

			if( t != null ) return t;
			using( Stream strm = typeof( ForumTheme ).Assembly.GetManifestResourceStream( __tName ) )
			{
				t = ForumTheme.Load( strm );
			}
			Cache.Insert( "__SD_Default_ForumTheme", t );
			return t;
		}
		/// <summary>
		/// For example, 'Blue' becomes Blue.xml inside the theme directory.
		/// </summary>
		private static string ResolveThemePath( string name )
		{
			string fname = String.Format( "{0}.xml", name );
			return Path.Combine( Globals.PathHelper( ForumApplication.ThemeDirectory ), fname );
		}

		/// <summary>
		/// Returns the value for a layout token, matching its prefix ignoring case. Only the part
		/// after the first dot is passed on, so 'image.Logo.Small' resolves the image 'Logo.Small'.
		/// Unknown tokens give null.
		/// </summary>
		public virtual object ResolveParameter( string name, IDictionary @params )
		{
			switch( name.ToLower( System.Globalization.CultureInfo.InvariantCulture ) )
			{
				case "isguest":
					return User.CurrentUser.IsGuest;
				case "sitename":
					return ForumApplication.SiteName;
			}
			string temp = name.ToLower( System.Globalization.CultureInfo.InvariantCulture );
			if( temp.StartsWith( "label." ) )
			{
				// ResolveLabel receives the whole token and strips the prefix itself.
				return this.ResolveLabel( name, @params );
			}
			if( temp.StartsWith( "css." ) )
			{
				return this.ResolveCssParameter( name.Split( new char[]{ '.' }, 2 )[ 1 ] );
			}
			if( temp.StartsWith( "image." ) )
			{
				return this.ResolveImageLink( name.Split( new char[]{ '.' }, 2 )[ 1 ] );
			}
			if( temp.StartsWith( "csssheet." ) )
			{
				return this.ResolveStyleSheetLink( name.Split( new char[]{ '.' }, 2 )[ 1 ] );
			}
			return null;
		}

		/// <summary>
		/// Looks a label up in the theme's labels and falls back to InternalRM. StringDictionary
		/// keys ignore case, and a duplicate label name makes building the table throw. With
		/// arguments, as in 'label.Welcome(user,count)', each name in the brackets is looked up in
		/// params, a missing one becoming '[Not Found]', and the label text is used as a format
		/// string for {0}, {1}. Names are split on commas without trimming.
		/// </summary>
		public virtual string ResolveLabel( string name, IDictionary @params )
		{
			string lbl = null;

			if( __labels == null )
			{
				// Filled before it is published, as requests share a cached theme.
				StringDictionary labels = new StringDictionary();
				foreach( TextLabel tl in this.TextLabels )
				{
					labels.Add( tl.Name, tl.Value );
				}
				__labels = labels;
			}

			// attempt to actually build the label from the input...

			string content = name.Split( new char[]{ '.' }, 2 )[ 1 ];
			int args = content.IndexOf( '(' );
			int argsClose = content.LastIndexOf( ')' );
			if( args == -1 || argsClose < args ) // no parameters were passed in...
			{
				lbl = __labels[ content ];

				if( lbl != null ) return lbl;
				else return InternalRM.GetString( content );
			}
			else
			{
				// For 'Welcome(user,count)', args is 7 and argsClose is 18, so Substring(8, 10)
				// gives 'user,count'.
				string mrg = content.Substring( args + 1, argsClose - args - 1 );
				string[] param = mrg.Split( ',' );
				string labelName = content.Substring( 0, content.IndexOf( '(' ) );
				string[] merge = new string[ param.Length ];

				for( int i = 0; i < param.Length; i++ )
				{
					object o = @params[ param[ i ] ];

					if( o != null ) merge[ i ] = o.ToString();
					else merge[ i ] = "[Not Found]";
				}

				lbl = __labels[ labelName ];
				if( lbl != null ) return String.Format( lbl, merge );
				try
				{
					return InternalRM.GetString( labelName, merge );
				}
				catch
				{
					// When both lookups fail, an encoded error text is returned instead of an
					// exception, so one bad token does not break the page.
					return HttpUtility.HtmlEncode( String.Format( "Problem resolving Label [{0}] -- Tag [{1}]", labelName, name ) );
				}
			}
		}

		/// <summary>
		/// A missing parameter gives null; names ignore case because StringDictionary lowercases
		/// its keys.
		/// </summary>
		public virtual string ResolveCssParameter( string param )
		{
			if( __cssParameters == null )
			{
				StringDictionary cssParameters = new StringDictionary();
				foreach( CssParameter cp in this.CssParameters )
				{
					cssParameters.Add( cp.Name, cp.Value );
				}
				__cssParameters = cssParameters;
			}
			return __cssParameters[ param ];
		}

			#region BBCode Methods...

		/// <summary>
		/// applys bb codes to an html encoded input.
		/// </summary>
		/// <param name="input">The html encoded but NOT yet BB coded input.</param>
		public string ApplyBBCodes( string input )
		{
			// Expands every definition into its BBCode objects once, in BBCodes order, then
			// applies them in sequence, each to the previous one's output.
			if( this._codes == null )
			{
				ArrayList al = new ArrayList();
				foreach( BBCodeDefinition bbd in this._bbcodes )
				{
					al.AddRange( bbd.GetBBCodes() );
				}
				this._codes = (BBCode[])al.ToArray( typeof( BBCode ) );
			}

			foreach( BBCode bbc in this._codes )
			{
				input = bbc.Apply( input );
			}
			return input;
		}
		#endregion

		/// <summary>
		/// Emoticon IDs are ThemeEmoticon.GetHashCode values, the same numbers GetEmoticonLink puts
		/// in URLs. Two emoticons with the same hash make Hashtable.Add throw. An unknown ID gives
		/// null.
		/// </summary>
		public ThemeEmoticon FindEmoticon( int id )
		{
			if( this.__themeEmoticons == null )
			{
				Hashtable themeEmoticons = new Hashtable( this.Emoticons.Count );
				for( int i = 0; i < this.Emoticons.Count; i++ )
				{
					themeEmoticons.Add( this.Emoticons[ i ].GetHashCode(), this.Emoticons[ i ] );
				}
				__themeEmoticons = themeEmoticons;
			}
			return __themeEmoticons[ id ] as ThemeEmoticon;
		}
		/// <summary>
		/// Image IDs are ThemeImage.GetHashCode values, the hash of the lowercased name; an unknown
		/// ID gives null.
		/// </summary>
		public ThemeImage FindImage( int id )
		{
			if( this.__themeImages == null )
			{
				Hashtable themeImages = new Hashtable( this.Images.Count );
				for( int i = 0; i < this.Images.Count; i++ )
				{
					themeImages.Add( this.Images[ i ].GetHashCode(), this.Images[ i ] );
				}
				__themeImages = themeImages;
			}
			return __themeImages[ id ] as ThemeImage;
		}

		/// <summary>
		/// When the request carries a numeric theme ID, appends that ID, the current user's
		/// validation hash and the user ID, so a generated link keeps previewing the same theme and
		/// passes the check in ResolveThemeFromContext. '?' is always added, so the link must not
		/// already have a query.
		/// </summary>
		static string BuildValidatedThemeIDLink( string link )
		{
			int themeID;
			// A theme ID that is not a number selects no theme (ResolveThemeFromContext), so the link stays plain.
			if( HttpContext.Current != null && HttpContext.Current.Request[ ForumContext.ForumThemeIDQueryStringKey ] != null
				&& Int32.TryParse( HttpContext.Current.Request[ ForumContext.ForumThemeIDQueryStringKey ], out themeID ) )
			{
				link = String.Format( "{0}?{1}={2}&{3}={4}&{5}={6}",
					link, ForumContext.ForumThemeIDQueryStringKey, themeID, ForumContext.ValidationHashQueryStringKey, HttpUtility.UrlEncode( ForumTheme.GetValidationHash( User.CurrentUser, themeID ) ),
					ForumContext.UserIDQueryStringKey, User.CurrentUser.ID );
			}
			return link;
		}

		/// <summary>
		/// The emoticon's hash is its ID in the URL; the result is HTML-encoded for use in markup.
		/// </summary>
		public static string GetEmoticonLink( ThemeEmoticon e )
		{
			return HttpUtility.HtmlEncode( BuildValidatedThemeIDLink( Globals.UriHelper( String.Format( "~\\emoticons\\{0}.aspx", HttpUtility.UrlEncode( e.GetHashCode().ToString() ) ) ) ) );
		}

		public virtual string ResolveStyleSheetLink( string name )
		{
			return HttpUtility.HtmlEncode( BuildValidatedThemeIDLink( Globals.UriHelper( String.Format("~\\css\\{0}.aspx",name) ) ) );
		}

		public static string GetImageLink( ThemeImage img )
		{
			return GetImageLink( img, false );
		}

		/// <summary>
		/// Linked images go through ForumApplication's external link. Embedded ones are served by
		/// ID from images/{hash}.aspx, with mode=thumb added for a thumbnail. An Unset type throws
		/// ArgumentException.
		/// </summary>
		public static string GetImageLink( ThemeImage img, bool thumbnail )
		{
			if( img.ImageType == ThemeImage.ThemeImageType.Linked )
			{
				return ForumApplication.Current.GetExternalLink( Globals.UriHelper( img.Uri ) );
			}
			else if( img.ImageType == ThemeImage.ThemeImageType.Embedded )
			{
				if( thumbnail )
				{
					return Globals.ModifyQueryValue( BuildValidatedThemeIDLink( Globals.UriHelper( String.Format( "~\\images\\{0}.aspx", img.GetHashCode() ) ) ), "mode", "thumb" );
				}
				return BuildValidatedThemeIDLink( Globals.UriHelper( String.Format( "~\\images\\{0}.aspx", img.GetHashCode() ) ) );
			}
			else throw new ArgumentException( "ThemeImageType cannot be Unset", "img" );
		}

		/// <summary>
		/// Lowercases the name to build the same ID as ThemeImage.GetHashCode; an unknown image
		/// gives an empty string, not null.
		/// </summary>
		public virtual string ResolveImageLink( string name )
		{
			int id = name.ToLower().GetHashCode();
			ThemeImage img = this.FindImage( id );
			if( img == null ) return String.Empty;
			return HttpUtility.HtmlEncode( GetImageLink( img ) );
		}

			#region Misc Public Methods...

		/// <summary>
		/// Clones this theme under the first free name among 'Copy of X', 'Copy of X (2)' and so
		/// on, then saves it to a new GUID file, because filename and ID are cleared first.
		/// </summary>
		public ForumTheme Copy()
		{
			ForumTheme n = this.Clone() as ForumTheme;
			string name = n.Name;
			ReadOnlyForumThemeCollection themes = ForumTheme.GetThemes();
			int num = 0;
			string temp;
			bool fail;
			do
			{
				temp = String.Format( "Copy of {0}{1}", name, ( num++ > 0 ? String.Format( " ({0})", num ) : "" ) );
				fail = false;
				for( int i = 0; i < themes.Count; i++ )
				{
					if( String.Compare( themes[ i ].Name, temp, true ) == 0 )
					{
						fail = true;
						break;
					}
				}
			} while( fail );
			n.Name = temp;
			n._filename = null;
			n._id = Settings.Current.NullIntID;
			n.Save();
			return n;
		}
			#endregion

			#region Misc (static) Methods...
		/// <summary>
		/// A MAC keyed with the user's stored password value, which never leaves the server, so a link
		/// gives nothing to guess the password from. Changing the password invalidates earlier links.
		/// </summary>
		public static string GetValidationHash( User user, int themeID )
		{
			// The message binds both the user ID and the theme ID, so a hash made for one theme or
			// user does not match another. A null password is treated as empty.
			using( HMACSHA256 mac = new HMACSHA256( Encoding.UTF8.GetBytes( user.Password ?? String.Empty ) ) )
			{
				return Convert.ToBase64String( mac.ComputeHash( Encoding.UTF8.GetBytes( String.Format( "Theme Forum verification uzerid={1} themeID {0}", themeID, user.ID ) ) ) );
			}
		}

		public static ForumTheme ResolveThemeFromContext( HttpContext context )
		{
			return ForumTheme.ResolveThemeFromContext( context, true );
		}
		/// <summary>
		/// With no theme ID in the request, the current theme is used. Otherwise the user must hold
		/// ManagePermission. With useQueryString the user comes from ForumContext.Current.UserID
		/// and the validation hash must match exactly; without it the logged-in user is used and no
		/// hash is checked. A non-numeric ID or any other failure falls back to the current theme.
		/// </summary>
		public static ForumTheme ResolveThemeFromContext( HttpContext context, bool useQueryString )
		{
			try
			{
				if( context.Request[ ForumContext.ForumThemeIDQueryStringKey ] == null ) return ForumTheme.Current;

				User user = null;

				if( useQueryString ) user = User.LoadUser( ForumContext.Current.UserID );
				else user = User.CurrentUser;

				if( !user.HasPermission( ManagePermission ) ) return ForumTheme.Current;
				int themeID = Convert.ToInt32( context.Request[ ForumContext.ForumThemeIDQueryStringKey ] );
				if( useQueryString && String.Compare( ForumTheme.GetValidationHash( user, themeID), context.Request[ ForumContext.ValidationHashQueryStringKey ] ) != 0 ) return ForumTheme.Current;

				return ForumTheme.BuildTheme( themeID );
			}
			catch
			{
				return ForumTheme.Current;
			}

		}
			#endregion

	}
}
