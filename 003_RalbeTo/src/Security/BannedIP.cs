using System;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Security {
	/// <summary>
	/// A banned IP address: a wildcard pattern (* and ?) that requests are matched against.
	/// </summary>
	[Serializable]
	[Permission("Manage Banned IPs", "The ability to manage IP addresses that are banned from the site.", BannedIP.ManagePermission)]
	public class BannedIP : ComponentBase {
		public const string ManagePermission = "ccaa0506-68ee-406b-8ccb-441fd695a051";

		public const string tableName = "BannedIPs";

		private int _id = Settings.Current.NullIntID;
		private Wildcard _value = new Wildcard(string.Empty);

		private BannedIP(int id, string value) {
			_id = id;
			_value = new Wildcard(value);
			MarkOld();
		}

		private BannedIP() {
		}

		public static BannedIP NewBannedIP(Wildcard value) {
			BannedIP b = new BannedIP();
			b.BrokenRules.Assert("ValueReq", "IP is a required field.", "IP", true);
			b.IP = value;
			return b;
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		public Wildcard IP {
			get { return _value; }
			set {
				string text = value == null || value.ToString() == null ? string.Empty : value.ToString().Trim();
				if (_value.ToString() != text) {
					_value = new Wildcard(text);
					this.BrokenRules.Assert("ValueReq", "IP is a required field.", "IP", text == string.Empty);
					this.BrokenRules.Assert("ValueLen", "IP must be 64 characters or less.", "IP", text.Length > 64);
					this.BrokenRules.Assert("ValueDup", "IP is already banned.", "IP", text != string.Empty && GetAll().FindByValue(text, _id));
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
			_id = Convert.ToInt32(Execute("insert into {0} (ip) values (@value);SELECT @@IDENTITY", _id, _value.ToString()));
			MarkOld();
		}

		protected override void Update() {
			Execute("update {0} set ip = @value where id = @id", _id, _value.ToString());
			MarkOld();
		}

		public static void Delete(int id) {
			Execute("delete from {0} where id = @id", id, string.Empty);
		}

		public static BannedIPCollection GetAll() {
			BannedIPCollection list = new BannedIPCollection();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id, ip from {0} order by ip", Settings.Current.FormatTableName(tableName));
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								list.Add(new BannedIP(Convert.ToInt32(reader["id"]), Convert.ToString(reader["ip"])));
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
		public sealed class BannedIPCollection : ComponentCollectionBase {
			public int Add(BannedIP o) {
				return base.InnerList.Add(o);
			}

			public BannedIP this[int index] {
				get { return base.InnerList[index] as BannedIP; }
			}

			public BannedIP FindByID(int id) {
				foreach (BannedIP b in base.InnerList)
					if (b.ID == id)
						return b;
				return null;
			}

			/// <summary>
			/// The entry written exactly as given (case-insensitive), not one that only matches it.
			/// </summary>
			public BannedIP FindByIP(string value) {
				foreach (BannedIP b in base.InnerList)
					if (string.Compare(b._value.ToString(), value, true) == 0)
						return b;
				return null;
			}

			/// <summary>
			/// True when any entry's pattern matches the value.
			/// </summary>
			public bool IsBanned(string value) {
				foreach (BannedIP b in base.InnerList)
					if (b._value.IsMatch(value))
						return true;
				return false;
			}

			internal bool FindByValue(string value, int exceptID) {
				BannedIP b = FindByIP(value);
				return b != null && b.ID != exceptID;
			}

		}
	}
}
