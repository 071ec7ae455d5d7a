using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A post. Public posts belong to a topic (the first one starts it); the text of a private
	/// message is a Message too, with no topic or forum.
	/// </summary>
	[Serializable]
	public class Message : ComponentBase {
		public const string tableName = "Message";

		/// <summary>
		/// Raised after a message is inserted and committed; sender is a copy of the message.
		/// </summary>
		public const string AsyncInsertedEvent = "c15de49a-24b8-477d-ba20-67ac7cb9334e";
		/// <summary>
		/// Raised after a message is updated and committed; sender is a copy of the message.
		/// </summary>
		public const string AsyncUpdatedEvent = "69d56d15-d36f-4b2b-8376-4c965ca81608";
		/// <summary>
		/// Raised after a message is approved and committed; sender is a copy of the message.
		/// </summary>
		public const string AsyncApprovedEvent = "56481a3c-61ab-4635-bdfa-628a73c2388a";

		#region member data
		private int _id = Settings.Current.NullIntID;
		private int _topicID = Settings.Current.NullIntID;
		private int _forumID = Settings.Current.NullIntID;
		private int _categoryID = Settings.Current.NullIntID;
		private int _userID = Settings.Current.NullIntID;
		private string _subject = string.Empty;
		private string _body = string.Empty;
		private DateTime _created = Settings.Current.NullDateTime;
		private DateTime _updated = Settings.Current.NullDateTime;
		private string _ip = null;
		private bool _isApproved = true;
		private bool _isPrivate = false;
		private bool _isTopic = false;
		private TopicTypes _topicType = TopicTypes.Normal;
		#endregion

		#region Constructors
		private Message() {
			this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", true);
			this.BrokenRules.Assert("BodyReq", "Message is a required field.", "Body", true);
		}

		/// <summary>
		/// The first message of a new topic in a forum; saving it creates the topic.
		/// </summary>
		public static Message NewTopic(int forumID, TopicTypes topicType) {
			Message m = new Message();
			m._forumID = forumID;
			m._isTopic = true;
			m._topicType = topicType;
			m._isApproved = !IsModerated(forumID);
			return m;
		}

		/// <summary>
		/// A reply to a topic.
		/// </summary>
		public static Message NewReply(int topicID) {
			Message m = new Message();
			Topic t = Topic.LoadTopic(topicID);
			m._topicID = t.ID;
			m._forumID = t.ForumID;
			m._categoryID = t.CategoryID;
			m._isApproved = !IsModerated(t.ForumID);
			return m;
		}

		/// <summary>
		/// Whether the current user's posts in a forum wait for a moderator: the settings moderate
		/// new users, and the user may not moderate the forum and has no approved post yet.
		/// </summary>
		private static bool IsModerated(int forumID) {
			return ForumApplication.NewUsersModerated && !User.CurrentUser.IsRoot &&
				!ForumPermission.GetForUser(User.CurrentUser.ID, forumID).CanModerate &&
				(User.CurrentUser.IsGuest || ReadOnlyForumUserProfile.LoadProfile(User.CurrentUser.ID).Posts == 0);
		}

		/// <summary>
		/// The text of a private message; PrivateMessage saves it.
		/// </summary>
		internal static Message NewPrivate() {
			Message m = new Message();
			m._isPrivate = true;
			return m;
		}

		/// <summary>
		/// Loads a message, throwing DataNotFoundException when missing. A private message comes
		/// back with NullIntID topic, forum and category.
		/// </summary>
		public static Message LoadMessage(int id) {
			Message m = new Message();
			m.Load(new Criteria(id));
			return m;
		}
		#endregion

		#region Properties
		public int ID {
			get { return _id; }
		}

		public int TopicID {
			get { return _topicID; }
		}

		public int ForumID {
			get { return _forumID; }
		}

		public int CategoryID {
			get { return _categoryID; }
		}

		public int UserID {
			get { return _userID; }
		}

		public string Subject {
			get { return _subject; }
			set {
				if (value == null)
					value = string.Empty;
				if (_subject != value.Trim()) {
					_subject = value.Trim();
					this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", _subject == string.Empty);
					this.BrokenRules.Assert("SubjectLen", "Subject must be 256 characters or less.", "Subject", _subject.Length > 256);
					this.MarkDirty();
				}
			}
		}

		public string Body {
			get { return _body; }
			set {
				if (value == null)
					value = string.Empty;
				if (_body != value.Trim()) {
					_body = value.Trim();
					this.BrokenRules.Assert("BodyReq", "Message is a required field.", "Body", _body == string.Empty);
					this.MarkDirty();
				}
			}
		}

		/// <summary>
		/// UTC time of posting.
		/// </summary>
		public DateTime Created {
			get { return _created; }
		}

		/// <summary>
		/// UTC time of the last save.
		/// </summary>
		public DateTime Updated {
			get { return _updated; }
		}

		public bool IsApproved {
			get { return _isApproved; }
		}

		/// <summary>
		/// The IP address the message was posted from.
		/// </summary>
		public string IP {
			get { return _ip; }
		}

		public bool IsPrivate {
			get { return _isPrivate; }
		}

		/// <summary>
		/// True for the first message of its topic.
		/// </summary>
		public bool IsTopic {
			get { return _isTopic; }
		}
		#endregion

		#region Queries
		/// <summary>
		/// The distinct users whose messages were posted from an IP address.
		/// </summary>
		public static User.ReadOnlyUser[] GetUsersPostingFromIP(string ip) {
			ArrayList ids = new ArrayList();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select distinct {0}.userID from {0} inner join {1} on {0}.ipID = {1}.id where {1}.ip = @ip",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(RalbeTo.Components.IP.tableName));
						cm.Parameters.Add("@ip", ip);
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
			User.ReadOnlyUser[] users = new User.ReadOnlyUser[ids.Count];
			for (int i = 0; i < users.Length; i++)
				users[i] = new User.ReadOnlyUser((int)ids[i]);
			return users;
		}

		/// <summary>
		/// Searches the index SearchIndex builds: messages holding any of the query's words, best
		/// summed score first. Returns one zero-based page; total counts every match.
		/// </summary>
		public static Message[] Search(string query, int currentPage, int pageSize, out int total) {
			ArrayList words = new ArrayList();
			foreach (string word in TextFilter.Filter.CleanForSearch(query).Split(' '))
				if (word.Trim() != string.Empty && !words.Contains(word.Trim().ToLower()))
					words.Add(word.Trim().ToLower());

			Hashtable scores = new Hashtable();
			if (words.Count > 0) {
				using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
					cn.Open();
					SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
					try {
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							string[] names = new string[words.Count];
							for (int i = 0; i < names.Length; i++) {
								names[i] = "@w" + i.ToString();
								cm.Parameters.Add(names[i], words[i]);
							}
							cm.CommandText = string.Format("select messageID, score from {0} where word in ({1})", Settings.Current.FormatTableName(SearchIndex.tableName), string.Join(", ", names));
							using (SqlDataReader reader = cm.ExecuteReader()) {
								while (reader.Read()) {
									int id = Convert.ToInt32(reader["messageID"]);
									scores[id] = (scores[id] == null ? 0.0 : (double)scores[id]) + Convert.ToDouble(reader["score"]);
								}
							}
						}
						trans.Commit();
					} catch {
						trans.Rollback();
						throw;
					}
				}
			}

			int[] ids = new int[scores.Count];
			double[] keys = new double[scores.Count];
			scores.Keys.CopyTo(ids, 0);
			for (int i = 0; i < ids.Length; i++)
				keys[i] = -(double)scores[ids[i]];
			Array.Sort(keys, ids);

			total = ids.Length;
			ArrayList page = new ArrayList();
			for (int i = currentPage * pageSize; i < ids.Length && i < (currentPage + 1) * pageSize; i++)
				page.Add(LoadMessage(ids[i]));
			return (Message[])page.ToArray(typeof(Message));
		}

		/// <summary>
		/// One zero-based page of public messages: of a topic, of a user, from an IP address or
		/// awaiting moderation (each filter applies when set: NullIntID, null and false leave it
		/// off), posted after a date, in posting order or newest first; total counts every match.
		/// </summary>
		public static Message[] LoadPage(int topicID, int userID, string ip, bool awaitingModeration, DateTime postedAfter, bool newestFirst, int currentPage, int pageSize, out int total) {
			ArrayList ids = new ArrayList();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select {0}.id from {0} where {0}.isPrivate = 0", Settings.Current.FormatTableName(tableName));
						if (topicID != Settings.Current.NullIntID) {
							cm.CommandText += string.Format(" and {0}.topicID = @topicID", Settings.Current.FormatTableName(tableName));
							cm.Parameters.Add("@topicID", topicID);
						}
						if (userID != Settings.Current.NullIntID) {
							cm.CommandText += string.Format(" and {0}.userID = @userID", Settings.Current.FormatTableName(tableName));
							cm.Parameters.Add("@userID", userID);
						}
						if (ip != null) {
							cm.CommandText += string.Format(" and {0}.ipID in (select id from {1} where ip = @ip)", Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(RalbeTo.Components.IP.tableName));
							cm.Parameters.Add("@ip", ip);
						}
						if (awaitingModeration)
							cm.CommandText += string.Format(" and {0}.isApproved = 0", Settings.Current.FormatTableName(tableName));
						if (postedAfter != Settings.Current.NullDateTime) {
							cm.CommandText += string.Format(" and {0}.created >= @postedAfter", Settings.Current.FormatTableName(tableName));
							cm.Parameters.Add("@postedAfter", postedAfter);
						}
						cm.CommandText += string.Format(" order by {0}.created {1}, {0}.id {1}", Settings.Current.FormatTableName(tableName), newestFirst ? "desc" : "asc");
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								ids.Add(Convert.ToInt32(reader["id"]));
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}

			total = ids.Count;
			ArrayList page = new ArrayList();
			for (int i = currentPage * pageSize; i < ids.Count && i < (currentPage + 1) * pageSize; i++)
				page.Add(LoadMessage((int)ids[i]));
			return (Message[])page.ToArray(typeof(Message));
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
						cm.CommandText = string.Format("select id, topicID, forumID, (select categoryID from {1} where {1}.id = {0}.forumID) as categoryID, userID, subject, body, created, updated, isApproved, isPrivate, isTopic, (select ip from {2} where {2}.id = {0}.ipID) as ip from {0} where id = @id",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Forum.tableName), Settings.Current.FormatTableName(RalbeTo.Components.IP.tableName));
						cm.Parameters.Add("@id", c.ID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (!reader.Read())
								throw new DataNotFoundException(GetType(), c.ID);
							_id = Convert.ToInt32(reader["id"]);
							_topicID = ToID(reader["topicID"]);
							_forumID = ToID(reader["forumID"]);
							_categoryID = ToID(reader["categoryID"]);
							_userID = Convert.ToInt32(reader["userID"]);
							_subject = Convert.ToString(reader["subject"]);
							_body = Convert.ToString(reader["body"]);
							_created = Convert.ToDateTime(reader["created"]);
							_updated = Convert.ToDateTime(reader["updated"]);
							_isApproved = Convert.ToBoolean(reader["isApproved"]);
							_isPrivate = Convert.ToBoolean(reader["isPrivate"]);
							_isTopic = Convert.ToBoolean(reader["isTopic"]);
							_ip = Convert.ToString(reader["ip"]);
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", false);
			this.BrokenRules.Assert("BodyReq", "Message is a required field.", "Body", false);
			MarkOld();
		}

		private static int ToID(object o) {
			return Convert.IsDBNull(o) ? Settings.Current.NullIntID : Convert.ToInt32(o);
		}

		private static object ToDB(int id) {
			return id == Settings.Current.NullIntID ? (object)DBNull.Value : id;
		}

		protected override void Insert() {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					Insert(trans);
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			MarkOld();
			// After the commit, so the indexer reads the stored topic.
			ComponentCoordinator.Coordinator.TriggerAsyncEvent(AsyncInsertedEvent, Clone(), EventArgs.Empty);
			if (!_isPrivate && !_isTopic && _isApproved)
				NotifyWatchers();
		}

		/// <summary>
		/// Writes the message (and for a new topic, the topic) inside the given transaction.
		/// </summary>
		internal void Insert(SqlTransaction trans) {
			_userID = User.CurrentUser.ID;
			_created = _updated = DateTime.UtcNow;
			if (_isTopic) {
				using (SqlCommand cm = trans.Connection.CreateCommand()) {
					cm.Transaction = trans;
					cm.CommandText = string.Format("insert into {0} (forumID, userID, subject, topicType, topicLocked, replies, views, created, lastPosted) values (@forumID, @userID, @subject, @topicType, 0, 0, 0, @created, @created);SELECT @@IDENTITY",
						Settings.Current.FormatTableName(Topic.tableName));
					cm.Parameters.Add("@forumID", _forumID);
					cm.Parameters.Add("@userID", _userID);
					cm.Parameters.Add("@subject", _subject);
					cm.Parameters.Add("@topicType", (short)_topicType);
					cm.Parameters.Add("@created", _created);
					_topicID = Convert.ToInt32(cm.ExecuteScalar());
				}
			}
			using (SqlCommand cm = trans.Connection.CreateCommand()) {
				cm.Transaction = trans;
				cm.CommandText = string.Format("DECLARE @ipID int; SELECT  @ipID = NULL; SELECT @ipID = id from {0} where {0}.ip = @ip; if (@ipID is NULL) begin insert into {0} (ip) values(@ip); select @ipID = @@identity; end;", Settings.Current.FormatTableName(RalbeTo.Components.IP.tableName));
				cm.CommandText += string.Format("insert into {0} (topicID, forumID, userID, subject, body, created, updated, isApproved, isPrivate, isTopic, ipID) values (@topicID, @forumID, @userID, @subject, @body, @created, @created, @isApproved, @isPrivate, @isTopic, @ipID);SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
				cm.Parameters.Add("@ip", RalbeTo.Components.IP.CurrentIP);
				cm.Parameters.Add("@topicID", ToDB(_topicID));
				cm.Parameters.Add("@forumID", ToDB(_forumID));
				cm.Parameters.Add("@userID", _userID);
				cm.Parameters.Add("@subject", _subject);
				cm.Parameters.Add("@body", _body);
				cm.Parameters.Add("@created", _created);
				cm.Parameters.Add("@isApproved", _isApproved);
				cm.Parameters.Add("@isPrivate", _isPrivate);
				cm.Parameters.Add("@isTopic", _isTopic);
				_id = Convert.ToInt32(cm.ExecuteScalar());
			}
			if (!_isPrivate)
				Topic.Recount(_topicID, trans);
			// A post awaiting moderation counts for its author once approved.
			if (!_isPrivate && _isApproved) {
				using (SqlCommand cm = trans.Connection.CreateCommand()) {
					cm.Transaction = trans;
					cm.CommandText = string.Format("update {0} set forumPosts = forumPosts + 1 where userID = @userID", Settings.Current.FormatTableName("sdUserProfile"));
					cm.Parameters.Add("@userID", _userID);
					cm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Mails everyone watching the topic, except the poster, that it has a new reply.
		/// </summary>
		private void NotifyWatchers() {
			int[] watchers = Topic.GetWatchers(_topicID);
			if (watchers.Length == 0)
				return;
			Topic topic = Topic.LoadTopic(_topicID);
			foreach (int userID in watchers)
				if (userID != _userID)
					Emails.CreateTopicModifiedNotificationEmail(User.LoadUser(userID), topic);
		}

		/// <summary>
		/// Saves subject and body only. Topic, forum and first-message state stay as stored, so
		/// saving a copy loaded before a join or split does not undo it.
		/// </summary>
		protected override void Update() {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					Update(trans);
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			MarkOld();
			ComponentCoordinator.Coordinator.TriggerAsyncEvent(AsyncUpdatedEvent, Clone(), EventArgs.Empty);
		}

		internal void Update(SqlTransaction trans) {
			_updated = DateTime.UtcNow;
			using (SqlCommand cm = trans.Connection.CreateCommand()) {
				cm.Transaction = trans;
				// The first message of a topic carries the topic's subject.
				cm.CommandText = string.Format("update {0} set subject = @subject, body = @body, updated = @updated where id = @id;" +
					"update {1} set subject = @subject where id = (select topicID from {0} where id = @id and isTopic = 1)",
					Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Topic.tableName));
				cm.Parameters.Add("@id", _id);
				cm.Parameters.Add("@subject", _subject);
				cm.Parameters.Add("@body", _body);
				cm.Parameters.Add("@updated", _updated);
				cm.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Approves a post awaiting moderation: it counts in its topic and for its author, who is
		/// mailed, as are the topic's watchers for a reply.
		/// </summary>
		public void Approve() {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("update {0} set isApproved = 1 where id = @id;update {1} set forumPosts = forumPosts + 1 where userID = @userID",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName("sdUserProfile"));
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@userID", _userID);
						cm.ExecuteNonQuery();
					}
					Topic.Recount(_topicID, trans);
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			_isApproved = true;
			ComponentCoordinator.Coordinator.TriggerAsyncEvent(AsyncApprovedEvent, Clone(), EventArgs.Empty);
			Emails.CreatePostApprovedNotificationEmail(User.LoadUser(_userID), this);
			if (!_isTopic)
				NotifyWatchers();
		}

		/// <summary>
		/// Deletes a post. Deleting the first message of a topic deletes the whole topic; deleting
		/// a reply recounts its topic.
		/// </summary>
		public static void Delete(int id) {
			Message m = LoadMessage(id);
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					if (m.IsTopic) {
						Topic.Delete(m.TopicID, trans);
					} else {
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							cm.CommandText = string.Format("delete from {0} where messageID = @id;delete from {1} where id = @id",
								Settings.Current.FormatTableName(SearchIndex.tableName), Settings.Current.FormatTableName(tableName));
							cm.Parameters.Add("@id", id);
							cm.ExecuteNonQuery();
						}
						if (!m.IsPrivate)
							Topic.Recount(m.TopicID, trans);
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}
		#endregion

		[Serializable]
		private class Criteria {
			public int ID;
			public Criteria(int id) {
				ID = id;
			}
		}
	}
}
