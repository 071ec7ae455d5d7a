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
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "sdUserProfile";

		private int _userID = Settings.Current.NullIntID;
		private int _sortOrder = (int)DateSortOrder.NewestFirst;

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
			profile._userID = userID;
			try
			{
				profile.Load(new Criteria(userID));
			}
			catch(DataNotFoundException)
			{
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
			object value = null;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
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

		protected override void Load(object criteria)
		{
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
						command.CommandText = string.Format("SELECT userID, sortOrder FROM {0} WHERE userID = @userID", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@userID", userID);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							if(!reader.Read())
								throw new DataNotFoundException(GetType(), userID);

							_userID = Convert.ToInt32(reader["userID"]);
							_sortOrder = Convert.ToInt32(reader["sortOrder"]);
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

		[Serializable]
		private class Criteria
		{
			public int userID;

			public Criteria(int userID)
			{
				this.userID = userID;
			}
		}
	}
}
