/*
 * Forum stores one forum row within a category, validated like Category but also requiring a
 * category id. Its static helpers SwapSortOrder and NextSortOrder keep a per-scope sort order for
 * both forums and categories: new rows append after the highest value, and moves swap sortOrder
 * with the nearest neighbour in one serializable transaction. Delete(int, SqlTransaction) removes
 * a forum with its messages, topics, search index entries, watches and permissions, and
 * Category.Delete calls it inside its own transaction. LoadModeratableReadOnly and CountPosts are
 * read-only queries for listings.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A forum: an ordered place inside a category that holds topics. Managed under the
	/// Category.ManagePermission.
	/// </summary>
	[Serializable]
	public class Forum : ComponentBase {
		/// <summary>
		/// Always passed through Settings.Current.FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "Forum";

		#region member data
		private int _id = Settings.Current.NullIntID;
		/// <summary>
		/// Starts at NullIntID, the value the CategoryReq rule treats as no category.
		/// </summary>
		private int _categoryID = Settings.Current.NullIntID;
		private string _name = string.Empty;
		private string _description = string.Empty;
		private int _sortOrder = 0;
		private DateTime _created = Settings.Current.NullDateTime;
		#endregion

		#region Constructors
		/// <summary>
		/// Both rules start broken: a new forum needs a non-empty name and a category id other than
		/// NullIntID before it is valid.
		/// </summary>
		private Forum() {
			this.BrokenRules.Assert("NameReq", "Name is a required field.", "Name", true);
			this.BrokenRules.Assert("CategoryReq", "Category is a required field.", "CategoryID", true);
		}

		public static Forum NewForum() {
			return new Forum();
		}

		/// <summary>
		/// Loads a forum, throwing DataNotFoundException when there is none with that id.
		/// </summary>
		public static Forum LoadForum(int id) {
			Forum f = new Forum();
			f.Load(new Criteria(id));
			return f;
		}
		#endregion

		#region Properties
		public int ID {
			get { return _id; }
		}

		/// <summary>
		/// Setting NullIntID breaks CategoryReq again; any other value clears it. Saving a new
		/// category id moves the forum but keeps its sortOrder.
		/// </summary>
		public int CategoryID {
			get { return _categoryID; }
			set {
				if (_categoryID != value) {
					_categoryID = value;
					this.BrokenRules.Assert("CategoryReq", "Category is a required field.", "CategoryID", _categoryID == Settings.Current.NullIntID);
					this.MarkDirty();
				}
			}
		}

		public string Name {
			get { return _name; }
			set {
				if (value == null)
					value = string.Empty;
				// Null becomes empty and the value is trimmed; rules and the dirty mark change
				// only when the trimmed value differs.
				if (_name != value.Trim()) {
					_name = value.Trim();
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
					this.BrokenRules.Assert("DescriptionLen", "Description must be 1024 characters or less.", "Description", _description.Length > 1024);
					this.MarkDirty();
				}
			}
		}
		#endregion

		#region Ordering
		/// <summary>
		/// Swaps places with the forum before this one in its category, and saves at once.
		/// </summary>
		public void MoveUp() {
			CheckPermission();
			// The scope keeps the swap among forums of the same category; a forum in another
			// category is never picked as neighbour.
			_sortOrder = SwapSortOrder(Settings.Current.FormatTableName(tableName), _id, _sortOrder, true, "categoryID", _categoryID);
		}

		/// <summary>
		/// Swaps places with the forum after this one in its category, and saves at once.
		/// </summary>
		public void MoveDown() {
			CheckPermission();
			_sortOrder = SwapSortOrder(Settings.Current.FormatTableName(tableName), _id, _sortOrder, false, "categoryID", _categoryID);
		}

		/// <summary>
		/// Swaps the sortOrder of a row with its neighbour (within rows having the same scope column
		/// value when one is given) and returns the row's new sortOrder.
		/// </summary>
		internal static int SwapSortOrder(string table, int id, int sortOrder, bool up, string scopeColumn, object scopeValue) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					int otherID = Settings.Current.NullIntID;
					// Starts equal to sortOrder so that, with no neighbour, the row is left alone
					// and its current order is returned.
					int otherOrder = sortOrder;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Moving up takes the nearest smaller sortOrder, moving down the nearest
						// larger. With orders 1, 2, 3 and this row at 3, up picks the row at 2.
						// Rows with an equal sortOrder are never picked.
						cm.CommandText = string.Format("select top 1 id, sortOrder from {0} where sortOrder {1} @sortOrder{2} order by sortOrder {3}",
							table, up ? "<" : ">", scopeColumn == null ? "" : " and " + scopeColumn + " = @scope", up ? "desc" : "asc");
						cm.Parameters.Add("@sortOrder", sortOrder);
						if (scopeColumn != null)
							cm.Parameters.Add("@scope", scopeValue);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (reader.Read()) {
								otherID = Convert.ToInt32(reader["id"]);
								otherOrder = Convert.ToInt32(reader["sortOrder"]);
							}
						}
					}
					// Only when a neighbour was found are both rows updated.
					if (otherID != Settings.Current.NullIntID) {
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							// Both updates run in one batch: in the example this row gets 2, the
							// neighbour gets 3, and 2 is returned.
							cm.CommandText = string.Format("update {0} set sortOrder = @otherOrder where id = @id;update {0} set sortOrder = @sortOrder where id = @otherID", table);
							cm.Parameters.Add("@id", id);
							cm.Parameters.Add("@otherID", otherID);
							cm.Parameters.Add("@sortOrder", sortOrder);
							cm.Parameters.Add("@otherOrder", otherOrder);
							cm.ExecuteNonQuery();
						}
					}
					trans.Commit();
					// The caller stores this as its own sortOrder.
					return otherOrder;
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// One past the highest sortOrder in the table (within the scope when one is given).
		/// </summary>
		internal static int NextSortOrder(string table, string scope, SqlTransaction trans) {
			using (SqlCommand cm = trans.Connection.CreateCommand()) {
				cm.Transaction = trans;
				// The scope is appended as raw SQL text after where; a null scope takes the
				// maximum over the whole table.
				cm.CommandText = string.Format("select max(sortOrder) from {0}{1}", table, scope == null ? "" : " where " + scope);
				object o = cm.ExecuteScalar();
				// An empty table or scope yields DBNull and so 0; otherwise one past the maximum,
				// so a maximum of 7 gives 8.
				return o == null || Convert.IsDBNull(o) ? 0 : Convert.ToInt32(o) + 1;
			}
		}
		#endregion

		#region Read only lists
		/// <summary>
		/// The forums of a category that the current user may moderate; root gets them all.
		/// </summary>
		public static ReadOnlyForum[] LoadModeratableReadOnly(int categoryID) {
			// Reloads and filters every category, then keeps only the one asked for.
			foreach (Category.ReadOnlyCategory c in Category.LoadModeratableReadOnly())
				if (c.ID == categoryID)
					return c.Forums;
			// Reached when the category does not exist or has no forum the user may moderate.
			return new ReadOnlyForum[0];
		}
		#endregion

		#region Data access
		private void CheckPermission() {
			if (!User.CurrentUser.HasPermission(Category.ManagePermission))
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
						cm.CommandText = string.Format("select id, categoryID, name, description, sortOrder, created from {0} where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", c.ID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (!reader.Read())
								throw new DataNotFoundException(GetType(), c.ID);
							_id = Convert.ToInt32(reader["id"]);
							_categoryID = Convert.ToInt32(reader["categoryID"]);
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
			// A stored row is taken to have a name and a category, so both constructor rules are
			// cleared.
			this.BrokenRules.Assert("NameReq", "Name is a required field.", "Name", false);
			this.BrokenRules.Assert("CategoryReq", "Category is a required field.", "CategoryID", false);
			MarkOld();
		}

		protected override void Insert() {
			CheckPermission();
			_created = DateTime.UtcNow;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					// The category id is formatted into the scope, so the new forum goes after the
					// last forum of its own category, not of the whole table.
					_sortOrder = NextSortOrder(Settings.Current.FormatTableName(tableName), "categoryID = " + _categoryID.ToString(), trans);
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The trailing SELECT @@IDENTITY returns the new row's identity, read by
						// ExecuteScalar into _id.
						cm.CommandText = string.Format("insert into {0} (categoryID, name, description, sortOrder, created) values (@categoryID, @name, @description, @sortOrder, @created);SELECT @@IDENTITY", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@categoryID", _categoryID);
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
						// sortOrder and created are not written; only MoveUp and MoveDown change
						// sortOrder.
						cm.CommandText = string.Format("update {0} set categoryID = @categoryID, name = @name, description = @description where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@categoryID", _categoryID);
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
		/// Deletes the forum with its topics, messages and permissions.
		/// </summary>
		public static void Delete(int id) {
			// Opens its own serializable transaction and delegates, so the permission check and
			// commit happen here rather than in the shared overload.
			if (!User.CurrentUser.HasPermission(Category.ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					Delete(id, trans);
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Does no permission check and neither commits nor rolls back; the caller owns the
		/// transaction and must check permission first.
		/// </summary>
		internal static void Delete(int id, SqlTransaction trans) {
			using (SqlCommand cm = trans.Connection.CreateCommand()) {
				cm.Transaction = trans;
				// Search index and watch rows are deleted first because their subqueries read the
				// message and topic rows that later statements remove; then messages, topics,
				// permissions and finally the forum row go. An unknown id deletes nothing.
				cm.CommandText = string.Format("delete from {0} where messageID in (select id from {1} where forumID = @id);" +
					"delete from {2} where topicID in (select id from {3} where forumID = @id);" +
					"delete from {1} where forumID = @id;delete from {3} where forumID = @id;" +
					"delete from {4} where forumID = @id;delete from {5} where id = @id",
					Settings.Current.FormatTableName(SearchIndex.tableName), Settings.Current.FormatTableName(Message.tableName),
					Settings.Current.FormatTableName(Topic.watchedTableName), Settings.Current.FormatTableName(Topic.tableName),
					Settings.Current.FormatTableName(ForumPermission.tableName), Settings.Current.FormatTableName(tableName));
				cm.Parameters.Add("@id", id);
				cm.ExecuteNonQuery();
			}
		}
		#endregion

		#region Statistics
		/// <summary>
		/// The number of approved messages in a forum's topics.
		/// </summary>
		public static int CountPosts(int forumID) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					int count;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Private and unapproved messages are excluded; the count reads the
						// message table's own forumID column.
						cm.CommandText = string.Format("select count(*) from {0} where forumID = @id and isPrivate = 0 and isApproved = 1", Settings.Current.FormatTableName(Message.tableName));
						cm.Parameters.Add("@id", forumID);
						count = Convert.ToInt32(cm.ExecuteScalar());
					}
					trans.Commit();
					return count;
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}
		#endregion

		#region Support classes
		/// <summary>
		/// Carries the id from LoadForum into Load.
		/// </summary>
		[Serializable]
		private class Criteria {
			public int ID;
			public Criteria(int id) {
				ID = id;
			}
		}

		/// <summary>
		/// A forum as listed under its category.
		/// </summary>
		[Serializable]
		public class ReadOnlyForum : ReadOnlyDataList {
			internal ReadOnlyForum(IDataReader reader) {
				LoadFromReader(reader);
			}

			/// <summary>
			/// Names id and name, the two keys the ID and Name properties read back.
			/// </summary>
			protected override string[] DataKeys {
				get { return new string[] { "id", "name" }; }
			}

			/// <summary>
			/// Converted from the stored entry on every read.
			/// </summary>
			public int ID {
				get { return Convert.ToInt32(this.InnerDictionary["id"]); }
			}

			public string Name {
				get { return Convert.ToString(this.InnerDictionary["name"]); }
			}
		}
		#endregion
	}
}
