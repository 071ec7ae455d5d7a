/*
 * Category reads and writes forum category rows through ComponentBase's Load, Insert and Update
 * overrides, with name and description checked against broken rules as they are set. Sort order is
 * never edited directly: Insert appends after the highest value, and MoveUp and MoveDown swap with
 * a neighbour at once, both through Forum's static helpers. ReadOnlyCategories builds a listing of
 * categories with their forums, and LoadModeratableReadOnly filters it for the current user.
 * Delete removes each of a category's forums, then the category row, in one serializable
 * transaction. Every write first checks ManagePermission.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A forum category: a named, ordered group of forums.
	/// </summary>
	[Serializable]
	[Permission("Manage Forums", "The ability to create, edit, order and delete forum categories and forums.", Category.ManagePermission)]
	public class Category : ComponentBase {
		/// <summary>
		/// Guid of the manage forums permission, checked by Category and Forum.
		/// </summary>
		public const string ManagePermission = "49a2560a-efe8-486d-87e3-79c8898ed59d";

		/// <summary>
		/// Always passed through Settings.Current.FormatTableName before it goes into SQL text.
		/// </summary>
		public const string tableName = "Category";

		#region member data
		private int _id = Settings.Current.NullIntID;
		private string _name = string.Empty;
		private string _description = string.Empty;
		private int _sortOrder = 0;
		private DateTime _created = Settings.Current.NullDateTime;
		#endregion

		#region Constructors
		/// <summary>
		/// NameReq starts broken, so a new category stays invalid until a non-empty name is set.
		/// </summary>
		private Category() {
			this.BrokenRules.Assert("NameReq", "Name is a required field.", "Name", true);
		}

		/// <summary>
		/// A new, unsaved category.
		/// </summary>
		public static Category NewCategory() {
			return new Category();
		}

		/// <summary>
		/// Loads a category, throwing DataNotFoundException when there is none with that id.
		/// </summary>
		public static Category LoadCategory(int id) {
			Category c = new Category();
			c.Load(new Criteria(id));
			return c;
		}
		#endregion

		#region Properties
		public int ID {
			get { return _id; }
		}

		public string Name {
			get { return _name; }
			// Null becomes empty and the value is trimmed; rules and the dirty mark change only
			// when the trimmed value differs, so setting " News " over "News" does nothing.
			set {
				if (value == null)
					value = string.Empty;
				if (_name != value.Trim()) {
					_name = value.Trim();
					// Whitespace-only input trims to empty and breaks NameReq again.
					this.BrokenRules.Assert("NameReq", "Name is a required field.", "Name", _name == string.Empty);
					this.BrokenRules.Assert("NameLen", "Name must be 256 characters or less.", "Name", _name.Length > 256);
					this.MarkDirty();
				}
			}
		}

		public string Description {
			get { return _description; }
			set {
				if (value == null)
					value = string.Empty;
				if (_description != value.Trim()) {
					_description = value.Trim();
					// Length is checked after trimming, so trailing spaces do not count toward the
					// 1024 limit.
					this.BrokenRules.Assert("DescriptionLen", "Description must be 1024 characters or less.", "Description", _description.Length > 1024);
					this.MarkDirty();
				}
			}
		}
		#endregion

		#region Ordering
		/// <summary>
		/// Swaps places with the category before this one, and saves at once.
		/// </summary>
		public void MoveUp() {
			Move(true);
		}

		/// <summary>
		/// Swaps places with the category after this one, and saves at once.
		/// </summary>
		public void MoveDown() {
			Move(false);
		}

		/// <summary>
		/// Writes straight to the database in its own transaction rather than marking the object
		/// dirty; Update never writes sortOrder.
		/// </summary>
		private void Move(bool up) {
			CheckPermission();
			// Null scope makes the swap range over the whole category table; the returned order
			// keeps _sortOrder in step with the row, unchanged when there is no neighbour.
			_sortOrder = Forum.SwapSortOrder(Settings.Current.FormatTableName(tableName), _id, _sortOrder, up, null, null);
		}
		#endregion

		#region Read only lists
		/// <summary>
		/// All categories in sort order, each with its forums in sort order.
		/// </summary>
		public static ReadOnlyCategoryCollection ReadOnlyCategories {
			// Queries afresh on every get; both reads share one ReadCommitted transaction on one
			// connection.
			get {
				ReadOnlyCategoryCollection list = new ReadOnlyCategoryCollection();
				using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
					cn.Open();
					SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
					try {
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							// Ties in sortOrder are broken by id, so the order is stable.
							cm.CommandText = string.Format("select id, name from {0} order by sortOrder, id", Settings.Current.FormatTableName(tableName));
							using (SqlDataReader reader = cm.ExecuteReader()) {
								while (reader.Read())
									list.Add(new ReadOnlyCategory(reader));
							}
						}
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							// Forums come in their own sort order, and each is appended under its
							// category, so every category's forum list keeps that order.
							cm.CommandText = string.Format("select id, categoryID, name from {0} order by sortOrder, id", Settings.Current.FormatTableName(Forum.tableName));
							using (SqlDataReader reader = cm.ExecuteReader()) {
								while (reader.Read()) {
									// A forum whose categoryID matches no loaded category gets
									// null here and is left out of the listing.
									ReadOnlyCategory c = list.FindByID(Convert.ToInt32(reader["categoryID"]));
									if (c != null)
										c.forums.Add(new Forum.ReadOnlyForum(reader));
								}
							}
						}
						trans.Commit();
					} catch {
						trans.Rollback();
						throw;
					}
				}
				return list;
			}
		}

		/// <summary>
		/// Categories holding at least one forum the current user may moderate; root sees them all.
		/// Only those forums are listed under each.
		/// </summary>
		public static ReadOnlyCategoryCollection LoadModeratableReadOnly() {
			// Builds on a freshly loaded listing, so replacing each category's forums below
			// changes no shared list.
			ReadOnlyCategoryCollection list = new ReadOnlyCategoryCollection();
			foreach (ReadOnlyCategory c in ReadOnlyCategories) {
				ArrayList moderatable = new ArrayList();
				// The permission check runs once per forum; root skips it.
				foreach (Forum.ReadOnlyForum f in c.forums)
					if (User.CurrentUser.IsRoot || ForumPermission.GetForUser(User.CurrentUser.ID, f.ID).CanModerate)
						moderatable.Add(f);
				// Categories left with no moderatable forum are dropped entirely.
				if (moderatable.Count > 0) {
					c.forums = moderatable;
					list.Add(c);
				}
			}
			return list;
		}
		#endregion

		#region Data access
		private void CheckPermission() {
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
		}

		/// <summary>
		/// Criteria must be this class's private Criteria; any other object makes c null and c.ID
		/// throws.
		/// </summary>
		protected override void Load(object criteria) {
			Criteria c = criteria as Criteria;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id, name, description, sortOrder, created from {0} where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", c.ID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							// A missing row throws before any field is changed.
							if (!reader.Read())
								throw new DataNotFoundException(GetType(), c.ID);
							_id = Convert.ToInt32(reader["id"]);
							_name = Convert.ToString(reader["name"]);
							_description = Convert.ToString(reader["description"]);
							_sortOrder = Convert.ToInt32(reader["sortOrder"]);
							_created = Convert.ToDateTime(reader["created"]);
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			// A row loaded from the table is taken to have a name, so the rule set by the
			// constructor is cleared.
			this.BrokenRules.Assert("NameReq", "Name is a required field.", "Name", false);
			MarkOld();
		}

		/// <summary>
		/// _created is stamped in UTC before the transaction opens, so a failed insert still leaves
		/// it set on the object.
		/// </summary>
		protected override void Insert() {
			CheckPermission();
			_created = DateTime.UtcNow;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					// Reads max(sortOrder) inside the same serializable transaction as the insert;
					// an empty table gives 0, a highest value of 4 gives 5.
					_sortOrder = Forum.NextSortOrder(Settings.Current.FormatTableName(tableName), null, trans);
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The trailing SELECT @@IDENTITY returns the new row's identity, read by
						// ExecuteScalar into _id.
						cm.CommandText = string.Format("insert into {0} (name, description, sortOrder, created) values (@name, @description, @sortOrder, @created);SELECT @@IDENTITY", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@name", _name);
						cm.Parameters.Add("@description", _description);
						cm.Parameters.Add("@sortOrder", _sortOrder);
						cm.Parameters.Add("@created", _created);
						_id = Convert.ToInt32(cm.ExecuteScalar());
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			MarkOld();
		}

		protected override void Update() {
			CheckPermission();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Only name and description are written; sortOrder and created keep their
						// stored values.
						cm.CommandText = string.Format("update {0} set name = @name, description = @description where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@name", _name);
						cm.Parameters.Add("@description", _description);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			MarkOld();
		}

		/// <summary>
		/// Deletes the category with its forums and everything posted in them. An unknown id
		/// deletes nothing.
		/// </summary>
		public static void Delete(int id) {
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					// All forum ids are read and the reader is closed before any forum is deleted,
					// since the same connection must be free to run each Forum.Delete command.
					ArrayList forums = new ArrayList();
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id from {0} where categoryID = @id", Settings.Current.FormatTableName(Forum.tableName));
						cm.Parameters.Add("@id", id);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								forums.Add(Convert.ToInt32(reader["id"]));
						}
					}
					// Each forum and its dependent rows go first, inside this transaction, so a
					// failure anywhere rolls back the whole category delete.
					foreach (int forumID in forums)
						Forum.Delete(forumID, trans);
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// An unknown id finds no forums above and deletes zero rows here without
						// error.
						cm.CommandText = string.Format("delete from {0} where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", id);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}
		#endregion

		#region Support classes
		/// <summary>
		/// Carries the id from LoadCategory into Load.
		/// </summary>
		[Serializable]
		private class Criteria {
			public int ID;
			public Criteria(int id) {
				ID = id;
			}
		}

		/// <summary>
		/// A category as listed, with the forums it holds.
		/// </summary>
		[Serializable]
		public class ReadOnlyCategory : ReadOnlyDataList {
			/// <summary>
			/// Internal so Category's loaders can append forums and replace the whole list when
			/// filtering.
			/// </summary>
			internal ArrayList forums = new ArrayList();

			internal ReadOnlyCategory(IDataReader reader) {
				LoadFromReader(reader);
			}

			protected override string[] DataKeys {
				get { return new string[] { "id", "name" }; }
			}

			public int ID {
				get { return Convert.ToInt32(this.InnerDictionary["id"]); }
			}

			public string Name {
				get { return Convert.ToString(this.InnerDictionary["name"]); }
			}

			/// <summary>
			/// Returns a new typed array on every call; changing it does not change the category's
			/// list.
			/// </summary>
			public Forum.ReadOnlyForum[] Forums {
				get { return (Forum.ReadOnlyForum[])forums.ToArray(typeof(Forum.ReadOnlyForum)); }
			}
		}

		[Serializable]
		public class ReadOnlyCategoryCollection : CollectionBase {
			internal void Add(ReadOnlyCategory c) {
				this.InnerList.Add(c);
			}

			public ReadOnlyCategory this[int index] {
				get { return this.InnerList[index] as ReadOnlyCategory; }
			}

			/// <summary>
			/// Linear scan, returning null when no category has the id; called once per forum row
			/// while building the listing.
			/// </summary>
			internal ReadOnlyCategory FindByID(int id) {
				foreach (ReadOnlyCategory c in this.InnerList)
					if (c.ID == id)
						return c;
				return null;
			}
		}
		#endregion
	}
}
