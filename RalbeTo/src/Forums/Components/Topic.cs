/*
 * Loads a topic, with the category of its forum, and runs the database changes that affect a whole
 * topic: moving, splitting, joining, recounting and deleting, plus per-user watch and read rows
 * and a view counter. Most methods are static and open their own Serializable or ReadCommitted
 * transaction. Recount and Delete instead take the caller's transaction, so they commit together
 * with the caller's other changes. SplitTopic and JoinTopic call Recount after moving messages,
 * because the topic row's replies, lastPosted and lastMessageID are stored copies of values
 * derived from its messages. The paged lists go through LoadPage, which numbers topic ids in a
 * temporary table and returns one page plus a total.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A topic: the thread of messages in a forum. It is created by its first message
	/// (Message.NewTopic) and keeps the reply count and the last post of its messages.
	/// </summary>
	[Serializable]
	public class Topic : ComponentBase {
		public const string tableName = "Topic";
		public const string watchedTableName = "TopicWatched";
		public const string readTableName = "TopicRead";

		#region member data
		/// <summary>
		/// The fields hold their null values until Load fills them; the class has no setters.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private int _forumID = Settings.Current.NullIntID;
		private int _categoryID = Settings.Current.NullIntID;
		private int _userID = Settings.Current.NullIntID;
		private string _subject = string.Empty;
		private TopicTypes _topicType = TopicTypes.Normal;
		private bool _topicLocked = false;
		private int _replies = 0;
		private int _views = 0;
		private DateTime _created = Settings.Current.NullDateTime;
		private DateTime _lastPosted = Settings.Current.NullDateTime;
		private int _lastMessageID = Settings.Current.NullIntID;
		#endregion

		/// <summary>
		/// Private, so objects come only from LoadTopic.
		/// </summary>
		private Topic() {
		}

		/// <summary>
		/// Loads a topic with the category of its forum; throws DataNotFoundException when missing.
		/// Works without an HttpContext (the search indexer calls it on its own thread).
		/// </summary>
		public static Topic LoadTopic(int id) {
			Topic t = new Topic();
			t.Load(new Criteria(id));
			return t;
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		public int ForumID {
			get { return _forumID; }
		}

		public int CategoryID {
			get { return _categoryID; }
		}

		/// <summary>
		/// The user who started the topic.
		/// </summary>
		public int UserID {
			get { return _userID; }
		}

		public string Subject {
			get { return _subject; }
		}

		public TopicTypes TopicType {
			get { return _topicType; }
		}

		public bool TopicLocked {
			get { return _topicLocked; }
		}

		/// <summary>
		/// Messages in the topic besides the first.
		/// </summary>
		public int Replies {
			get { return _replies; }
		}

		public int Views {
			get { return _views; }
		}

		/// <summary>
		/// UTC time of the first post.
		/// </summary>
		public DateTime Created {
			get { return _created; }
		}

		/// <summary>
		/// UTC time of the last post.
		/// </summary>
		public DateTime LastPosted {
			get { return _lastPosted; }
		}

		public int LastMessageID {
			get { return _lastMessageID; }
		}
		#endregion

		#region Moderation
		/// <summary>
		/// Moves the topic and its messages to another forum.
		/// </summary>
		public static void MoveTopic(int topicID, int forumID) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The topic row and all its message rows get the new forumID in one batch,
						// so the two cannot disagree; the category follows from the forum when the
						// topic is next loaded.
						cm.CommandText = string.Format("update {0} set forumID = @forumID where id = @id;update {1} set forumID = @forumID where topicID = @id",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Message.tableName));
						cm.Parameters.Add("@id", topicID);
						cm.Parameters.Add("@forumID", forumID);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Splits a topic at a message: that message and every later one of its topic go into a new
		/// topic in the given forum, the message becoming its first. Returns the new topic's id.
		/// </summary>
		public static int SplitTopic(int messageID, int forumID, string subject) {
			int newTopicID;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					int oldTopicID;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// isTopic = 0 excludes a topic's first message. That case and a missing id
						// both return no row and throw DataNotFoundException.
						cm.CommandText = string.Format("select topicID from {0} where id = @id and isTopic = 0", Settings.Current.FormatTableName(Message.tableName));
						cm.Parameters.Add("@id", messageID);
						object o = cm.ExecuteScalar();
						// The first message of a topic or a private message cannot be split off.
						if (o == null || Convert.IsDBNull(o))
							throw new DataNotFoundException(typeof(Message), messageID);
						oldTopicID = Convert.ToInt32(o);
					}
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The new topic row copies the split message's userID and created time,
						// using created for lastPosted too until Recount sets it. It starts
						// unlocked and Normal, with 0 replies and 0 views.
						cm.CommandText = string.Format("insert into {0} (forumID, userID, subject, topicType, topicLocked, replies, views, created, lastPosted) " +
							"select @forumID, userID, @subject, @topicType, 0, 0, 0, created, created from {1} where id = @messageID;SELECT @@IDENTITY",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Message.tableName));
						cm.Parameters.Add("@forumID", forumID);
						cm.Parameters.Add("@subject", subject == null ? string.Empty : subject.Trim());
						cm.Parameters.Add("@topicType", (short)TopicTypes.Normal);
						cm.Parameters.Add("@messageID", messageID);
						newTopicID = Convert.ToInt32(cm.ExecuteScalar());
					}
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Messages of the old topic whose id is at or above the split message
						// move, then the split message is flagged isTopic = 1 as the new topic's
						// first post. For example, splitting topic 7 at message 52 moves 52, 55
						// and 60 but leaves 40 and 51.
						cm.CommandText = string.Format("update {0} set topicID = @newTopicID, forumID = @forumID where topicID = @oldTopicID and id >= @messageID;" +
							"update {0} set isTopic = 1 where id = @messageID",
							Settings.Current.FormatTableName(Message.tableName));
						cm.Parameters.Add("@newTopicID", newTopicID);
						cm.Parameters.Add("@oldTopicID", oldTopicID);
						cm.Parameters.Add("@forumID", forumID);
						cm.Parameters.Add("@messageID", messageID);
						cm.ExecuteNonQuery();
					}
					// Both topics are recounted in the same transaction, since one lost messages
					// and the other gained them.
					Recount(oldTopicID, trans);
					Recount(newTopicID, trans);
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return newTopicID;
		}

		/// <summary>
		/// Joins one topic into another: every message of the first moves to the second, which is
		/// recounted, and the first is deleted.
		/// </summary>
		public static void JoinTopic(int fromTopicID, int toTopicID) {
			// With equal ids the batch below would move the messages onto their own topic and then
			// delete that topic row, so this case does nothing.
			if (fromTopicID == toTopicID)
				return;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Every moved message gets isTopic = 0, so the old topic's first post
						// becomes a reply, and takes the target topic's forumID. The old topic's
						// watch and read rows are deleted before its topic row.
						cm.CommandText = string.Format("update {0} set topicID = @to, isTopic = 0, forumID = (select forumID from {1} where id = @to) where topicID = @from;" +
							"delete from {2} where topicID = @from;delete from {3} where topicID = @from;delete from {1} where id = @from",
							Settings.Current.FormatTableName(Message.tableName), Settings.Current.FormatTableName(tableName),
							Settings.Current.FormatTableName(watchedTableName), Settings.Current.FormatTableName(readTableName));
						cm.Parameters.Add("@from", fromTopicID);
						cm.Parameters.Add("@to", toTopicID);
						cm.ExecuteNonQuery();
					}
					// Only the target is recounted, since the source row has been deleted.
					Recount(toTopicID, trans);
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Sets the reply count and the last post of a topic from its messages. Replies awaiting
		/// moderation are left out.
		/// </summary>
		internal static void Recount(int topicID, SqlTransaction trans) {
			using (SqlCommand cm = trans.Connection.CreateCommand()) {
				cm.Transaction = trans;
				// Counts the messages that are approved or are the first post, so the first post
				// counts even when unapproved, then subtracts 1 for it. A first post, three
				// approved replies and one awaiting moderation give a count of 4 and replies of 3.
				// lastPosted and lastMessageID are the largest created and id among those same
				// messages.
				cm.CommandText = string.Format("update {0} set replies = (select count(*) from {1} where topicID = @id and (isApproved = 1 or isTopic = 1)) - 1, " +
					"lastPosted = (select max(created) from {1} where topicID = @id and (isApproved = 1 or isTopic = 1)), lastMessageID = (select max(id) from {1} where topicID = @id and (isApproved = 1 or isTopic = 1)) where id = @id",
					Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Message.tableName));
				cm.Parameters.Add("@id", topicID);
				cm.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Deletes a topic with all its messages.
		/// </summary>
		internal static void Delete(int id, SqlTransaction trans) {
			using (SqlCommand cm = trans.Connection.CreateCommand()) {
				cm.Transaction = trans;
				// Search index rows go first because they are found through the topic's message
				// ids, which are gone once the message rows are deleted; the watch and read rows
				// are then removed before the topic row.
				cm.CommandText = string.Format("delete from {0} where messageID in (select id from {1} where topicID = @id);delete from {1} where topicID = @id;" +
					"delete from {2} where topicID = @id;delete from {3} where topicID = @id;delete from {4} where id = @id",
					Settings.Current.FormatTableName(SearchIndex.tableName), Settings.Current.FormatTableName(Message.tableName),
					Settings.Current.FormatTableName(watchedTableName), Settings.Current.FormatTableName(readTableName),
					Settings.Current.FormatTableName(tableName));
				cm.Parameters.Add("@id", id);
				cm.ExecuteNonQuery();
			}
		}
		#endregion

		#region Watched and read state
		/// <summary>
		/// Sets whether a user watches a topic (is mailed when someone replies).
		/// </summary>
		public static void ToggleWatchedStatus(int topicID, int userID, bool watched) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The delete always runs and the insert only when watched, so a user has
						// at most one watch row per topic, and false leaves none.
						cm.CommandText = string.Format("delete from {0} where topicID = @topicID and userID = @userID", Settings.Current.FormatTableName(watchedTableName));
						if (watched)
							cm.CommandText += string.Format(";insert into {0} (topicID, userID) values (@topicID, @userID)", Settings.Current.FormatTableName(watchedTableName));
						cm.Parameters.Add("@topicID", topicID);
						cm.Parameters.Add("@userID", userID);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		public static bool IsWatched(int topicID, int userID) {
			return LoadUserIDs(watchedTableName, topicID, userID).Length > 0;
		}

		/// <summary>
		/// The users watching a topic.
		/// </summary>
		public static int[] GetWatchers(int topicID) {
			// NullIntID means no user filter, so every watcher's id is returned.
			return LoadUserIDs(watchedTableName, topicID, Settings.Current.NullIntID);
		}

		private static int[] LoadUserIDs(string table, int topicID, int userID) {
			ArrayList ids = new ArrayList();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select userID from {0} where topicID = @topicID", Settings.Current.FormatTableName(table));
						cm.Parameters.Add("@topicID", topicID);
						// A real userID narrows the query to that user, so IsWatched gets an array
						// that is either empty or not.
						if (userID != Settings.Current.NullIntID) {
							cm.CommandText += " and userID = @userID";
							cm.Parameters.Add("@userID", userID);
						}
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								ids.Add(Convert.ToInt32(reader["userID"]));
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return (int[])ids.ToArray(typeof(int));
		}

		/// <summary>
		/// Records that a user has read a topic up to now.
		/// </summary>
		public static void MarkRead(int topicID, int userID) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Delete then insert leaves a single read row per user and topic, stamped
						// with the current UTC time.
						cm.CommandText = string.Format("delete from {0} where topicID = @topicID and userID = @userID;insert into {0} (topicID, userID, lastRead) values (@topicID, @userID, @lastRead)", Settings.Current.FormatTableName(readTableName));
						cm.Parameters.Add("@topicID", topicID);
						cm.Parameters.Add("@userID", userID);
						cm.Parameters.Add("@lastRead", DateTime.UtcNow);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Counts one more view of a topic.
		/// </summary>
		public static void CountView(int topicID) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Incremented inside the UPDATE itself, not from a loaded Views value.
						cm.CommandText = string.Format("update {0} set views = views + 1 where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", topicID);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// True when the topic has a post the user has not read yet.
		/// </summary>
		public static bool HasUnread(int topicID, int userID) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					bool unread;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Compares lastPosted with the user's latest lastRead. If the user has no
						// read row, max returns NULL and the comparison matches nothing, so the
						// count is 0 and the second query decides.
						cm.CommandText = string.Format("select count(*) from {0} t where t.id = @topicID and t.lastPosted > (select max(r.lastRead) from {1} r where r.topicID = t.id and r.userID = @userID)",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(readTableName));
						cm.Parameters.Add("@topicID", topicID);
						cm.Parameters.Add("@userID", userID);
						unread = Convert.ToInt32(cm.ExecuteScalar()) > 0;
					}
					if (!unread) {
						// Never read at all counts as unread.
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							cm.CommandText = string.Format("select count(*) from {0} where topicID = @topicID and userID = @userID", Settings.Current.FormatTableName(readTableName));
							cm.Parameters.Add("@topicID", topicID);
							cm.Parameters.Add("@userID", userID);
							// Having no read row at all counts as unread.
							unread = Convert.ToInt32(cm.ExecuteScalar()) == 0;
						}
					}
					trans.Commit();
					return unread;
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}
		#endregion

		#region Read only lists
		/// <summary>
		/// One zero-based page of a forum's topics, announcements and sticky topics first, then the
		/// most recently posted; total counts every topic of the forum.
		/// </summary>
		public static ReadOnlyTopicCollection LoadTopicPage(int forumID, int currentPage, int pageSize, out int total) {
			return LoadTopicPage(forumID, true, currentPage, pageSize, out total);
		}

		/// <summary>
		/// The same, leaving out topics whose first post awaits moderation unless withUnapproved.
		/// </summary>
		public static ReadOnlyTopicCollection LoadTopicPage(int forumID, bool withUnapproved, int currentPage, int pageSize, out int total) {
			// Lower topicType values come first, then the newest lastPosted. With withUnapproved
			// false, only topics whose isTopic = 1 message is approved are listed, and total
			// counts only those.
			return LoadPage(string.Format("select id from {0} where forumID = @id{1} order by topicType, lastPosted desc", Settings.Current.FormatTableName(tableName),
				withUnapproved ? string.Empty : string.Format(" and id in (select topicID from {0} where isTopic = 1 and isApproved = 1)", Settings.Current.FormatTableName(Message.tableName))), forumID, currentPage, pageSize, out total);
		}

		/// <summary>
		/// One zero-based page of the topics a user watches, most recently posted first.
		/// </summary>
		public static ReadOnlyTopicCollection LoadWatchedTopicPage(int userID, int currentPage, int pageSize, out int total) {
			// Here the @id parameter carries the user id.
			return LoadPage(string.Format("select {0}.id from {0} inner join {1} on {0}.id = {1}.topicID where {1}.userID = @id order by {0}.lastPosted desc",
				Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(watchedTableName)), userID, currentPage, pageSize, out total);
		}

		private static ReadOnlyTopicCollection LoadPage(string sortSql, int id, int currentPage, int pageSize, out int total) {
			ReadOnlyTopicCollection topics = new ReadOnlyTopicCollection();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cmd = cn.CreateCommand()) {
						cmd.Transaction = trans;
						SqlParameter outParam = new SqlParameter("@totalCount", SqlDbType.Int);
						outParam.Direction = ParameterDirection.Output;
						cmd.Parameters.Add(outParam);
						cmd.Parameters.Add("@pageSize", pageSize);
						cmd.Parameters.Add("@currentPage", currentPage);
						cmd.Parameters.Add("@id", id);
						// The bounds are zero-based and inclusive: pageSize 20 and currentPage 2
						// give IndexId 40 to 59. Because the page query inner-joins sdUser, a
						// topic with no matching user row is left off the page but is still
						// counted in total.
						cmd.CommandText = "DECLARE @PageLowerBound INT; DECLARE @PageUpperBound INT; " +
							"SET @PageLowerBound = @pageSize * @currentPage; SET @PageUpperBound = @pageSize - 1 + @PageLowerBound;" +
							"CREATE TABLE #tempTopicTable ( IndexId int IDENTITY (0, 1) NOT NULL, TopicID int);" +
							string.Format("INSERT INTO #tempTopicTable (TopicID) {0};", sortSql) +
							"SELECT @totalCount = @@ROWCOUNT;" +
							string.Format("SELECT {0}.id, {0}.subject, {1}.username, {0}.created AS posted, {0}.replies, {0}.lastPosted, {0}.topicType, {0}.topicLocked " +
							"FROM {0} INNER JOIN {1} ON {0}.userID = {1}.id, #tempTopicTable p WHERE {0}.id = p.TopicID " +
							"AND p.IndexId >= @PageLowerBound AND p.IndexId <= @PageUpperBound ORDER BY p.IndexId",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName("sdUser"));
						using (SqlDataReader reader = cmd.ExecuteReader()) {
							while (reader.Read())
								topics.Add(new ReadOnlyTopic(reader));
						}
						// An output parameter is filled only once the reader is closed, so it is
						// read after the reader's using block.
						total = Convert.ToInt32(outParam.Value);
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return topics;
		}
		#endregion

		#region Data access
		protected override void Load(object criteria) {
			Criteria c = criteria as Criteria;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The join with the forum table supplies categoryID, so a topic whose
						// forum row is missing is reported as not found.
						cm.CommandText = string.Format("select {0}.id, {0}.forumID, {1}.categoryID, {0}.userID, {0}.subject, {0}.topicType, {0}.topicLocked, {0}.replies, {0}.views, {0}.created, {0}.lastPosted, {0}.lastMessageID " +
							"from {0} inner join {1} on {0}.forumID = {1}.id where {0}.id = @id",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Forum.tableName));
						cm.Parameters.Add("@id", c.ID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (!reader.Read())
								throw new DataNotFoundException(GetType(), c.ID);
							_id = Convert.ToInt32(reader["id"]);
							_forumID = Convert.ToInt32(reader["forumID"]);
							_categoryID = Convert.ToInt32(reader["categoryID"]);
							_userID = Convert.ToInt32(reader["userID"]);
							_subject = Convert.ToString(reader["subject"]);
							_topicType = (TopicTypes)Convert.ToInt16(reader["topicType"]);
							_topicLocked = Convert.ToBoolean(reader["topicLocked"]);
							_replies = Convert.ToInt32(reader["replies"]);
							_views = Convert.ToInt32(reader["views"]);
							_created = Convert.ToDateTime(reader["created"]);
							_lastPosted = Convert.ToDateTime(reader["lastPosted"]);
							// lastMessageID may be NULL in the database, and that maps to
							// NullIntID.
							_lastMessageID = Convert.IsDBNull(reader["lastMessageID"]) ? Settings.Current.NullIntID : Convert.ToInt32(reader["lastMessageID"]);
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			MarkOld();
		}
		#endregion

		#region Support classes
		[Serializable]
		private class Criteria {
			public int ID;
			public Criteria(int id) {
				ID = id;
			}
		}

		/// <summary>
		/// A topic as listed.
		/// </summary>
		[Serializable]
		public class ReadOnlyTopic : ReadOnlyDataList {
			internal ReadOnlyTopic(IDataReader reader) {
				LoadFromReader(reader);
			}

			protected override string[] DataKeys {
				// The keys match the columns and aliases LoadPage selects; posted is the topic's
				// created time.
				get { return new string[] { "id", "subject", "username", "posted", "replies", "lastPosted", "topicType", "topicLocked" }; }
			}

			public int ID {
				get { return Convert.ToInt32(this.InnerDictionary["id"]); }
			}

			public string Subject {
				get { return Convert.ToString(this.InnerDictionary["subject"]); }
			}

			/// <summary>
			/// Name of the user who started the topic.
			/// </summary>
			public string Username {
				get { return Convert.ToString(this.InnerDictionary["username"]); }
			}

			/// <summary>
			/// UTC time the topic was started.
			/// </summary>
			public DateTime Posted {
				get { return Convert.ToDateTime(this.InnerDictionary["posted"]); }
			}

			public int Replies {
				get { return Convert.ToInt32(this.InnerDictionary["replies"]); }
			}

			public DateTime LastPosted {
				get { return Convert.ToDateTime(this.InnerDictionary["lastPosted"]); }
			}

			public TopicTypes TopicType {
				get { return (TopicTypes)Convert.ToInt16(this.InnerDictionary["topicType"]); }
			}

			public bool TopicLocked {
				get { return Convert.ToBoolean(this.InnerDictionary["topicLocked"]); }
			}
		}

		[Serializable]
		public class ReadOnlyTopicCollection : CollectionBase {
			internal void Add(ReadOnlyTopic t) {
				this.InnerList.Add(t);
			}

			public ReadOnlyTopic this[int index] {
				get { return this.InnerList[index] as ReadOnlyTopic; }
			}
		}
		#endregion
	}
}
