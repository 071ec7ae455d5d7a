/*
 * Keeps email patterns in a SQL table and tells whether an address matches any of them. The Email
 * setter trims the text, records required, length and duplicate rules in BrokenRules, and marks
 * the object dirty when the text changes; the duplicate rule looks up the table by exact text.
 * Insert and Update check the manage permission, write inside a serializable transaction and then
 * mark the object old. LoadAll reads every row into a BannedEmailCollection whose entries are
 * already old, and IsBanned tests a value against those patterns in turn.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// A banned email pattern (a <see cref="Wildcard"/>: <c>?</c> one character, <c>*</c> any number).
	/// </summary>
	/// <remarks>
	/// Table <c>BannedEmails</c> (name through <c>Settings.Current.FormatTableName</c>): id int IDENTITY PK,
	/// email nvarchar(128) NOT NULL.
	/// </remarks>
	[Serializable, Permission("Manage Banned Emails", "The ability to manage banned emails.", BannedEmail.ManagePermission)]
	public class BannedEmail : ComponentBase
	{
		/// <summary>
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "BannedEmails";

		/// <summary>
		/// Unique Identifier for the permission to manage banned emails.
		/// </summary>
		public const string ManagePermission = "dbedfccf-4502-48e3-b785-eae2f8fde715";

		/// <summary>
		/// NullIntID stands for a row not yet inserted; Insert replaces it with the identity value,
		/// and the duplicate rule compares found ids against it.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private string _pattern = string.Empty;

		private BannedEmail()
		{
		}

		private BannedEmail(int id, string pattern)
		{
			_id = id;
			_pattern = pattern;
			// Rows read from the database are old, so Save on them updates.
			MarkOld();
		}

		/// <summary>
		/// Creates a new, unsaved banned email; the pattern must be unique.
		/// </summary>
		public static BannedEmail NewBannedEmail(Wildcard email)
		{
			BannedEmail banned = new BannedEmail();
			// Going through the setter runs every rule and the database lookup, so a new object
			// may come back with broken rules recorded in BrokenRules.
			banned.Email = email;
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
		/// Gets or sets the pattern (1 to 128 characters, unique).
		/// </summary>
		public Wildcard Email
		{
			get { return new Wildcard(_pattern); }
			set
			{
				// Null becomes empty so it fails the required rule instead of throwing; for
				// example "  a*@b  " trims to "a*@b", 4 characters.
				string pattern = (value == null ? string.Empty : value.ToString().Trim());
				BrokenRules.Assert("EmailReq", "Email is a required field.", "Email", pattern.Length == 0);
				BrokenRules.Assert("EmailLen", "Email must be 128 characters or less.", "Email", pattern.Length > 128);
				// The lookup runs only for 1 to 128 characters, so an empty or overlong pattern
				// never reaches the database.
				if(!BrokenRules.IsBroken("EmailReq") && !BrokenRules.IsBroken("EmailLen"))
				{
					int id = FindIDByPattern(pattern);
					// For a new object (_id is NullIntID), a found id of 7 breaks the rule; an
					// object whose own id is 7 finding itself does not.
					BrokenRules.Assert("EmailDup", "Email already exists.", "Email", id != Settings.Current.NullIntID && id != _id);
				}

				// The text is stored even when a rule broke; MarkDirty runs only on a real change.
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
						command.CommandText = string.Format("SELECT id FROM {0} WHERE email = @email", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@email", pattern);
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

			// ExecuteScalar gives null when no row matches and DBNull for a null column; both map
			// to NullIntID.
			if(id == null || Convert.IsDBNull(id))
				return Settings.Current.NullIntID;

			return Convert.ToInt32(id);
		}

		protected override void Insert()
		{
			// The check comes before any connection opens, so a user without the permission
			// changes nothing.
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
						// Both statements run in one batch; SELECT @@IDENTITY returns the last
						// identity value on this connection, which becomes _id.
						command.CommandText = string.Format("INSERT INTO {0} (email) VALUES (@email); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@email", _pattern);
						_id = Convert.ToInt32(command.ExecuteScalar());
					}
					tx.Commit();
				}
				catch
				{
					// On failure MarkOld below is skipped, so the object stays new.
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
						command.CommandText = string.Format("UPDATE {0} SET email = @email WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@email", _pattern);
						// If no row has this id the statement changes nothing and raises no error.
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
		/// Deletes a banned email.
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
		/// Loads every banned email.
		/// </summary>
		public static BannedEmailCollection LoadAll()
		{
			BannedEmailCollection list = new BannedEmailCollection();

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						// Rows come sorted by pattern; the private constructor marks each as old.
						command.CommandText = string.Format("SELECT id, email FROM {0} ORDER BY email", Settings.Current.FormatTableName(tableName));
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								list.Add(new BannedEmail(Convert.ToInt32(reader["id"]), Convert.ToString(reader["email"])));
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
		/// Strongly-typed collection of banned banned emails.
		/// </summary>
		[Serializable]
		public sealed class BannedEmailCollection : ComponentCollectionBase
		{
			public int Add(BannedEmail o)
			{
				return InnerList.Add(o);
			}

			public BannedEmail this[int index]
			{
				get { return InnerList[index] as BannedEmail; }
			}

			public BannedEmail FindByID(int id)
			{
				foreach(BannedEmail banned in InnerList)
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
				// A null value is never banned; otherwise the first matching entry ends the scan,
				// and each test builds a fresh Wildcard from that entry's text.
				if(value == null)
					return false;

				foreach(BannedEmail banned in InnerList)
				{
					if(banned.Email.IsMatch(value))
						return true;
				}

				return false;
			}
		}

		#endregion
	}
}
