using System;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Security {
	/// <summary>
	/// A banned username: a wildcard pattern (* and ?) that usernames given at sign-up are matched against.
	/// </summary>
	[Serializable]
	[Permission("Manage Banned Usernames", "The ability to manage usernames that may not be used to sign up.", BannedUsername.ManagePermission)]
	public class BannedUsername : ComponentBase {
		public const string ManagePermission = "60ba25b3-b87c-42cc-906b-1b292d2f5e8a";

		public const string tableName = "BannedUsernames";

		private int _id = Settings.Current.NullIntID;
		private Wildcard _value = new Wildcard(string.Empty);

		private BannedUsername(int id, string value) {
			_id = id;
			_value = new Wildcard(value);
			MarkOld();
		}

		private BannedUsername() {
		}

		public static BannedUsername NewBannedUsername(Wildcard value) {
			BannedUsername b = new BannedUsername();
			b.BrokenRules.Assert("ValueReq", "Username is a required field.", "Name", true);
			b.Name = value;
			return b;
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		public Wildcard Name {
			get { return _value; }
			set {
				string text = value == null || value.ToString() == null ? string.Empty : value.ToString().Trim();
				if (_value.ToString() != text) {
					_value = new Wildcard(text);
					this.BrokenRules.Assert("ValueReq", "Username is a required field.", "Name", text == string.Empty);
					this.BrokenRules.Assert("ValueLen", "Username must be 64 characters or less.", "Name", text.Length > 64);
					this.BrokenRules.Assert("ValueDup", "Username is already banned.", "Name", text != string.Empty && GetAll().FindByValue(text, _id));
					this.MarkDirty();
				}
			}
		}
		#endregion

		#region Data access
		private static object Execute(string sql, int id, string value) {
			object result;
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format(sql, Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", id);
						cm.Parameters.Add("@value", value);
						result = cm.ExecuteScalar();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return result;
		}

		protected override void Insert() {
			_id = Convert.ToInt32(Execute("insert into {0} (username) values (@value);SELECT @@IDENTITY", _id, _value.ToString()));
			MarkOld();
		}

		protected override void Update() {
			Execute("update {0} set username = @value where id = @id", _id, _value.ToString());
			MarkOld();
		}

		public static void Delete(int id) {
			Execute("delete from {0} where id = @id", id, string.Empty);
		}

		public static BannedUsernameCollection GetAll() {
			BannedUsernameCollection list = new BannedUsernameCollection();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id, username from {0} order by username", Settings.Current.FormatTableName(tableName));
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								list.Add(new BannedUsername(Convert.ToInt32(reader["id"]), Convert.ToString(reader["username"])));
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
		#endregion

		[Serializable]
		public sealed class BannedUsernameCollection : ComponentCollectionBase {
			public int Add(BannedUsername o) {
				return base.InnerList.Add(o);
			}

			public BannedUsername this[int index] {
				get { return base.InnerList[index] as BannedUsername; }
			}

			public BannedUsername FindByID(int id) {
				foreach (BannedUsername b in base.InnerList)
					if (b.ID == id)
						return b;
				return null;
			}

			/// <summary>
			/// The entry written exactly as given (case-insensitive), not one that only matches it.
			/// </summary>
			public BannedUsername FindByName(string value) {
				foreach (BannedUsername b in base.InnerList)
					if (string.Compare(b._value.ToString(), value, true) == 0)
						return b;
				return null;
			}

			/// <summary>
			/// True when any entry's pattern matches the value.
			/// </summary>
			public bool IsBanned(string value) {
				foreach (BannedUsername b in base.InnerList)
					if (b._value.IsMatch(value))
						return true;
				return false;
			}

			internal bool FindByValue(string value, int exceptID) {
				BannedUsername b = FindByName(value);
				return b != null && b.ID != exceptID;
			}

		}
	}
}
