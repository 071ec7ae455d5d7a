using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// What a role may do in a forum. A row with no forum is the role's default, used for every
	/// forum without a row of its own and for what belongs to no forum (private message
	/// attachments, IP moderation).
	/// </summary>
	[Serializable]
	[Permission("Manage Forum Permissions", "The ability to manage what each role may do in each forum.", ForumPermission.ManagePermission)]
	public class ForumPermission : ComponentBase {
		public const string ManagePermission = "079b0ed7-2d07-4fd8-88b4-be93997fc1e9";

		public const string tableName = "ForumPermission";

		/// <summary>
		/// Column names of the flags, in the order of the _flags array.
		/// </summary>
		private static readonly string[] columns = new string[] {
			"canView", "canRead", "canPost", "canReply", "canAttach", "canEdit", "canDelete",
			"canSticky", "canAnnounce", "canCreatePoll", "canDeletePoll", "canVote", "canModerate", "canEditOthers" };

		#region member data
		private int _id = Settings.Current.NullIntID;
		private int _roleID = Settings.Current.NullIntID;
		private int _forumID = Settings.Current.NullIntID;
		private bool[] _flags = new bool[14];
		#endregion

		#region Constructors
		/// <summary>
		/// A permission that grants everything (allowAll) or nothing; it is not tied to a role.
		/// </summary>
		public ForumPermission(bool allowAll) {
			for (int i = 0; i < _flags.Length; i++)
				_flags[i] = allowAll;
		}

		/// <summary>
		/// The permission of one role in one forum (NullIntID for the default). When there is no
		/// such row, a new one copying the role's default is returned.
		/// </summary>
		public static ForumPermission Load(int roleID, int forumID) {
			ForumPermission fp = new ForumPermission(false);
			fp._roleID = roleID;
			fp._forumID = forumID;
			foreach (ForumPermission row in LoadRows("roleID = @id", roleID)) {
				if (row._forumID == forumID)
					return row;
				if (row._forumID == Settings.Current.NullIntID)
					fp._flags = (bool[])row._flags.Clone();
			}
			return fp;
		}

		/// <summary>
		/// What a user may do in a forum (NullIntID: outside any forum): for each of the user's
		/// roles its row for the forum, else its default, all flags or-ed together.
		/// </summary>
		public static ForumPermission GetForUser(int userID, int forumID) {
			Hashtable forumRows = new Hashtable();
			Hashtable defaultRows = new Hashtable();
			foreach (ForumPermission row in LoadRows(string.Format("roleID in (select roleID from {0} where userID = @id)", Settings.Current.FormatTableName(User.userRoleTableName)), userID)) {
				if (row._forumID == Settings.Current.NullIntID)
					defaultRows[row._roleID] = row;
				else if (row._forumID == forumID)
					forumRows[row._roleID] = row;
			}
			ForumPermission result = new ForumPermission(false);
			foreach (ForumPermission row in defaultRows.Values)
				if (!forumRows.Contains(row._roleID))
					result.Or(row);
			foreach (ForumPermission row in forumRows.Values)
				result.Or(row);
			return result;
		}

		private void Or(ForumPermission other) {
			for (int i = 0; i < _flags.Length; i++)
				_flags[i] = _flags[i] || other._flags[i];
		}
		#endregion

		#region Properties
		public int ID {
			get { return _id; }
		}

		public int RoleID {
			get { return _roleID; }
		}

		public int ForumID {
			get { return _forumID; }
		}

		/// <summary>
		/// Display name of the role.
		/// </summary>
		public string Role {
			get {
				foreach (Security.Role.ReadOnlyRole role in Security.Role.LoadAll())
					if (role.ID == _roleID)
						return role.Name;
				return string.Empty;
			}
		}

		/// <summary>
		/// Display name of the forum, "All forums" for the default.
		/// </summary>
		public string Forum {
			get {
				if (_forumID == Settings.Current.NullIntID)
					return "All forums";
				return Components.Forum.LoadForum(_forumID).Name;
			}
		}

		private void SetFlag(int index, bool value) {
			if (_flags[index] != value) {
				_flags[index] = value;
				this.MarkDirty();
			}
		}

		public bool CanView { get { return _flags[0]; } set { SetFlag(0, value); } }
		public bool CanRead { get { return _flags[1]; } set { SetFlag(1, value); } }
		public bool CanPost { get { return _flags[2]; } set { SetFlag(2, value); } }
		public bool CanReply { get { return _flags[3]; } set { SetFlag(3, value); } }
		public bool CanAttach { get { return _flags[4]; } set { SetFlag(4, value); } }
		public bool CanEdit { get { return _flags[5]; } set { SetFlag(5, value); } }
		public bool CanDelete { get { return _flags[6]; } set { SetFlag(6, value); } }
		public bool CanSticky { get { return _flags[7]; } set { SetFlag(7, value); } }
		public bool CanAnnounce { get { return _flags[8]; } set { SetFlag(8, value); } }
		public bool CanCreatePoll { get { return _flags[9]; } set { SetFlag(9, value); } }
		public bool CanDeletePoll { get { return _flags[10]; } set { SetFlag(10, value); } }
		public bool CanVote { get { return _flags[11]; } set { SetFlag(11, value); } }
		public bool CanModerate { get { return _flags[12]; } set { SetFlag(12, value); } }
		public bool CanEditOthers { get { return _flags[13]; } set { SetFlag(13, value); } }
		#endregion

		#region Import / Export of the defaults
		/// <summary>
		/// A role's default permission in the import/export file; the role goes by name, since ids
		/// differ between installations.
		/// </summary>
		public struct ForumPermissionProxy {
			public string Role;
			public bool CanView, CanRead, CanPost, CanReply, CanAttach, CanEdit, CanDelete, CanSticky, CanAnnounce, CanCreatePoll, CanDeletePoll, CanVote, CanModerate, CanEditOthers;
		}

		private static readonly System.Reflection.FieldInfo[] proxyFlags = new System.Reflection.FieldInfo[] {
			typeof(ForumPermissionProxy).GetField("CanView"), typeof(ForumPermissionProxy).GetField("CanRead"), typeof(ForumPermissionProxy).GetField("CanPost"),
			typeof(ForumPermissionProxy).GetField("CanReply"), typeof(ForumPermissionProxy).GetField("CanAttach"), typeof(ForumPermissionProxy).GetField("CanEdit"),
			typeof(ForumPermissionProxy).GetField("CanDelete"), typeof(ForumPermissionProxy).GetField("CanSticky"), typeof(ForumPermissionProxy).GetField("CanAnnounce"),
			typeof(ForumPermissionProxy).GetField("CanCreatePoll"), typeof(ForumPermissionProxy).GetField("CanDeletePoll"), typeof(ForumPermissionProxy).GetField("CanVote"),
			typeof(ForumPermissionProxy).GetField("CanModerate"), typeof(ForumPermissionProxy).GetField("CanEditOthers") };

		/// <summary>
		/// Sets each listed role's default permission from the output of ExportDefault. Throws when
		/// a role is unknown or the data is not valid.
		/// </summary>
		public static void ImportDefault(Stream input) {
			XmlSerializer s = new XmlSerializer(typeof(ForumPermissionProxy[]), new XmlRootAttribute("ForumPermissions"));
			ForumPermissionProxy[] list = (ForumPermissionProxy[])s.Deserialize(input);
			Hashtable roles = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach (Security.Role.ReadOnlyRole role in Security.Role.LoadAll())
				roles[role.Name] = role.ID;
			foreach (ForumPermissionProxy px in list) {
				if (px.Role == null || !roles.Contains(px.Role.Trim()))
					throw new DataNotFoundException(typeof(Security.Role), px.Role);
				ForumPermission fp = Load((int)roles[px.Role.Trim()], Settings.Current.NullIntID);
				for (int i = 0; i < proxyFlags.Length; i++)
					fp.SetFlag(i, (bool)proxyFlags[i].GetValue(px));
				fp.Save();
			}
		}

		/// <summary>
		/// Writes every role's default permission.
		/// </summary>
		public static void ExportDefault(Stream output) {
			ArrayList proxies = new ArrayList();
			foreach (ForumPermission fp in LoadRows("forumID is null", null)) {
				object px = new ForumPermissionProxy();
				typeof(ForumPermissionProxy).GetField("Role").SetValue(px, fp.Role);
				for (int i = 0; i < proxyFlags.Length; i++)
					proxyFlags[i].SetValue(px, fp._flags[i]);
				proxies.Add((ForumPermissionProxy)px);
			}
			XmlSerializer s = new XmlSerializer(typeof(ForumPermissionProxy[]), new XmlRootAttribute("ForumPermissions"));
			s.Serialize(output, (ForumPermissionProxy[])proxies.ToArray(typeof(ForumPermissionProxy)));
		}
		#endregion

		#region Data access
		private static ArrayList LoadRows(string where, object id) {
			ArrayList rows = new ArrayList();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id, roleID, forumID, {0} from {1} where {2}", string.Join(", ", columns), Settings.Current.FormatTableName(tableName), where);
						if (id != null)
							cm.Parameters.Add("@id", id);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read()) {
								ForumPermission fp = new ForumPermission(false);
								fp._id = Convert.ToInt32(reader["id"]);
								fp._roleID = Convert.ToInt32(reader["roleID"]);
								fp._forumID = Convert.IsDBNull(reader["forumID"]) ? Settings.Current.NullIntID : Convert.ToInt32(reader["forumID"]);
								for (int i = 0; i < columns.Length; i++)
									fp._flags[i] = Convert.ToBoolean(reader[columns[i]]);
								fp.MarkOld();
								rows.Add(fp);
							}
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return rows;
		}

		private void Write(string sql) {
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = sql;
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@roleID", _roleID);
						cm.Parameters.Add("@forumID", _forumID == Settings.Current.NullIntID ? (object)DBNull.Value : _forumID);
						for (int i = 0; i < columns.Length; i++)
							cm.Parameters.Add("@" + columns[i], _flags[i]);
						if (IsNew)
							_id = Convert.ToInt32(cm.ExecuteScalar());
						else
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

		protected override void Insert() {
			Write(string.Format("insert into {0} (roleID, forumID, {1}) values (@roleID, @forumID, @{2});SELECT @@IDENTITY",
				Settings.Current.FormatTableName(tableName), string.Join(", ", columns), string.Join(", @", columns)));
		}

		protected override void Update() {
			string[] sets = new string[columns.Length];
			for (int i = 0; i < columns.Length; i++)
				sets[i] = columns[i] + " = @" + columns[i];
			Write(string.Format("update {0} set {1} where id = @id", Settings.Current.FormatTableName(tableName), string.Join(", ", sets)));
		}
		#endregion
	}
}
