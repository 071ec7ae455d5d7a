/*
 * Reads and writes one row of user profile data per user in a SQL table, keeping the values in
 * fields between calls. LoadForUser is the entry point: it fills the fields through Load and, when
 * no row exists, saves the default values instead. Property setters change fields and call
 * MarkDirty, Update writes every field back, and Load, Insert and Update each finish with MarkOld
 * once their transaction commits. The free-text columns are held in one hashtable keyed by column
 * name, so Load, Update and the text properties all walk the same textColumns list.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// The profile of a user (one row per user).
	/// </summary>
	/// <remarks>
	/// Table <c>sdUserProfile</c> (name through <c>Settings.Current.FormatTableName</c>); the columns the forum
	/// reads are fixed by ReadOnlyForumUser and ReadOnlyForumUserProfile: userID int PK (sdUser.id), avatarID int
	/// NULL, forumPosts int NOT NULL, avatarApproved bit NOT NULL, enableAvatar bit NOT NULL, displayInMembersList
	/// bit NOT NULL, gender int NOT NULL, alias, location, occupation, interests, webaddress, blog, publicemail,
	/// msnim, aolim, yahooim, icq nvarchar NULL; and sortOrder int NOT NULL (<see cref="DateSortOrder"/>).
	/// </remarks>
	[Serializable]
	public class UserProfile : ComponentBase
	{
		/// <summary>
		/// Unformatted table name; every query passes it through FormatTableName before use.
		/// </summary>
		public const string tableName = "sdUserProfile";

		/// <summary>
		/// Stays NullIntID only until LoadForUser assigns the requested id.
		/// </summary>
		private int _userID = Settings.Current.NullIntID;
		/// <summary>
		/// These defaults describe a new profile; Insert writes _sortOrder, and Load overwrites
		/// every field when a row exists.
		/// </summary>
		private int _sortOrder = (int)DateSortOrder.NewestFirst;
		private int _avatarID = Settings.Current.NullIntID;
		private bool _avatarApproved = false;
		private int _gender = (int)Gender.Unset;
		private bool _displayInMembersList = true;
		/// <summary>
		/// Maps a text column name to its value; a missing key reads as empty through GetText.
		/// </summary>
		private System.Collections.Hashtable _text = new System.Collections.Hashtable();

		/// <summary>
		/// The free-text columns of the profile, as the edit settings page shows them.
		/// </summary>
		private static readonly string[] textColumns = new string[] { "alias", "publicemail", "location", "occupation", "interests", "webaddress", "blog", "msnim", "aolim", "yahooim", "icq" };

		/// <summary>
		/// Private so instances come only from LoadForUser.
		/// </summary>
		private UserProfile()
		{
		}

		/// <summary>
		/// Loads the profile of a user, first creating the default profile when the user has none.
		/// </summary>
		/// <param name="userID">The id of the user.</param>
		public static UserProfile LoadForUser(int userID)
		{
			UserProfile profile = new UserProfile();
			// Set before Load so that, if no row is found, the default row saved below uses this
			// id.
			profile._userID = userID;
			try
			{
				// Load throws DataNotFoundException when the SELECT returns no row.
				profile.Load(new Criteria(userID));
			}
			catch(DataNotFoundException)
			{
				// Stores the defaults so later loads for this user find a row.
				profile.Save();
			}

			return profile;
		}

		/// <summary>
		/// Gets the order the user reads posts in; newest first when the user has no profile.
		/// </summary>
		/// <param name="userID">The id of the user.</param>
		internal static DateSortOrder GetSortOrder(int userID)
		{
			// ExecuteScalar yields null when no row matches and DBNull when sortOrder is NULL; the
			// check after the connection closes maps both to NewestFirst.
			object value = null;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				// The read runs in one transaction; a failure rolls back and rethrows, so callers
				// see the SQL exception.
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT sortOrder FROM {0} WHERE userID = @userID", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@userID", userID);
						value = command.ExecuteScalar();
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			if(value == null || Convert.IsDBNull(value))
				return DateSortOrder.NewestFirst;

			return (DateSortOrder)Convert.ToInt32(value);
		}

		/// <summary>
		/// Gets the id of the user.
		/// </summary>
		public int UserID
		{
			get { return _userID; }
		}

		#region Profile fields

		private string GetText(string column)
		{
			// Null or missing entries come back as empty, so callers never get null.
			return _text[column] == null ? string.Empty : (string)_text[column];
		}

		private void SetText(string column, string value)
		{
			// Null becomes empty and whitespace is trimmed before the checks; "  Bob  " is stored
			// as "Bob", and if "Bob" is already held nothing is marked dirty.
			value = (value == null ? string.Empty : value.Trim());
			// The rule key is the column plus "Len", such as "aliasLen"; a 300-character value
			// breaks that rule, and the lines below still store it.
			BrokenRules.Assert(column + "Len", "Profile fields must be 256 characters or less.", column, value.Length > 256);
			if(GetText(column) != value)
			{
				_text[column] = value;
				MarkDirty();
			}
		}

		public string Alias { get { return GetText("alias"); } set { SetText("alias", value); } }
		public string PublicEmail { get { return GetText("publicemail"); } set { SetText("publicemail", value); } }
		public string Location { get { return GetText("location"); } set { SetText("location", value); } }
		public string Occupation { get { return GetText("occupation"); } set { SetText("occupation", value); } }
		public string Interests { get { return GetText("interests"); } set { SetText("interests", value); } }
		public string WebAddress { get { return GetText("webaddress"); } set { SetText("webaddress", value); } }
		public string Blog { get { return GetText("blog"); } set { SetText("blog", value); } }
		public string MsnIM { get { return GetText("msnim"); } set { SetText("msnim", value); } }
		public string AolIM { get { return GetText("aolim"); } set { SetText("aolim", value); } }
		public string YahooIM { get { return GetText("yahooim"); } set { SetText("yahooim", value); } }
		public string Icq { get { return GetText("icq"); } set { SetText("icq", value); } }

		public Gender Gender
		{
			get { return (Gender)_gender; }
			// Marks dirty on every set, even when the value is unchanged, unlike the text setters.
			set { _gender = (int)value; MarkDirty(); }
		}

		public bool DisplayInMembersList
		{
			get { return _displayInMembersList; }
			set { _displayInMembersList = value; MarkDirty(); }
		}

		internal DateSortOrder SortOrder
		{
			get { return (DateSortOrder)_sortOrder; }
			set { _sortOrder = (int)value; MarkDirty(); }
		}

		/// <summary>
		/// The user's avatar, NullIntID for none.  A new avatar is shown at once only when avatars
		/// are pre-approved.
		/// </summary>
		public int AvatarID
		{
			get { return _avatarID; }
			set
			{
				if(_avatarID != value)
				{
					_avatarID = value;
					// Each change of avatar takes its approval from the application's setting, so
					// a new avatar waits for approval unless avatars are pre-approved; setting the
					// same id keeps the current approval.
					_avatarApproved = RalbeTo.Forums.ForumApplication.AvatarsApproved;
					MarkDirty();
				}
			}
		}

		#endregion

		protected override void Load(object criteria)
		{
			// The id comes from the Criteria object built in LoadForUser.
			int userID = (criteria as Criteria).userID;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						// The column list follows textColumns, so {1} expands to "alias,
						// publicemail, ..." and each text column is then read back by the same
						// name.
						command.CommandText = string.Format("SELECT userID, sortOrder, avatarID, avatarApproved, gender, displayInMembersList, {1} FROM {0} WHERE userID = @userID", Settings.Current.FormatTableName(tableName), string.Join(", ", textColumns));
						command.Parameters.Add("@userID", userID);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							// No row means no profile; LoadForUser catches this exception to
							// create one.
							if(!reader.Read())
								throw new DataNotFoundException(GetType(), userID);

							_userID = Convert.ToInt32(reader["userID"]);
							_sortOrder = Convert.ToInt32(reader["sortOrder"]);
							// NULL avatarID maps to NullIntID, matching how Update writes it back.
							_avatarID = Convert.IsDBNull(reader["avatarID"]) ? Settings.Current.NullIntID : Convert.ToInt32(reader["avatarID"]);
							_avatarApproved = Convert.ToBoolean(reader["avatarApproved"]);
							_gender = Convert.ToInt32(reader["gender"]);
							_displayInMembersList = Convert.ToBoolean(reader["displayInMembersList"]);
							foreach(string column in textColumns)
								_text[column] = Convert.IsDBNull(reader[column]) ? string.Empty : Convert.ToString(reader[column]);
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

			// Reached only after commit; an exception skips it.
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
						// Text columns are not listed, so they stay NULL and Load reads them back
						// as empty; forumPosts starts at 0, the avatar is off and unapproved, and
						// gender is written as Unset.
						command.CommandText = string.Format("INSERT INTO {0} (userID, avatarID, forumPosts, avatarApproved, enableAvatar, displayInMembersList, gender, sortOrder) VALUES (@userID, NULL, 0, 0, 0, 1, @gender, @sortOrder)",
							Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@userID", _userID);
						command.Parameters.Add("@gender", (object)(int)Gender.Unset);
						command.Parameters.Add("@sortOrder", _sortOrder);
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
						// Builds one "column = @column" pair per text column, such as "alias =
						// @alias", each with a parameter holding the trimmed value from GetText.
						string[] sets = new string[textColumns.Length];
						for(int i = 0; i < textColumns.Length; i++)
						{
							sets[i] = string.Format("{0} = @{0}", textColumns[i]);
							command.Parameters.Add("@" + textColumns[i], GetText(textColumns[i]));
						}
						command.CommandText = string.Format("UPDATE {0} SET sortOrder = @sortOrder, avatarID = @avatarID, avatarApproved = @avatarApproved, enableAvatar = @enableAvatar, gender = @gender, displayInMembersList = @displayInMembersList, {1} WHERE userID = @userID",
							Settings.Current.FormatTableName(tableName), string.Join(", ", sets));
						command.Parameters.Add("@userID", _userID);
						command.Parameters.Add("@sortOrder", _sortOrder);
						// NullIntID is stored as NULL, and enableAvatar on the next line is true
						// only when an avatar id is set; setting AvatarID back to NullIntID writes
						// NULL and turns the avatar off.
						command.Parameters.Add("@avatarID", _avatarID == Settings.Current.NullIntID ? (object)DBNull.Value : _avatarID);
						command.Parameters.Add("@avatarApproved", _avatarApproved);
						command.Parameters.Add("@enableAvatar", _avatarID != Settings.Current.NullIntID);
						command.Parameters.Add("@gender", _gender);
						command.Parameters.Add("@displayInMembersList", _displayInMembersList);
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

		[Serializable]
		private class Criteria
		{
			/// <summary>
			/// Carries the user id from LoadForUser into Load.
			/// </summary>
			public int userID;

			public Criteria(int userID)
			{
				this.userID = userID;
			}
		}
	}
}
