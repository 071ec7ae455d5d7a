using System;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A single member's public profile. Instances come only from LoadProfile.
	/// </summary>
	internal class ReadOnlyForumUserProfile : RalbeTo.Core.ReadOnlyDataList {
		private ReadOnlyForumUserProfile(IDataReader reader) {
			LoadFromReader(reader);
		}
		/// <summary>
		/// The keys must match the column names and aliases in the LoadProfile SELECT, including
		/// joined, posts and showAvatar.
		/// </summary>
		protected override string[] DataKeys {
			get {
				return new string[] {"id", "username", "joined",
				"lastLoggedIn", "posts", "showAvatar", "avatarID",
				"alias", "location", "occupation", "gender", 
				"interests", "webaddress", "blog", "publicemail",
				"msnim", "aolim", "yahooim", "icq"};
			}
		}

		#region General Properties
		/// <summary>
		/// Gets the user ID.
		/// </summary>
		/// <value>User ID.</value>
		public int ID {
			get {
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
		/// Gets the joined date.
		/// </summary>
		/// <value>Joined date.</value>
		public DateTime Joined {
			get {
				return Convert.ToDateTime(this.InnerDictionary["joined"]);
			}
		}
		/// <summary>
		/// Gets the last logged in date.
		/// </summary>
		/// <value>Last logged in date.</value>
		public DateTime LastLoggedIn {
			get {
				return Convert.ToDateTime(this.InnerDictionary["lastLoggedIn"]);
			}
		}
		/// <summary>
		/// Gets the number of forum posts.
		/// </summary>
		/// <value>Number of posts.</value>
		public int Posts {
			get {
				return Convert.ToInt32(this.InnerDictionary["posts"]);
			}
		}
		/// <summary>
		/// Whether the user is using an avatar.
		/// </summary>
		public bool ShowAvatar {
			// showAvatar is the bitwise AND of avatarApproved and enableAvatar, so it is true only
			// when both are set.
			get {
				return Convert.ToBoolean(this.InnerDictionary["showAvatar"]);
			}
		}
		/// <summary>
		/// Gets the user's avatar ID.
		/// </summary>
		public int AvatarID {
			// A null avatarID is mapped to Settings.Current.NullIntID, so callers compare against
			// that value instead of checking for DBNull.
			get {
				if (this.InnerDictionary["avatarID"] is System.DBNull)
					return Settings.Current.NullIntID;
				return (int)this.InnerDictionary["avatarID"];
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
		/// Gets the location.
		/// </summary>
		/// <value>Location.</value>
		public string Location {
			get {
				return Convert.ToString(this.InnerDictionary["location"]);
			}
		}
		/// <summary>
		/// Gets the occupation.
		/// </summary>
		/// <value>Occupation.</value>
		public string Occupation {
			get {
				return Convert.ToString(this.InnerDictionary["occupation"]);
			}
		}
		/// <summary>
		/// Gets the gender.
		/// </summary>
		/// <value>Gender.</value>
		public Gender Gender {
			// Enum.ToObject accepts any integer, so a stored value with no matching Gender member
			// still gives a Gender value and does not throw.
			get {
				return (Gender)Enum.ToObject(typeof(Gender),
					Convert.ToInt32(this.InnerDictionary["gender"]));
			}
		}
		/// <summary>
		/// Gets the interests.
		/// </summary>
		/// <value>Interests.</value>
		public string Interests {
			get {
				return Convert.ToString(this.InnerDictionary["interests"]);
			}
		}
		/// <summary>
		/// Gets the web site.
		/// </summary>
		/// <value>Web site.</value>
		public string WebSite {
			get {
				return Convert.ToString(this.InnerDictionary["webaddress"]);
			}
		}
		/// <summary>
		/// Gets the blog.
		/// </summary>
		/// <value>Blog.</value>
		public string Blog {
			get {
				return Convert.ToString(this.InnerDictionary["blog"]);
			}
		}
		/// <summary>
		/// Gets the email address.
		/// </summary>
		/// <value>Email.</value>
		public string Email {
			get {
				return Convert.ToString(this.InnerDictionary["publicemail"]);
			}
		}
		/// <summary>
		/// Gets the MSN IM address.
		/// </summary>
		/// <value>MSN IM.</value>
		public string MsnIM {
			get {
				return Convert.ToString(this.InnerDictionary["msnim"]);
			}
		}
		/// <summary>
		/// Gets the AOL IM address.
		/// </summary>
		/// <value>AOL IM.</value>
		public string AolIM {
			get {
				return Convert.ToString(this.InnerDictionary["aolim"]);
			}
		}
		/// <summary>
		/// Gets the YAHOO IM address.
		/// </summary>
		/// <value>Yahoo IM.</value>
		public string YahooIM {
			get {
				return Convert.ToString(this.InnerDictionary["yahooim"]);
			}
		}
		/// <summary>
		/// Gets the ICQ address.
		/// </summary>
		/// <value>ICQ.</value>
		public string Icq {
			get {
				return Convert.ToString(this.InnerDictionary["icq"]);
			}
		}
		#endregion
		/// <summary>
		/// Guests are excluded, so a guest's ID fails the same way as an unknown ID. Throws
		/// DataNotFoundException when no row matches.
		/// </summary>
		public static ReadOnlyForumUserProfile LoadProfile(int userID) {
			ReadOnlyForumUserProfile profile = null;

			using(SqlConnection cn = 
				new SqlConnection(Settings.Current.DBConnection)) 
			{
				cn.Open();

				SqlTransaction trans = cn.BeginTransaction(
					IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cmd = cn.CreateCommand()) {
						cmd.Transaction = trans;
						cmd.CommandText = 
							"SELECT <User>.id, <User>.username, " +
							"<User>.created AS joined, <User>.lastLoggedIn, " + 
							"<UserProfile>.forumPosts AS posts, " + 
							"(<UserProfile>.avatarApproved &  <UserProfile>.enableAvatar) " +
							"as showAvatar, " + 
							"<UserProfile>.avatarID, " +
							"<UserProfile>.alias, <UserProfile>.location, " +
							"<UserProfile>.occupation, <UserProfile>.gender, " +
							"<UserProfile>.interests, <UserProfile>.webaddress, " +
							"<UserProfile>.blog, <UserProfile>.publicemail, " +
							"<UserProfile>.msnim, <UserProfile>.aolim, " +
							"<UserProfile>.yahooim, <UserProfile>.icq " + 
							"FROM <User> " +
							"INNER JOIN <UserProfile> ON " +
							"<User>.id = <UserProfile>.userID " + 
							"WHERE (<User>.isGuest = 0) AND " +
							"(<User>.id = @userID)";
						cmd.Parameters.Add("@userID",userID);
						cmd.CommandText = cmd.CommandText.Replace("<User>",
							Settings.Current.FormatTableName("sdUser"));
						cmd.CommandText = cmd.CommandText.Replace("<UserProfile>",
							Settings.Current.FormatTableName("sdUserProfile"));
						using(SqlDataReader reader = cmd.ExecuteReader()) {
							// Only the first row is read. The id filter should match at most one
							// user.
							if ( !reader.Read() ) {
								throw new DataNotFoundException(typeof(ReadOnlyForumUserProfile), userID);
							}
							profile = new ReadOnlyForumUserProfile(reader);
						} 
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return profile;
		}
	}
}
