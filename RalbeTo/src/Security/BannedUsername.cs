/*
 * Stores username patterns in a SQL table and tells whether a name matches any of them. The Name
 * setter trims the text, records required, length and duplicate rules in BrokenRules, and marks
 * the object dirty on a change, asking the table for an exact match to decide the duplicate rule.
 * Insert and Update check the manage permission, write inside a serializable transaction and then
 * mark the object old. GetAll reads every row into a BannedUsernameCollection whose entries are
 * already old, and IsBanned tests a name against those patterns one by one.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// A banned username pattern (a <see cref="Wildcard"/>: <c>?</c> one character, <c>*</c> any number).
	/// </summary>
	/// <remarks>
	/// Table <c>BannedUsernames</c> (name through <c>Settings.Current.FormatTableName</c>): id int IDENTITY PK,
	/// name nvarchar(64) NOT NULL.
	/// </remarks>
	[Serializable, Permission("Manage Banned Usernames", "The ability to manage banned usernames.", BannedUsername.ManagePermission)]
	public class BannedUsername : ComponentBase
	{
		/// <summary>
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "BannedUsernames";

		/// <summary>
		/// Unique Identifier for the permission to manage banned usernames.
		/// </summary>
		public const string ManagePermission = "60ba25b3-b87c-42cc-906b-1b292d2f5e8a";

		/// <summary>
		/// Holds NullIntID until Insert assigns the identity value; the duplicate rule compares
		/// found ids against it.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private string _pattern = string.Empty;

		private BannedUsername()
		{
		}

		private BannedUsername(int id, string pattern)
		{
			_id = id;
			_pattern = pattern;
			// Rows read from the database are old, so Save on them updates.
			MarkOld();
		}

		/// <summary>
		/// Creates a new, unsaved banned username; the pattern must be unique.
		/// </summary>
		public static BannedUsername NewBannedUsername(Wildcard name)
		{
			BannedUsername banned = new BannedUsername();
			// Assigning through Name runs every rule and the database lookup, so the returned
			// object may already carry broken rules.
			banned.Name = name;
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
		public Wildcard Name
		{
			get { return new Wildcard(_pattern); }
			set
			{
				// A null value becomes empty and breaks the required rule; " ad*min " trims to
				// "ad*min", 6 characters, and passes both size rules.
				string pattern = (value == null ? string.Empty : value.ToString().Trim());
				BrokenRules.Assert("NameReq", "Username is a required field.", "Name", pattern.Length == 0);
				BrokenRules.Assert("NameLen", "Username must be 64 characters or less.", "Name", pattern.Length > 64);
				// The database is asked only for patterns of 1 to 64 characters, so empty or
				// overlong text never triggers a query.
				if(!BrokenRules.IsBroken("NameReq") && !BrokenRules.IsBroken("NameLen"))
				{
					int id = FindIDByPattern(pattern);
					// A match on another row breaks the rule; when the found id equals this
					// object's own _id, re-setting its current text does not.
					BrokenRules.Assert("NameDup", "Username already exists.", "Name", id != Settings.Current.NullIntID && id != _id);
				}

				// The new text is kept whether or not a rule broke, and the object becomes dirty
				// only when the text actually differs.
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
						command.CommandText = string.Format("SELECT id FROM {0} WHERE name = @name", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@name", pattern);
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

			// No matching row gives null from ExecuteScalar and a null column gives DBNull; either
			// way the result is NullIntID.
			if(id == null || Convert.IsDBNull(id))
				return Settings.Current.NullIntID;

			return Convert.ToInt32(id);
		}

		protected override void Insert()
		{
			// The permission check runs before the connection opens, so a refused user causes no
			// database work.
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
						// The insert and SELECT @@IDENTITY share one batch, and the last identity
						// value on this connection becomes _id.
						command.CommandText = string.Format("INSERT INTO {0} (name) VALUES (@name); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@name", _pattern);
						_id = Convert.ToInt32(command.ExecuteScalar());
					}
					tx.Commit();
				}
				catch
				{
					// A failed insert rolls back and rethrows before MarkOld, leaving _id and the
					// new state as they were.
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
						command.CommandText = string.Format("UPDATE {0} SET name = @name WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@name", _pattern);
						// The row is chosen by _id; when none matches, nothing changes and no
						// error is raised.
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
		/// Deletes a banned username.
		/// </summary>
		/// <param name="id">The id of the row.</param>
		public static void Delete(int id)
		{
			// Deleting by id works only on the table; loaded objects and collections holding that
			// row are left as they are.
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
		/// Loads every banned username.
		/// </summary>
		public static BannedUsernameCollection GetAll()
		{
			BannedUsernameCollection list = new BannedUsernameCollection();

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						// Rows come ordered by pattern, and each is built with the private
						// constructor, which marks it old.
						command.CommandText = string.Format("SELECT id, name FROM {0} ORDER BY name", Settings.Current.FormatTableName(tableName));
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								list.Add(new BannedUsername(Convert.ToInt32(reader["id"]), Convert.ToString(reader["name"])));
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
		/// Strongly-typed collection of banned banned usernames.
		/// </summary>
		[Serializable]
		public sealed class BannedUsernameCollection : ComponentCollectionBase
		{
			public int Add(BannedUsername o)
			{
				return InnerList.Add(o);
			}

			public BannedUsername this[int index]
			{
				get { return InnerList[index] as BannedUsername; }
			}

			/// <summary>
			/// Scans the whole list and returns null when no entry has the id.
			/// </summary>
			public BannedUsername FindByID(int id)
			{
				foreach(BannedUsername banned in InnerList)
				{
					if(banned.ID == id)
						return banned;
				}

				return null;
			}

			/// <summary>
			/// Gets whether any pattern in the list matches the value.
			/// </summary>
			public bool IsBanned(string value)
			{
				// A null name is never banned; otherwise the scan stops at the first matching
				// pattern, building a new Wildcard for each entry.
				if(value == null)
					return false;

				foreach(BannedUsername banned in InnerList)
				{
					if(banned.Name.IsMatch(value))
						return true;
				}

				return false;
			}
		}

		#endregion
	}
}
