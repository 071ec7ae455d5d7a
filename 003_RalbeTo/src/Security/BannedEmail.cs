using System;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Security {
	/// <summary>
	/// A banned e-mail address: a wildcard pattern (* and ?) that e-mail addresses given at sign-up are matched against.
	/// </summary>
	[Serializable]
	[Permission("Manage Banned Emails", "The ability to manage e-mail addresses that may not be used to sign up.", BannedEmail.ManagePermission)]
	public class BannedEmail : ComponentBase {
		public const string ManagePermission = "dbedfccf-4502-48e3-b785-eae2f8fde715";

		public const string tableName = "BannedEmails";

		private int _id = Settings.Current.NullIntID;
		private Wildcard _value = new Wildcard(string.Empty);

		private BannedEmail(int id, string value) {
			_id = id;
			_value = new Wildcard(value);
			MarkOld();
		}

		private BannedEmail() {
		}

		public static BannedEmail NewBannedEmail(Wildcard value) {
			BannedEmail b = new BannedEmail();
			b.BrokenRules.Assert("ValueReq", "Email is a required field.", "Email", true);
			b.Email = value;
			return b;
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		public Wildcard Email {
			get { return _value; }
			set {
				string text = value == null || value.ToString() == null ? string.Empty : value.ToString().Trim();
				if (_value.ToString() != text) {
					_value = new Wildcard(text);
					this.BrokenRules.Assert("ValueReq", "Email is a required field.", "Email", text == string.Empty);
					this.BrokenRules.Assert("ValueLen", "Email must be 128 characters or less.", "Email", text.Length > 128);
					this.BrokenRules.Assert("ValueDup", "Email is already banned.", "Email", text != string.Empty && LoadAll().FindByValue(text, _id));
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
			_id = Convert.ToInt32(Execute("insert into {0} (email) values (@value);SELECT @@IDENTITY", _id, _value.ToString()));
			MarkOld();
		}

		protected override void Update() {
			Execute("update {0} set email = @value where id = @id", _id, _value.ToString());
			MarkOld();
		}

		public static void Delete(int id) {
			Execute("delete from {0} where id = @id", id, string.Empty);
		}

		public static BannedEmailCollection LoadAll() {
			BannedEmailCollection list = new BannedEmailCollection();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id, email from {0} order by email", Settings.Current.FormatTableName(tableName));
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								list.Add(new BannedEmail(Convert.ToInt32(reader["id"]), Convert.ToString(reader["email"])));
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
		public sealed class BannedEmailCollection : ComponentCollectionBase {
			public int Add(BannedEmail o) {
				return base.InnerList.Add(o);
			}

			public BannedEmail this[int index] {
				get { return base.InnerList[index] as BannedEmail; }
			}

			public BannedEmail FindByID(int id) {
				foreach (BannedEmail b in base.InnerList)
					if (b.ID == id)
						return b;
				return null;
			}

			/// <summary>
			/// The entry written exactly as given (case-insensitive), not one that only matches it.
			/// </summary>
			public BannedEmail FindByEmail(string value) {
				foreach (BannedEmail b in base.InnerList)
					if (string.Compare(b._value.ToString(), value, true) == 0)
						return b;
				return null;
			}

			/// <summary>
			/// True when any entry's pattern matches the value.
			/// </summary>
			public bool IsBanned(string value) {
				foreach (BannedEmail b in base.InnerList)
					if (b._value.IsMatch(value))
						return true;
				return false;
			}

			internal bool FindByValue(string value, int exceptID) {
				BannedEmail b = FindByEmail(value);
				return b != null && b.ID != exceptID;
			}

		}
	}
}
