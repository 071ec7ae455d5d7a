/*
 * Stores uploaded image bytes and their metadata in a database table, each row linked to an IP
 * table and optionally reached through an Avatar table. A new image comes from NewImage, and its
 * property setters trim and lowercase text, record broken rules and mark the object dirty. The
 * Insert override resolves or creates the IP row, inserts the image, fires a synchronous event
 * inside the transaction and an async event after commit. LoadImage and LoadFromAvatarID read by
 * image id or by avatar id. The static Delete fires before and after events inside its transaction
 * and an async event afterwards. Static helpers turn a stream into JPEG thumbnail bytes or a raw
 * byte array.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RalbeTo.Core;
using RalbeTo.Components;
using RalbeTo.Core.Settings;


namespace RalbeTo.Components
{
	/// <summary>
	/// This is an image to be stored within Mercury
	/// </summary>
	[Serializable]
	internal class Image : ComponentBase
	{
		#region variables
		/// <summary>
		/// Base table name, formatted through Settings.Current.FormatTableName in every query.
		/// </summary>
		public const string tableName = "Image";

		#region constants
		/// <summary>
		/// Event keys passed to ComponentCoordinator. The before-delete, after-delete and inserted
		/// events carry the open transaction in DataEventArgs. The async events fire only after
		/// commit.
		/// </summary>
		public const string BeforeDeleteEvent = "279a4d1c-35b3-499e-82bf-2c255ece5474";
		public const string AfterDeleteEvent = "79ab4c2a-e332-4700-b0cc-9eb05454fd4e";
		public const string InsertedEvent = "f9c0e968-550e-4a85-92cf-d35e6bea34b8";
		public const string AsyncDeletedEvent = "8bf04f97-0169-499e-a843-87b2e129af2c";
		public const string AsyncInsertedEvent = "036cccca-79a7-4cce-beaf-88f956c62a9e";
		#endregion

		private int _id = Settings.Current.NullIntID;

		private string _filename = null;
		private string _extension = null;
		private string _contentType = null;
		private DateTime _created = Settings.Current.NullDateTime;
		/// <summary>
		/// Set by the caller and never derived from the image bytes.
		/// </summary>
		private long _filesize = 0;
		private byte[] _image = null;
		private string _ip = null;
		private int _userID = Settings.Current.NullIntID;

		#endregion

		#region constructors/factories/creators

		/// <summary>
		/// Private, so instances come only from NewImage or the load factories.
		/// </summary>
		private Image()
		{
		}

		public static Image NewImage()
		{
			return new Image();
		}

		public static Image LoadImage( int id )
		{
			Image newImage = new Image();
			newImage.Load( new Criteria( id ) );
			return newImage;
		}

		/// <summary>
		/// The id here is an Avatar row id, not an image id. Load joins Avatar to Image through
		/// imageID.
		/// </summary>
		public static Image LoadFromAvatarID( int id )
		{
			Image newImage = new Image();
			newImage.Load( new Criteria( id, true ) );
			return newImage;
		}
		#endregion

		#region accessors/mutators/properties
		#region public
		public int ID
		{
			get{ return this._id; }
		}
		public string Filename
		{
			get{ return _filename; }
			// Null becomes empty. The value is stored trimmed and lowercased, so " Cat.PNG " is
			// stored as "cat.png" with extension ".png", which passes the type rule.
			set
			{
				if(value == null) value = string.Empty;
				// The comparison uses the trimmed value but not the lowercased one. Setting
				// "Cat.png" again when "cat.png" is stored therefore counts as a change and marks
				// the object dirty.
				if( _filename != value.Trim() )
				{
					_filename = value.Trim().ToLower();
					BrokenRules.Assert( "FilenameReq", "Filename is a required field.", "Filename", _filename == string.Empty );
					BrokenRules.Assert( "FilenameLen", "Filename must be 256 characters or less", "Filename", _filename.Length > 256);
					// An empty name leaves the previous extension in place. A name with no
					// extension gives an empty extension, which breaks the type rule.
					if(_filename != string.Empty)
					{
						this._extension = Path.GetExtension(_filename).ToLower();
						BrokenRules.Assert(
							"FilenameType",
							"File must be of type (jpg, jpeg, gif or png)",
							"Filename",
							((_extension != ".jpg") && (_extension != ".jpeg") && (_extension != ".gif") && (_extension != ".png")));
					}
					MarkDirty();
				}
			}
		}
		public long FileSize
		{
			get{ return _filesize; }
			set
			{
				if( _filesize != value )
				{
					this._filesize = value;
					MarkDirty();
				}
			}
		}
		public string ContentType
		{
			get{ return _contentType; }
			set
			{
				// Throws on any set once the image is saved or loaded, even when the value is
				// unchanged.
				if( !IsNew ) throw new InvalidOperationException( "Cannot set contentType after attachement has been created." );
				if(value == null) value = string.Empty;
				if( _contentType != value.Trim() )
				{
					_contentType = value.Trim().ToLower();
					BrokenRules.Assert( "ContentTypeReq", "ContentType is a required field.", "ContentType", _contentType == string.Empty );
					BrokenRules.Assert( "ContentTypeLen", "ContentType must be 64 characters or less", "ContentType", _contentType.Length > 64);
					MarkDirty();
				}
			}
		}
		public string Extension
		{
			get{ return _extension; }
		}
		public DateTime Created
		{
			get
			{
				// Created, UserID and IP are filled only by Insert or by loading a row, so reading
				// them on a new image throws.
				if(IsNew) throw new Exception( "Cannot access Created until message is saved."  );
				return _created;
			}
		}
		public int UserID
		{
			get
			{
				if(IsNew) throw new Exception( "Cannot access UserID until message is saved."  );
				return this._userID;
			}
		}
		public virtual string IP
		{
			get
			{
				if(IsNew) throw new Exception( "Cannot access IP until message is saved."  );
				return _ip;
			}
		}
		public byte[] SavedImage
		{
			get{ return _image; }
			set
			{
				// A null value leaves the stored bytes untouched and only records the ImageBad
				// rule.
				if(value == null)
				{
					BrokenRules.Assert( "ImageBad", "Image is corrupted or in a unrecognized format.", "SavedImage", true );
					return;
				}
				// This compares references, so the same array does not mark the object dirty,
				// while a different array with identical bytes does.
				if(_image != value)
				{
					this._image = value;
					MarkDirty();
				}
			}
		}
		#endregion
		#endregion
		#region protected

		/// <summary>
		/// Reads columns by name, including the IP text from the joined IP table, then marks the
		/// object old.
		/// </summary>
		override protected void LoadFromReader(IDataReader reader)
		{
			this._id = Convert.ToInt32( reader[ "id" ] );
			this._filename = Convert.ToString( reader[ "filename" ] );
			this._extension = Convert.ToString( reader[ "extension" ] );
			this._filesize = Convert.ToInt64( reader[ "filesize" ] );
			this._contentType = Convert.ToString( reader[ "contentType" ] );
			this._created = Convert.ToDateTime( reader[ "created" ] );
			this._userID = Convert.ToInt32( reader[ "userID" ] );
			this._ip = Convert.ToString( reader[ "ip" ] );
			this._image = (byte[]) reader[ "content" ];
			MarkOld();
		}
		override protected void Load(object criteria)
		{
			// Both values come from the private Criteria. The avatar flag defaults to false for
			// plain image ids.
			int id = (criteria as Criteria).id;
			bool avatar = (criteria as Criteria).avatarID;
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction txn = conn.BeginTransaction( IsolationLevel.ReadUncommitted );
				try
				{
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.Transaction = txn;
						// Both queries use inner joins, so an image without a matching IP row is
						// reported as not found.
						if( avatar )
						{
							cmd.CommandText = string.Format(
								"SELECT {0}.filename, {0}.extension, {0}.created, {0}.contentType, {0}.filesize, {0}.content, {0}.userID, {0}.id, {2}.ip FROM {0} INNER JOIN {2} ON {0}.ipID = {2}.id INNER JOIN {1} ON {0}.id = {1}.imageID WHERE ({1}.id = @id)",
								Settings.Current.FormatTableName(tableName),
								Settings.Current.FormatTableName("Avatar"),
								Settings.Current.FormatTableName("IP"));
						}
						else
						{
							cmd.CommandText = string.Format(
								"SELECT {0}.filename, {0}.extension, {0}.created, {0}.contentType, {0}.filesize, {0}.content, {0}.userID, {0}.id, {1}.ip FROM {0} INNER JOIN {1} ON {0}.ipID = {1}.id WHERE ({0}.id = @id)",
								Settings.Current.FormatTableName(tableName),
								Settings.Current.FormatTableName("IP"));
						}
						cmd.Parameters.Add( "@id", id );
						using(SqlDataReader reader = cmd.ExecuteReader())
						{
							// The avatar flag is passed along so the exception can tell which kind
							// of id was missing.
							if(!reader.Read()) throw new DataNotFoundException( this.GetType(), id, avatar );
							LoadFromReader( reader );
						}
					}
					txn.Commit();
				}
				catch
				{
					txn.Rollback();
					throw;
				}
			}
			MarkOld();
		}

		override protected void Insert()
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction txn = conn.BeginTransaction( IsolationLevel.ReadUncommitted );
				try
				{
					// These are set before the command so they become parameters. They stay
					// readable through the properties after the insert.
					this._ip = RalbeTo.Components.IP.CurrentIP;
					this._userID = RalbeTo.Security.User.CurrentUser.ID;
					this._created = DateTime.UtcNow;
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.Transaction = txn;
						// The first batch part reuses the IP row for this address or inserts one
						// and takes its identity. The assignments produce no result set, so
						// ExecuteScalar returns the image id from the final SELECT @@IDENTITY.
						cmd.CommandText = string.Format( "DECLARE @ipID int; SELECT  @ipID = NULL; SELECT @ipID = id from {0} where {0}.ip = @ip; if (@ipID is NULL) begin insert into {0} (ip) values(@ip); select @ipID = @@identity; end;",Settings.Current.FormatTableName("IP"));
						cmd.CommandText += string.Format( "INSERT INTO {0}(filename, extension, contentType, created, filesize, content, userID, ipID)VALUES (@filename,@extension,@contentType, @created,@filesize,@content,@userID,@ipID);SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName) );
						cmd.Parameters.Add( "@ip", this._ip );
						cmd.Parameters.Add( "@filename",this._filename );
						cmd.Parameters.Add( "@extension", this._extension );
						cmd.Parameters.Add( "@contentType", this._contentType);
						cmd.Parameters.Add( "@created", this._created );
						cmd.Parameters.Add( "@filesize", this._filesize );
						cmd.Parameters.Add( "@userID", this._userID );
						cmd.Parameters.Add( "@content", this._image);
						this._id= Convert.ToInt32(cmd.ExecuteScalar());
					}
					// Fired before commit with the transaction, so handlers can write in the same
					// transaction. A handler that throws rolls back the image insert.
					ComponentCoordinator.Coordinator.TriggerEvent( InsertedEvent, this, new DataEventArgs( this.ID, txn ) );
					txn.Commit();
				}
				catch
				{
					txn.Rollback();
					throw;
				}
			}
			MarkOld();
			// Fired after commit and MarkOld, with a Clone of the image rather than this instance.
			ComponentCoordinator.Coordinator.TriggerAsyncEvent( AsyncInsertedEvent, this.Clone(), EventArgs.Empty );
		}

		/// <summary>
		/// The order is before event, delete, after event, commit. Handlers of both synchronous
		/// events share the transaction, and any failure rolls back the delete.
		/// </summary>
		public static void Delete( int id )
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction txn = conn.BeginTransaction( IsolationLevel.ReadUncommitted );
				try
				{
					ComponentCoordinator.Coordinator.TriggerEvent( BeforeDeleteEvent, typeof(Image), new DataEventArgs( id, txn ) );
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.Transaction = txn;
						cmd.CommandText = string.Format( "DELETE FROM {0} WHERE (id = @id)", Settings.Current.FormatTableName(tableName) );
						cmd.Parameters.Add( "@id", id );
						cmd.ExecuteNonQuery();
					}
					ComponentCoordinator.Coordinator.TriggerEvent( AfterDeleteEvent, typeof(Image), new DataEventArgs( id, txn ) );
					txn.Commit();
				}
				catch
				{
					txn.Rollback();
					throw;
				}
			}
			// Fires only after a successful commit. It passes no transaction because the
			// connection is already closed.
			ComponentCoordinator.Coordinator.TriggerAsyncEvent( AsyncDeletedEvent, typeof(Image), new DataEventArgs( id, null ) );
		}

		#endregion

		#region criteria classes

		[Serializable]
		private class Criteria
		{
			public int id = 0;
			public bool avatarID = false;
			public Criteria( int _id )
			{
				id = _id;
			}
			public Criteria( int _id, bool avatar )
			{
				id = _id;
				avatarID = avatar;
			}
		}
		#endregion

		#region Thumbnail stuffs
		/// <summary>
		/// Abort callback required by GetThumbnailImage. Returning false means it never asks to
		/// stop.
		/// </summary>
		private static bool DummyCB()
		{
			return false;
		}

		/// <summary>
		/// Decodes the stream, scales the image to exactly width by height, and encodes it as JPEG
		/// with the cached encoder and quality. Any failure returns null, including unreadable
		/// data, invalid sizes or no JPEG encoder being found.
		/// </summary>
		public static byte[] GetThumbnail( Stream str, int width, int height )
		{
			try
			{
				using(System.Drawing.Image bmpSource = System.Drawing.Image.FromStream(str))
				{
					System.Drawing.Image smallImage = new Bitmap( width, height );
					smallImage.Dispose();
					using(smallImage = bmpSource.GetThumbnailImage(width, height, new System.Drawing.Image.GetThumbnailImageAbort( DummyCB ),System.IntPtr.Zero))
					{
						MemoryStream memoryStream = new MemoryStream();
						smallImage.Save(memoryStream,  JpegEncoder, JpegParams);
						memoryStream.Position = 0;
						memoryStream.Close();
						// ToArray still works after Close and holds just the encoded image.
						return memoryStream.ToArray();
					}
				}
			}
			catch
			{
				return null;
			}
		}

		public static byte[] GetFromStream( Stream strm )
		{
			// This assumes a seekable stream positioned at its start, and reads until it is full or
			// the stream ends.
			byte[] file = new byte[strm.Length];
			// The array always has the stream's full Length. If the stream ends early, for example
			// 6 of 10 bytes, the last 4 bytes stay zero.
			int read = 0, n;
			while(read < file.Length && (n = strm.Read(file, read, file.Length - read)) > 0)
				read += n;
			return file;
		}
		#endregion

		/// <summary>
		/// Encoder Parameters for Jpeg thumbnails
		/// </summary>
		public static EncoderParameters JpegParams
		{
			get
			{
				// Built once and cached in a static field, so the quality from
				// Application.JpegImageQuality is read only on first use.
				if(_jpegParams == null)
				{
					_jpegParams = new EncoderParameters(1);
					_jpegParams.Param[0] = new EncoderParameter( Encoder.Quality, Application.JpegImageQuality );
				}
				return _jpegParams;
			}
		}

		/// <summary>
		/// Encoder Info for saving as a jpeg.
		/// </summary>
		public static ImageCodecInfo JpegEncoder
		{
			get
			{
				// A separate flag caches the result even when the lookup returns null, so the
				// encoder list is scanned only once.
				if(!_jpegEncoderLoaded)
				{
					_jpegEncoder = GetEncoderInfo( "image/jpeg" );
					_jpegEncoderLoaded = true;
				}
				return _jpegEncoder;
			}
		}
		private static EncoderParameters _jpegParams = null;
		private static ImageCodecInfo _jpegEncoder = null;
		private static bool _jpegEncoderLoaded = false;



		/// <summary>
		/// Linear scan for an exact MIME type match. Returns null when no installed encoder
		/// matches.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for(j = 0; j < encoders.Length; ++j)
			{
				if(encoders[j].MimeType == mimeType)
					return encoders[j];    
			}
			return null;
		}
	}
}
