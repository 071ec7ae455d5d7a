using System;
using System.Data;
using System.Data.SqlClient;
using System.Security;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// A banned IP address pattern (a <see cref="Wildcard"/>: <c>?</c> one character, <c>*</c> any number).
	/// </summary>
	/// <remarks>
	/// Table <c>BannedIPs</c> (name through <c>Settings.Current.FormatTableName</c>): id int IDENTITY PK,
	/// ip nvarchar(64) NOT NULL.
	/// </remarks>
	[Serializable, Permission("Manage Banned IPs", "The ability to manage banned IP addresses.", BannedIP.ManagePermission)]
	public class BannedIP : ComponentBase
	{
		/// <summary>
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "BannedIPs";

		/// <summary>
		/// Unique Identifier for the permission to manage banned IP addresses.
		/// </summary>
		public const string ManagePermission = "ccaa0506-68ee-406b-8ccb-441fd695a051";

		private int _id = Settings.Current.NullIntID;
		private string _pattern = string.Empty;

		private BannedIP()
		{
		}

		private BannedIP(int id, string pattern)
		{
			_id = id;
			_pattern = pattern;
			// Rows read from the database are old, so Save on them updates.
			MarkOld();
		}

		/// <summary>
		/// Creates a new, unsaved banned IP address; the pattern must be unique.
		/// </summary>
		public static BannedIP NewBannedIP(Wildcard ip)
		{
			BannedIP banned = new BannedIP();
			banned.IP = ip;
			return banned;
		}

		/// <summary>
		/// Gets the primary key.
		/// </summary>
		public int ID
		{
			get { return _id; }
		}

		/// <summary>
		/// Gets or sets the pattern (1 to 64 characters, unique).
		/// </summary>
		public Wildcard IP
		{
			get { return new Wildcard(_pattern); }
			set
			{
				string pattern = (value == null ? string.Empty : value.ToString().Trim());
				BrokenRules.Assert("IPReq", "IP is a required field.", "IP", pattern.Length == 0);
				BrokenRules.Assert("IPLen", "IP must be 64 characters or less.", "IP", pattern.Length > 64);
				if(!BrokenRules.IsBroken("IPReq") && !BrokenRules.IsBroken("IPLen"))
				{
					int id = FindIDByPattern(pattern);
					BrokenRules.Assert("IPDup", "IP already exists.", "IP", id != Settings.Current.NullIntID && id != _id);
				}

				if(_pattern != pattern)
				{
					_pattern = pattern;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets the pattern.
		/// </summary>
		public override string ToString()
		{
			return _pattern;
		}

		#region Data access

		private static int FindIDByPattern(string pattern)
		{
			object id = null;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id FROM {0} WHERE ip = @ip", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@ip", pattern);
						id = command.ExecuteScalar();
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			if(id == null || Convert.IsDBNull(id))
				return Settings.Current.NullIntID;

			return Convert.ToInt32(id);
		}

		protected override void Insert()
		{
			if(!User.CurrentUser.HasPermission(ManagePermission))
				throw new SecurityException("Current user cannot execute this function");

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("INSERT INTO {0} (ip) VALUES (@ip); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@ip", _pattern);
						_id = Convert.ToInt32(command.ExecuteScalar());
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

		protected override void Update()
		{
			if(!User.CurrentUser.HasPermission(ManagePermission))
				throw new SecurityException("Current user cannot execute this function");

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("UPDATE {0} SET ip = @ip WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@ip", _pattern);
						command.Parameters.Add("@id", _id);
						command.ExecuteNonQuery();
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

		/// <summary>
		/// Deletes a banned IP address.
		/// </summary>
		/// <param name="id">The id of the row.</param>
		public static void Delete(int id)
		{
			if(!User.CurrentUser.HasPermission(ManagePermission))
				throw new SecurityException("Current user cannot execute this function");

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("DELETE FROM {0} WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", id);
						command.ExecuteNonQuery();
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

		/// <summary>
		/// Loads every banned IP address.
		/// </summary>
		public static BannedIPCollection GetAll()
		{
			BannedIPCollection list = new BannedIPCollection();

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id, ip FROM {0} ORDER BY ip", Settings.Current.FormatTableName(tableName));
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								list.Add(new BannedIP(Convert.ToInt32(reader["id"]), Convert.ToString(reader["ip"])));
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

		#region Support classes

		/// <summary>
		/// Strongly-typed collection of banned banned IP addresses.
		/// </summary>
		[Serializable]
		public sealed class BannedIPCollection : ComponentCollectionBase
		{
			public int Add(BannedIP o)
			{
				return InnerList.Add(o);
			}

			public BannedIP this[int index]
			{
				get { return InnerList[index] as BannedIP; }
			}

			public BannedIP FindByID(int id)
			{
				foreach(BannedIP banned in InnerList)
				{
					if(banned.ID == id)
						return banned;
				}

				return null;
			}

			/// <summary>
			/// Gets the entry whose pattern is exactly the given text.
			/// </summary>
			public BannedIP FindByIP(string ip)
			{
				foreach(BannedIP banned in InnerList)
				{
					if(banned._pattern == ip)
						return banned;
				}

				return null;
			}

			/// <summary>
			/// Gets whether any pattern in the list matches the value.
			/// </summary>
			public bool IsBanned(string value)
			{
				if(value == null)
					return false;

				foreach(BannedIP banned in InnerList)
				{
					if(banned.IP.IsMatch(value))
						return true;
				}

				return false;
			}
		}

		#endregion
	}
}
