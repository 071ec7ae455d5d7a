using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// The permissions the classes declare with <see cref="PermissionAttribute"/>.
	/// </summary>
	/// <remarks>
	/// Table <c>sdPermission</c> (name through <c>Settings.Current.FormatTableName</c>): id uniqueidentifier PK (the
	/// attribute's unique id), name nvarchar(128) NOT NULL, description nvarchar(512) NULL.
	/// </remarks>
	public class Permission
	{
		/// <summary>
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "sdPermission";

		private Permission()
		{
		}

		/// <summary>
		/// Adds every <see cref="PermissionAttribute"/> on a type of the linked assemblies to the
		/// permission table, and brings the name and description of those there up to date.
		/// </summary>
		public static void Sync()
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					foreach(Assembly assembly in Globals.GetLinkedAssemblies())
					{
						foreach(Type type in assembly.GetTypes())
						{
							foreach(PermissionAttribute permission in type.GetCustomAttributes(typeof(PermissionAttribute), false))
								Save(tx, permission);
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
		}

		private static void Save(SqlTransaction tx, PermissionAttribute permission)
		{
			Guid id = new Guid(permission.UniqueID);
			int count;

			using(SqlCommand command = tx.Connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText = string.Format("SELECT count(*) FROM {0} WHERE id = @id", Settings.Current.FormatTableName(tableName));
				command.Parameters.Add("@id", id);
				count = Convert.ToInt32(command.ExecuteScalar());
			}

			using(SqlCommand command = tx.Connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText = string.Format(count == 0
					? "INSERT INTO {0} (id, name, description) VALUES (@id, @name, @description)"
					: "UPDATE {0} SET name = @name, description = @description WHERE id = @id",
					Settings.Current.FormatTableName(tableName));
				command.Parameters.Add("@id", id);
				command.Parameters.Add("@name", permission.Name);
				command.Parameters.Add("@description", permission.Description);
				command.ExecuteNonQuery();
			}
		}
	}
}
