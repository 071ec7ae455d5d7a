using System;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// Gets/sets a read-only forum user object.
	/// </summary>
	public class ReadOnlyForumUser : ReadOnlyDataList {
		/// <summary>
		/// Only LoadPage creates instances, one per data reader row, so every item comes from the
		/// paged member query.
		/// </summary>
		private ReadOnlyForumUser(IDataReader reader) {
			LoadFromReader(reader);
		}
		/// <summary>
		/// These names must match the column aliases in the LoadPage SELECT, which renames
		/// publicemail to email, created to joined, forumPosts to posts and webaddress to website.
		/// </summary>
		protected override string[] DataKeys {
			get {
				return new string[] {
				"id", "username", "alias", "email",
				"joined", "location", "posts", "website"};
			}
		}
		/// <summary>
		/// Gets the user ID.
		/// </summary>
		/// <value>User ID.</value>
		public int ID {
			get {
				// A direct cast, so a null or non-int id column throws instead of converting.
				return (int)this.InnerDictionary["id"];
			}
		}
		/// <summary>
		/// Gets the username.
		/// </summary>
		/// <value>Username.</value>
		public string Username {
			get {
				return Convert.ToString(this.InnerDictionary["username"]);
			}
		}
		/// <summary>
		/// Gets the alias.
		/// </summary>
		/// <value>Alias.</value>
		public string Alias {
			get {
				return Convert.ToString(this.InnerDictionary["alias"]);
			}
		}
		/// <summary>
		/// Gets the email.
		/// </summary>
		/// <value>Email.</value>
		public string Email {
			get {
				return Convert.ToString(this.InnerDictionary["email"]);
			}
		}
		/// <summary>
		/// Gets the joined date.
		/// </summary>
		/// <value>Joined date.</value>
		public DateTime Joined {
			get {
				return Convert.ToDateTime(this.InnerDictionary["joined"]);
			}
		}
		/// <summary>
		/// Gets the location.
		/// </summary>
		/// <value>Location.</value>
		public string Location {
			get {
				return Convert.ToString(this.InnerDictionary["location"]);
			}
		}
		/// <summary>
		/// Gets the post number.
		/// </summary>
		/// <value>Post number.</value>
		public int Posts {
			get {
				// A direct cast, unlike Convert, so a DBNull post count throws
				// InvalidCastException.
				return (int)this.InnerDictionary["posts"];
			}
		}
		/// <summary>
		/// Gets the website.
		/// </summary>
		/// <value>Website.</value>
		public string Website {
			get {
				return Convert.ToString(this.InnerDictionary["website"]);
			}
		}

		public enum SortKey {
			Username,
			Email,
			Location,
			Joined,
			Posts,
			Website
		}

		public enum SortOrder {
			Ascending,
			Descending
		}
		/// <summary>
		/// A collection of Forum User objects.  Can only be filled via the Static member
		/// of the Forum User Object itself.
		/// </summary>
		public class ReadOnlyForumUserCollection : ComponentCollectionBase {
			public ReadOnlyForumUserCollection() {}
			public void Add(ReadOnlyForumUser o) {
				this.InnerList.Add(o);
			}

			public new ReadOnlyForumUser this[int index] {
				get {
					return this.InnerList[index] as ReadOnlyForumUser;
				}
			}
		}

		#region Data Retrieval Functions
		/// <summary>
		/// Get's a read-only collection of forum users according to the specified sort
		/// and paging criteria.
		/// </summary>
		/// <param name="sort">Sort method.</param>
		/// <param name="order">Sort Order.</param>
		/// <param name="currentPage">Current Page.</param>
		/// <param name="pageSize">Page Size</param>
		/// <param name="totalCount">Total number of matching records.</param>
		/// <returns>Collection of Forum Users.</returns>
		public static ReadOnlyForumUserCollection LoadPage(SortKey sort, 
			SortOrder order, int currentPage, int pageSize, out int totalCount)
		{
			ReadOnlyForumUserCollection users = new ReadOnlyForumUserCollection();

			using(SqlConnection cn = 
				new SqlConnection(Settings.Current.DBConnection)) 
			{
				cn.Open();

				// Serializable keeps the member set stable between filling the temp table and
				// reading the page from it, so totalCount and the page rows agree.
				SqlTransaction trans = cn.BeginTransaction(
					IsolationLevel.Serializable);
				try {
					using (SqlCommand cmd = cn.CreateCommand()) {
						cmd.Transaction = trans;
						SqlParameter outParam = new SqlParameter("@totalCount",
							SqlDbType.Int);
						outParam.Direction = ParameterDirection.Output;
						cmd.Parameters.Add(outParam);

						cmd.Parameters.Add("@pageSize", pageSize);
						cmd.Parameters.Add("@currentPage", currentPage);
						cmd.Connection = cn;
						// Pages are zero-based. With pageSize 20 and currentPage 2, the bounds are
						// 40 and 59, the 41st to 60th members.
						cmd.CommandText =
							"DECLARE @PageLowerBound INT; " +
								"DECLARE @PageUpperBound INT; " +
								"SET @PageLowerBound = @pageSize * @currentPage; " +
								"SET @PageUpperBound = @pageSize - 1 + @PageLowerBound;"; 
						// The IDENTITY column starting at 0 numbers rows in insert order, which
						// carries the sort order chosen in GetSortSql.
						cmd.CommandText += 
							"CREATE TABLE #tempForumUserTable ( " +
								"IndexId int IDENTITY (0, 1) NOT NULL, " +
								"UserID int);";

						cmd.CommandText += 
							string.Format("INSERT INTO #tempForumUserTable (UserID) {0};",
							GetSortSql(sort, order));

						// @@ROWCOUNT must be read straight after the INSERT, before any other
						// statement resets it, to get the count of all listed members.
						cmd.CommandText += 
							"SELECT @totalCount = @@ROWCOUNT;";

						cmd.CommandText += string.Format("SELECT <User>.id, <User>.username, " + 
							"<UserProfile>.alias, <UserProfile>.publicemail AS email, " +
							"<User>.created AS joined, <UserProfile>.location, <UserProfile>.forumPosts AS posts, " + 
							"<UserProfile>.webaddress AS website " +
							"FROM <User> " + 
							"INNER JOIN <UserProfile> ON <User>.id = <UserProfile>.userID, " +
							"#tempForumUserTable p where <User>.id = p.UserID " +
							"AND p.IndexId >= @PageLowerBound AND p.IndexId <= @PageUpperBound " +
							"ORDER BY p.IndexId");
						
						// Placeholders are swapped for real table names only after the whole batch
						// is built, which includes the SQL from GetSortSql.
						cmd.CommandText = cmd.CommandText.Replace("<User>",
							Settings.Current.FormatTableName("sdUser"));
						cmd.CommandText = cmd.CommandText.Replace("<UserProfile>",
							Settings.Current.FormatTableName("sdUserProfile"));
						using(SqlDataReader reader = cmd.ExecuteReader()) {
							while ( reader.Read() ) {
								users.Add(new ReadOnlyForumUser(reader));
							}
						} 
						// The output parameter is filled only once the reader is closed, so this
						// read has to follow the using block.
						totalCount = Convert.ToInt32(outParam.Value);
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return users;
		}

		/// <summary>
		/// Lists only members who show in the members list, have accountStatus 1 and are not
		/// guests. The ORDER BY comes only from fixed enum cases, never from caller text.
		/// </summary>
		private static string GetSortSql(SortKey sort, SortOrder order) {
			string sql = "SELECT <User>.id FROM <User> " +
				"INNER JOIN <UserProfile> ON <User>.id = <UserProfile>.userID " +
				"WHERE (<UserProfile>.displayInMembersList = 1) " +
				"AND (<User>.accountStatus = 1) "+  
				"AND (<User>.isGuest = 0)";

			switch(sort) {
				case SortKey.Joined:
					sql += " Order by <User>.created";
					break;
				case SortKey.Username:
					sql += " Order by <User>.username";
					break;
				case SortKey.Location:
					sql += " Order by <UserProfile>.location";
					break;
				case SortKey.Posts:
					sql += " Order by <UserProfile>.forumposts";
					break;
				case SortKey.Email:
					sql += " Order by <UserProfile>.publicemail";
					break;
				case SortKey.Website:
					sql += " Order by <UserProfile>.webaddress";
					break;
			}

			// With an unknown sort key no ORDER BY is added, yet " asc" or " desc" is still
			// appended.
			switch(order) {
				case SortOrder.Ascending:
					sql += " asc";
					break;
				case SortOrder.Descending:
					sql += " desc";
					break;
			}
			return sql;
		}
		#endregion
	}
}
