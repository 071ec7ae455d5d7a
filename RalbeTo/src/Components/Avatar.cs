/*
 * Persists an avatar record, a row holding an image id and a library-item flag, on top of
 * ComponentBase's new/dirty tracking. Instances come from NewAvatar, or from LoadAvatar, which
 * runs Load with a Criteria. Setters call MarkDirty, and ComponentBase.Save then picks Insert for
 * a new object or Update for a dirty one. Each database method opens its own connection and
 * transaction, rolls back and rethrows on any exception, and the instance methods call MarkOld
 * after committing. The static Delete and GetImageID work on a row id without an instance, and the
 * Image property loads its image lazily from ImageID.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

namespace RalbeTo.Components
{
	[Serializable()]
	internal class Avatar : RalbeTo.Core.ComponentBase
	{
		/// <summary>
		/// Every query passes this name through Settings.Current.FormatTableName rather than using
		/// it directly.
		/// </summary>
		public const string tableName = "Avatar";

		/// <summary>This event is triggered before the delete query is executed</summary>
		public const string BeforeDeleteEvent = "f837ff30-4599-40d3-b84a-dfaba8088381";

		/// <summary>This event is triggered after the delete query is executed</summary>
		public const string AfterDeleteEvent = "bd7fc575-c6ad-41bc-a5c8-d42a8952960c";
	
		#region ConstructionAndDestruction

		/// <summary>
		/// Stays at NullIntID until LoadFromReader or Insert stores the database id.
		/// </summary>
		int _id = Settings.Current.NullIntID;

		/// <summary>
		/// Cache behind the Image property; filled on first get or by the setter.
		/// </summary>
		Image _image;

		/// <summary>
		/// NullIntID here means no image, and the Image getter throws rather than loading it.
		/// </summary>
		int _imageID = Settings.Current.NullIntID;
		bool _isLibraryItem = false;

		/// <summary>
		/// Private, so callers must use NewAvatar, which gives an object ComponentBase treats as
		/// new and dirty, or LoadAvatar.
		/// </summary>
		private Avatar()
		{ }

		#endregion
		
		#region StaticMethods

		/// <summary>
		/// Creates a new instance of the <see cref="Avatar" /> class.
		/// </summary>
		public static Avatar NewAvatar()
		{
			return new Avatar();
		}

		/// <summary>
		/// Loads an instance of the <see cref="Avatar" /> class.
		/// </summary>
		/// <param name="id">Load the instance of this primary key.</param>
		public static Avatar LoadAvatar(int id)
		{
			Avatar obj = new Avatar();
			// Load throws DataNotFoundException when no row has this id, so a returned object
			// always holds a stored row.
			obj.Load(new Criteria(id));
			return obj;
		}

		#endregion
		
		#region  GettersAndSetters

		/// <summary>
		/// Gets the primary key. 
		/// </summary>
		public int ID
		{
			get { return _id; }
		}

		/// <summary>
		/// Gets or sets the library item flag.
		/// </summary>
		public bool IsLibraryItem
		{
			get { return _isLibraryItem; }
			set {
				// Only a real change marks the object dirty; assigning the current value leaves
				// IsDirty as it was.
				if (_isLibraryItem != value) {
					_isLibraryItem = value;
					MarkDirty();
				}
			}
		}
		
		public int ImageID
		{
			get { return _imageID; }
			set {
				if (_imageID != value) {
					_imageID = value;
					MarkDirty();
				}
			}
		}
		
		public Image Image
		{
			get {
				if (_image == null) {
					if (_imageID == Settings.Current.NullIntID) {
						throw new InvalidOperationException("Cannot load an image when the imageID is a null id");
					}

					_image = Image.LoadImage(_imageID);
				}

				return _image;
			}
			set {
				if (value.ID == Settings.Current.NullIntID) {
					throw new InvalidOperationException("Cannot load an set an image that has a nullID");
				}
				
				// Assigning a different instance with the same ID keeps the cached image and does
				// not mark the object dirty.
				if (_image == null || _image.ID != value.ID) {
					_image = value;

					_imageID = value.ID;

					MarkDirty();
				}
			}
		}

		#endregion

		#region ObjectCreationMethodsEtc

		/// <summary>
		/// Each column must be non-null, since Convert.ToInt32 and Convert.ToBoolean throw on
		/// DBNull.
		/// </summary>
		protected override void LoadFromReader(IDataReader reader)
		{
			_id = Convert.ToInt32(reader["id"]);
			_imageID = Convert.ToInt32(reader["imageID"]);
			_isLibraryItem = Convert.ToBoolean(reader["isLibraryItem"]);
		}

		protected override void Load(object criteria)
		{
			// The argument must be a Criteria; anything else makes the as-cast yield null and
			// reading .id throws.
			int _id = (criteria as Criteria).id;

			using (SqlConnection conn = new SqlConnection(Settings.Current.DBConnection)) {
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.RepeatableRead);

				try {
					using (SqlCommand command = conn.CreateCommand()) {
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id, imageID, isLibraryItem FROM {0} WHERE (id = @id)", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", _id);

						using (SqlDataReader reader = command.ExecuteReader()) {
							// A missing row throws inside the try, so the catch rolls the
							// transaction back before the exception leaves.
							if (!reader.Read()) {
								throw new DataNotFoundException(GetType(), _id);
							}

							LoadFromReader(reader);
						}
					}

					tx.Commit();
				} catch {
					tx.Rollback();
					throw;
				}
			}

			// Runs only after a successful commit, leaving the object not new and clean, so Save
			// does nothing until a setter marks it dirty.
			MarkOld();
		}

		protected override void Insert()
		{
			using (SqlConnection conn = new SqlConnection(Settings.Current.DBConnection)) {
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

				try {
					using (SqlCommand command = conn.CreateCommand()) {
						command.Transaction = tx;
						// The batch inserts the row and then selects the new identity, which
						// ExecuteScalar reads as the first column of the first row.
						command.CommandText = string.Format("Insert into {0} (imageID, isLibraryItem) VALUES (@imageID, @isLibraryItem); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
						
						command.Parameters.Add("@imageID", _imageID);
						command.Parameters.Add("@isLibraryItem", _isLibraryItem);

						_id = Convert.ToInt32(command.ExecuteScalar());
					}
				
					tx.Commit();
				} catch {
					tx.Rollback();
					throw;
				}
			}

			// From here on Save takes the Update path instead of inserting again.
			MarkOld();
		}

		protected override void Update()
		{
			using (SqlConnection conn = new SqlConnection(Settings.Current.DBConnection)) {
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

				try {
					using (SqlCommand command = conn.CreateCommand()) {
						command.Transaction = tx;
						command.CommandText = string.Format("Update {0} set isLibraryItem = @isLibraryItem, imageID = @imageID where id = @id", Settings.Current.FormatTableName(tableName));

						command.Parameters.Add("@id", _id);
						command.Parameters.Add("@imageID", _imageID);
						command.Parameters.Add("@isLibraryItem", _isLibraryItem);

						command.ExecuteNonQuery();
					}

					tx.Commit();
				} catch {
					tx.Rollback();
					throw;
				}
			}

			MarkOld();
		}
		
		/// <summary>
		/// Deletes an avatar row, its image row and every profile reference to it in one
		/// transaction; when deleteLibraryItem is false, library items are left in place.
		/// </summary>
		public static void Delete(int id, bool deleteLibraryItem)
		{
			using (SqlConnection conn = new SqlConnection(Settings.Current.DBConnection)) {
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

				try {
					// Handlers get the transaction, so work they do through it is undone by the
					// early returns below, which roll back.
					ComponentCoordinator.Coordinator.TriggerEvent(BeforeDeleteEvent, typeof(Avatar), new DataEventArgs(id, tx));

					int imageID = Settings.Current.NullIntID;

					using (SqlCommand command = conn.CreateCommand()) {
						command.Transaction = tx;

						SqlParameter paraIsLibraryItem = new SqlParameter("@isLibraryItem", SqlDbType.Bit);
						paraIsLibraryItem.Direction = ParameterDirection.Output;
						command.Parameters.Add(paraIsLibraryItem);

						SqlParameter paraImageID = new SqlParameter("@imageID", SqlDbType.Int);
						paraImageID.Direction = ParameterDirection.Output;
						command.Parameters.Add(paraImageID);

						command.Parameters.Add("@id", id);

						// A subquery over no matching row yields NULL, so a missing id surfaces as
						// DBNull in both output parameters.
						command.CommandText = string.Format("set @isLibraryItem = (select isLibraryItem from {0} where id = @id); set @imageID = (select imageID from {0} where id = @id);", Settings.Current.FormatTableName(tableName));
						command.ExecuteNonQuery();
						
						// DBNull means either no row with this id or a row without an image; both
						// end the delete with nothing removed.
						if (paraImageID.Value is DBNull) {
							//If there's no image return early
							tx.Rollback();
							return;
						}

						imageID = Convert.ToInt32(paraImageID.Value);
						
						if (!deleteLibraryItem && Convert.ToBoolean(paraIsLibraryItem.Value)) {
							//If we don't want to delete library items and this product
							//is a library item then just return early
							tx.Rollback();
							return;
						}
					}

					using (SqlCommand command = conn.CreateCommand()) {
						command.Transaction = tx;

						// Index {0} is the profile table, {1} this table and {2} the image table;
						// profile references are nulled before the avatar and image rows are
						// deleted.
						command.CommandText = string.Format("update {0} set avatarID = null where avatarID = @id; DELETE FROM {2} WHERE (id = @imageID); DELETE FROM {1} WHERE (id = @id)", Settings.Current.FormatTableName("sdUserProfile"), Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName("Image"));

						command.Parameters.Add("@id", id);
						command.Parameters.Add("@imageID", imageID);

						command.ExecuteNonQuery();
					}
					
					// Fires inside the same transaction, so an exception from a handler rolls back
					// the deletes too.
					ComponentCoordinator.Coordinator.TriggerEvent(AfterDeleteEvent, typeof(Avatar), new DataEventArgs(id, tx));

					tx.Commit();
				} catch {
					tx.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Reads an avatar's image id straight from the database without loading the object.
		/// </summary>
		public static int GetImageID(int avatarID)
		{
			int imageID = Settings.Current.NullIntID;

			using (SqlConnection conn = new SqlConnection(Settings.Current.DBConnection)) {
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.RepeatableRead);

				try {
					using (SqlCommand command = conn.CreateCommand()) {
						command.Transaction = tx;
						command.CommandText = string.Format("set @imageID = (select imageID from {0} where id = @id);", Settings.Current.FormatTableName(tableName));

						command.Parameters.Add("@id", avatarID);
						SqlParameter prmImageID = new SqlParameter("@imageID", SqlDbType.Int);
						prmImageID.Direction = ParameterDirection.Output;
						command.Parameters.Add(prmImageID);

						command.ExecuteNonQuery();

						// When no row matches, the value is DBNull and the conversion throws,
						// which the catch turns into a rollback and rethrow.
						imageID = Convert.ToInt32(prmImageID.Value);
					}
				
					tx.Commit();
				} catch {
					tx.Rollback();
					throw;
				}
			}

			return imageID;
		}

		#endregion

		#region Support

		/// <summary>
		/// Support class for its parent.
		/// </summary>
		[Serializable()]
		private class Criteria
		{
			/// <summary>
			/// Primary key handed from LoadAvatar to Load.
			/// </summary>
			public int id;

			public Criteria(int _id)
			{
				id = _id;
			}
		}

		#endregion
	}
}
