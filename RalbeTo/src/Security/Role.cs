using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// A role: a named set of permissions that users are put in.
	/// </summary>
	/// <remarks>
	/// Tables (names through <c>Settings.Current.FormatTableName</c>):
	/// <list type="bullet">
	/// <item><c>sdRole</c>: id int IDENTITY PK, name nvarchar(64) NOT NULL.</item>
	/// <item><c>sdRolePermission</c>: roleID int NOT NULL, permissionID uniqueidentifier NOT NULL (PK both; the
	/// permission's unique id, see <see cref="Permission"/>).</item>
	/// </list>
	/// </remarks>
	[Serializable, Permission("Manage Roles", "The ability to manage roles.", Role.ManagePermission)]
	public class Role : ComponentBase
	{
		#region Constants

		/// <summary>
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "sdRole";

		/// <summary>
		/// Logical name of the table linking roles to permissions.
		/// </summary>
		public const string rolePermissionTableName = "sdRolePermission";

		/// <summary>
		/// Unique Identifier for the permission to manage roles.
		/// </summary>
		public const string ManagePermission = "5a871fe9-dbc5-40f8-98af-405117f5c071";

		/// <summary>This event is triggered before the delete query is executed</summary>
		public const string BeforeDeleteEvent = "b5e0a1d2-9c47-4e86-8f13-6d2a7b4c0e59";

		/// <summary>This event is triggered after the delete query is executed</summary>
		public const string AfterDeleteEvent = "e27c9f40-3b18-4d5a-a6e2-91c0d8f3b7a4";

		#endregion

		#region Declarations

		private int _id = Settings.Current.NullIntID;
		private string _name = string.Empty;
		private string[] _permissions = new string[0];

		#endregion

		#region Construction

		private Role()
		{
			Name = string.Empty;
		}

		/// <summary>
		/// Creates a new, unsaved role.
		/// </summary>
		public static Role NewRole()
		{
			return new Role();
		}

		/// <summary>
		/// Loads the role with the given id.
		/// </summary>
		/// <exception cref="DataNotFoundException">No such role.</exception>
		public static Role LoadRole(int id)
		{
			Role role = new Role();
			role.Load(new Criteria(id));
			return role;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the primary key.
		/// </summary>
		public int ID
		{
			get { return _id; }
		}

		/// <summary>
		/// Gets or sets the name of the role (1 to 64 characters).
		/// </summary>
		public string Name
		{
			get { return _name; }
			set
			{
				value = (value == null ? string.Empty : value.Trim());
				BrokenRules.Assert("NameReq", "Name must be entered.", "Name", value.Length == 0);
				BrokenRules.Assert("NameLen", "Name must be 64 characters or less.", "Name", value.Length > 64);
				if(_name != value)
				{
					_name = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the unique ids of the permissions the role holds.
		/// </summary>
		public string[] Permissions
		{
			get { return (string[])_permissions.Clone(); }
			set
			{
				_permissions = (value == null ? new string[0] : (string[])value.Clone());
				MarkDirty();
			}
		}

		#endregion

		#region Data access

		protected override void Load(object criteria)
		{
			int id = (criteria as Criteria).id;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id, name FROM {0} WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", id);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							if(!reader.Read())
								throw new DataNotFoundException(GetType(), id);

							_id = Convert.ToInt32(reader["id"]);
							_name = Convert.ToString(reader["name"]);
						}
					}

					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT permissionID FROM {0} WHERE roleID = @roleID", Settings.Current.FormatTableName(rolePermissionTableName));
						command.Parameters.Add("@roleID", id);

						ArrayList permissions = new ArrayList();
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								permissions.Add(reader.GetGuid(0).ToString());
						}
						_permissions = (string[])permissions.ToArray(typeof(string));
					}

					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			MarkOld();
		}

		protected override void Insert()
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("INSERT INTO {0} (name) VALUES (@name); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@name", _name);
						_id = Convert.ToInt32(command.ExecuteScalar());
					}

					SavePermissions(tx);
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			MarkOld();
		}

		protected override void Update()
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("UPDATE {0} SET name = @name WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@name", _name);
						command.Parameters.Add("@id", _id);
						command.ExecuteNonQuery();
					}

					SavePermissions(tx);
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			MarkOld();
		}

		private void SavePermissions(SqlTransaction tx)
		{
			using(SqlCommand command = tx.Connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText = string.Format("DELETE FROM {0} WHERE roleID = @roleID", Settings.Current.FormatTableName(rolePermissionTableName));
				command.Parameters.Add("@roleID", _id);
				command.ExecuteNonQuery();
			}

			foreach(string permission in _permissions)
			{
				using(SqlCommand command = tx.Connection.CreateCommand())
				{
					command.Transaction = tx;
					command.CommandText = string.Format("INSERT INTO {0} (roleID, permissionID) VALUES (@roleID, @permissionID)", Settings.Current.FormatTableName(rolePermissionTableName));
					command.Parameters.Add("@roleID", _id);
					command.Parameters.Add("@permissionID", new Guid(permission));
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Deletes a role with its permissions and memberships; the events share the transaction.
		/// </summary>
		/// <param name="id">The id of the role.</param>
		public static void Delete(int id)
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					ComponentCoordinator.Coordinator.TriggerEvent(BeforeDeleteEvent, typeof(Role), new DataEventArgs(id, tx));

					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("DELETE FROM {0} WHERE roleID = @id; DELETE FROM {1} WHERE roleID = @id; DELETE FROM {2} WHERE id = @id",
							Settings.Current.FormatTableName(rolePermissionTableName), Settings.Current.FormatTableName(User.userRoleTableName), Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", id);
						command.ExecuteNonQuery();
					}

					ComponentCoordinator.Coordinator.TriggerEvent(AfterDeleteEvent, typeof(Role), new DataEventArgs(id, tx));

					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Loads every role, ordered by name.
		/// </summary>
		/// <returns>A list of <see cref="ReadOnlyRole"/>.</returns>
		public static ICollection LoadAll()
		{
			ArrayList list = new ArrayList();

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id, name FROM {0} ORDER BY name", Settings.Current.FormatTableName(tableName));

						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								list.Add(new ReadOnlyRole(reader));
						}
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			return list;
		}

		#endregion

		#region Import / Export

		/// <summary>
		/// Writes every role with its permissions in the shape <see cref="ImportAll"/> reads.
		/// </summary>
		/// <param name="output">Stream the XML is written to.</param>
		public static void ExportAll(Stream output)
		{
			ArrayList proxies = new ArrayList();
			foreach(ReadOnlyRole row in LoadAll())
			{
				Role role = LoadRole(row.ID);
				RoleProxy proxy = new RoleProxy();
				proxy.Name = role._name;
				proxy.Permissions = role._permissions;
				proxies.Add(proxy);
			}

			XmlSerializer s = new XmlSerializer(typeof(RoleProxy[]), new XmlRootAttribute("Roles"));
			s.Serialize(output, (RoleProxy[])proxies.ToArray(typeof(RoleProxy)));
		}

		/// <summary>
		/// Creates the roles in an XML document of the shape <see cref="ExportAll"/> writes; a role whose
		/// name exists already gets the listed permissions.
		/// </summary>
		/// <remarks>
		/// The document (XmlSerializer of <see cref="RoleProxy"/>[] with the root <c>Roles</c>):
		/// <code>
		/// &lt;Roles&gt;
		///   &lt;RoleProxy&gt;
		///     &lt;Name&gt;Administrators&lt;/Name&gt;
		///     &lt;Permissions&gt;
		///       &lt;Permission&gt;38f3e04b-8d29-4002-9d43-fc21a4a79ae8&lt;/Permission&gt;
		///     &lt;/Permissions&gt;
		///   &lt;/RoleProxy&gt;
		/// &lt;/Roles&gt;
		/// </code>
		/// Users name their roles by <c>Name</c> in DefaultUsers.xml (<see cref="User.ImportDefaultUsers"/>).
		/// </remarks>
		/// <param name="input">The XML.</param>
		/// <returns>False if anything failed.</returns>
		public static bool ImportAll(Stream input)
		{
			try
			{
				XmlSerializer s = new XmlSerializer(typeof(RoleProxy[]), new XmlRootAttribute("Roles"));
				RoleProxy[] proxies = (RoleProxy[])s.Deserialize(input);

				Hashtable existing = new Hashtable(StringComparer.OrdinalIgnoreCase);
				foreach(ReadOnlyRole row in LoadAll())
					existing[row.Name] = row.ID;

				foreach(RoleProxy proxy in proxies)
				{
					Role role = existing.ContainsKey(proxy.Name == null ? string.Empty : proxy.Name.Trim())
						? LoadRole((int)existing[proxy.Name.Trim()])
						: NewRole();
					role.Name = proxy.Name;
					role.Permissions = proxy.Permissions;
					role.Save();
				}
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// A role as written to and read from Roles.xml.
		/// </summary>
		public class RoleProxy
		{
			public string Name;
			[XmlArrayItem("Permission")]
			public string[] Permissions;
		}

		#endregion

		#region Support classes

		[Serializable]
		private class Criteria
		{
			public int id;

			public Criteria(int id)
			{
				this.id = id;
			}
		}

		/// <summary>
		/// A read only row of a role.
		/// </summary>
		[Serializable]
		public class ReadOnlyRole : ReadOnlyDataList
		{
			public ReadOnlyRole(IDataReader reader)
			{
				LoadFromReader(reader);
			}

			protected override string[] DataKeys
			{
				get { return new string[] { "id", "name" }; }
			}

			public int ID { get { return Convert.ToInt32(InnerDictionary["id"]); } }
			public string Name { get { return Convert.ToString(InnerDictionary["name"]); } }
		}

		#endregion
	}
}
