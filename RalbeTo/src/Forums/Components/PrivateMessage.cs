/*
 * Keeps a private message in three tables. The PrivateMessage row holds the sender, the draft
 * flag, the update time and a sender-side deleted flag; a Message row holds subject and body; and
 * one recipient row per user holds that user's read, flagged, archived and deleted flags. The two
 * Load factories read all three into an object, and SetRecipients and the setters keep the
 * validation rules current. Write saves the Message row, the PrivateMessage row and the recipient
 * rows in one transaction, then mails notices. The static state methods and LoadView work on the
 * rows directly, keyed by the current or given user, without loading an object.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A private message from one user to others. Its text is a private Message row (attachments
	/// hang off that); each recipient has a row of its own with read, flagged, archived and
	/// deleted state.
	/// </summary>
	[Serializable]
	public class PrivateMessage : ComponentBase {
		public const string tableName = "PrivateMessage";
		public const string recipientTableName = "PrivateMessageRecipient";

		#region member data
		/// <summary>
		/// _id is the PrivateMessage row id and _messageID the Message row holding the text; both
		/// stay NullIntID until loaded or inserted.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private int _messageID = Settings.Current.NullIntID;
		private int _userID = Settings.Current.NullIntID;
		private string _subject = string.Empty;
		private string _body = string.Empty;
		private bool _draft = false;
		private DateTime _updated = Settings.Current.NullDateTime;
		/// <summary>
		/// Starts empty rather than null, so IsRecipient, Recipients and Write work on a new
		/// message.
		/// </summary>
		private int[] _recipients = new int[0];
		#endregion

		#region Constructors
		/// <summary>
		/// All three required rules start broken; a new message becomes valid only after its
		/// subject, body and recipients are set.
		/// </summary>
		private PrivateMessage() {
			this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", true);
			this.BrokenRules.Assert("BodyReq", "Message is a required field.", "Body", true);
			this.BrokenRules.Assert("RecipientsReq", "At least one recipient is required.", "Recipients", true);
		}

		public static PrivateMessage NewPrivateMessage() {
			return new PrivateMessage();
		}

		/// <summary>
		/// Loads by the private message id (the one in URLs).
		/// </summary>
		public static PrivateMessage LoadPrivateMessage(int id) {
			PrivateMessage pm = new PrivateMessage();
			// The column name is placed into Load's SQL text; only the two fixed names in these
			// factories are ever passed.
			pm.Load(new Criteria("p.id", id));
			return pm;
		}

		/// <summary>
		/// Loads the private message whose text is the given message.
		/// </summary>
		public static PrivateMessage LoadFromMessageID(int messageID) {
			PrivateMessage pm = new PrivateMessage();
			pm.Load(new Criteria("p.messageID", messageID));
			return pm;
		}
		#endregion

		#region Properties
		public int ID {
			get { return _id; }
		}

		public int MessageID {
			get { return _messageID; }
		}

		/// <summary>
		/// The sender.
		/// </summary>
		public int UserID {
			get { return _userID; }
		}

		public string Subject {
			get { return _subject; }
			set {
				if (value == null)
					value = string.Empty;
				// A null subject is stored as empty; the trimmed value is compared, so
				// whitespace-only edits do not mark the message dirty.
				if (_subject != value.Trim()) {
					_subject = value.Trim();
					this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", _subject == string.Empty);
					// Checked on every change: more than 256 characters after trimming breaks
					// SubjectLen.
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
				// The body has a required rule but no length rule.
				if (_body != value.Trim()) {
					_body = value.Trim();
					this.BrokenRules.Assert("BodyReq", "Message is a required field.", "Body", _body == string.Empty);
					this.MarkDirty();
				}
			}
		}

		/// <summary>
		/// A draft is kept for its sender only and not delivered.
		/// </summary>
		public bool Draft {
			get { return _draft; }
			set {
				if (_draft != value) {
					_draft = value;
					this.MarkDirty();
				}
			}
		}

		/// <summary>
		/// UTC time of the last save.
		/// </summary>
		public DateTime Updated {
			get { return _updated; }
		}

		/// <summary>
		/// User ids of the recipients.
		/// </summary>
		public int[] Recipients {
			// Returns a copy, so callers cannot change the recipient list except through
			// SetRecipients.
			get { return (int[])_recipients.Clone(); }
		}

		public bool IsRecipient(int userID) {
			return Array.IndexOf(_recipients, userID) >= 0;
		}

		/// <summary>
		/// Sets the recipients from usernames separated by ';'. Unknown names break a rule.
		/// </summary>
		public void SetRecipients(string usernames) {
			ArrayList ids = new ArrayList();
			ArrayList unknown = new ArrayList();
			// A null string is read as empty and yields no names. Each non-blank name costs one
			// FindUserID query, and a name that resolves to an id already listed is dropped.
			foreach (string name in (usernames == null ? string.Empty : usernames).Split(';')) {
				if (name.Trim() == string.Empty)
					continue;
				int id = FindUserID(name.Trim());
				if (id == Settings.Current.NullIntID)
					unknown.Add(name.Trim());
				else if (!ids.Contains(id))
					ids.Add(id);
			}
			_recipients = (int[])ids.ToArray(typeof(int));
			// RecipientsReq breaks only when nothing at all was given; when unknown names are
			// present, only RecipientsUnknown breaks. For example, "ann;nobody" with only ann
			// existing gives one recipient and "Unknown recipients: nobody.", and a later call
			// where all names are known clears that rule again.
			this.BrokenRules.Assert("RecipientsReq", "At least one recipient is required.", "Recipients", _recipients.Length == 0 && unknown.Count == 0);
			this.BrokenRules.Assert("RecipientsUnknown", string.Format("Unknown recipients: {0}.", string.Join("; ", (string[])unknown.ToArray(typeof(string)))), "Recipients", unknown.Count > 0);
			// Marked dirty even when the resulting list is unchanged.
			this.MarkDirty();
		}

		/// <summary>
		/// Usernames of the users, joined with ';' as SetRecipients reads them.
		/// </summary>
		public static string GetRecipients(int[] userIDs) {
			// NullIntID as excludeUserID leaves every id in.
			return GetRecipients(userIDs, Settings.Current.NullIntID);
		}

		/// <summary>
		/// Usernames of the users except one, joined with ';'.
		/// </summary>
		public static string GetRecipients(int[] userIDs, int excludeUserID) {
			// Loads each user separately to get the username, one lookup per id.
			ArrayList names = new ArrayList();
			foreach (int id in userIDs)
				if (id != excludeUserID)
					names.Add(new User.ReadOnlyUser(id).Username);
			return string.Join(";", (string[])names.ToArray(typeof(string)));
		}
		#endregion

		#region Recipient state
		/// <summary>
		/// Marks the message read for the current user as recipient.
		/// </summary>
		public static void MarkRead(int id) {
			SetRecipientState(id, "isRead = 1");
		}

		/// <summary>
		/// Flags or unflags the message for the current user as recipient.
		/// </summary>
		public static void SetFlagged(int id, bool flagged) {
			SetRecipientState(id, flagged ? "flagged = 1" : "flagged = 0");
		}

		/// <summary>
		/// Moves the message to or from the current user's archive.
		/// </summary>
		public static void SetArchived(int id, bool archived) {
			SetRecipientState(id, archived ? "archived = 1" : "archived = 0");
		}

		/// <summary>
		/// Removes the message from the current user's views: as recipient from the received
		/// views, as sender from Sent or Drafts.
		/// </summary>
		public static void Delete(int id) {
			// Two steps in separate transactions. First the current user's recipient row is marked
			// deleted, then the PrivateMessage row, but only where the current user is its sender.
			// Either update matches nothing when that role does not apply, so one call serves both
			// recipient and sender.
			SetRecipientState(id, "deleted = 1");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("update {0} set deleted = 1 where id = @id and userID = @userID", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", id);
						cm.Parameters.Add("@userID", User.CurrentUser.ID);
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
		/// set is one of the fixed assignments chosen by the callers above and is placed into the
		/// SQL text. Only the current user's recipient row is updated, so for a user who is not a
		/// recipient nothing changes.
		/// </summary>
		private static void SetRecipientState(int id, string set) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("update {0} set {1} where privateMessageID = @id and userID = @userID", Settings.Current.FormatTableName(recipientTableName), set);
						cm.Parameters.Add("@id", id);
						cm.Parameters.Add("@userID", User.CurrentUser.ID);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}
		#endregion

		#region Views
		/// <summary>
		/// One zero-based page of a user's Inbox, Sent, Drafts, Flagged or Archived view, newest
		/// first; total counts the whole view.
		/// </summary>
		public static ReadOnlyPrivateMessageCollection LoadView(PrivateMessageView view, int userID, int currentPage, int pageSize, out int total) {
			// Received views start from the user's recipient rows and leave out drafts and rows
			// the user deleted; each view then appends its own condition.
			string received = "select p.id, m.subject, p.userID, p.updated, r.isRead, r.flagged from {0} r inner join {1} p on r.privateMessageID = p.id inner join {2} m on p.messageID = m.id " +
				"where r.userID = @userID and p.draft = 0 and r.deleted = 0 and ";
			// Sent views read the sender's own rows with isRead fixed at 1 and flagged at 0, so
			// both queries give ReadOnlyPrivateMessage the same columns; the {0} argument is
			// simply unused here.
			string sent = "select p.id, m.subject, p.userID, p.updated, 1 as isRead, 0 as flagged from {1} p inner join {2} m on p.messageID = m.id where p.userID = @userID and p.deleted = 0 and ";
			string sql;
			switch (view) {
				case PrivateMessageView.Inbox:
					sql = received + "r.archived = 0";
					break;
				// Flagged has no archived condition, so flagged messages appear here whether
				// archived or not.
				case PrivateMessageView.Flagged:
					sql = received + "r.flagged = 1";
					break;
				case PrivateMessageView.Archived:
					sql = received + "r.archived = 1";
					break;
				case PrivateMessageView.Sent:
					sql = sent + "p.draft = 0";
					break;
				case PrivateMessageView.Drafts:
					sql = sent + "p.draft = 1";
					break;
				default:
					throw new ArgumentOutOfRangeException("view");
			}

			// Every matching row is read, and the page is cut out in memory below.
			ArrayList rows = new ArrayList();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format(sql + " order by p.updated desc", Settings.Current.FormatTableName(recipientTableName), Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Message.tableName));
						cm.Parameters.Add("@userID", userID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								rows.Add(new ReadOnlyPrivateMessage(reader));
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			// total counts all matching rows, not just the page.
			total = rows.Count;
			ReadOnlyPrivateMessageCollection page = new ReadOnlyPrivateMessageCollection();
			// Takes rows from currentPage*pageSize up to but not including
			// (currentPage+1)*pageSize. With 45 rows and pageSize 20, page 1 gives indices 20 to
			// 39, page 2 gives 40 to 44, and page 3 gives an empty collection.
			for (int i = currentPage * pageSize; i < rows.Count && i < (currentPage + 1) * pageSize; i++)
				page.Add((ReadOnlyPrivateMessage)rows[i]);
			return page;
		}
		#endregion

		#region Data access
		private static int FindUserID(string username) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					object o;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Guest accounts never match, so a guest's name comes back as unknown.
						cm.CommandText = string.Format("select id from {0} where username = @username and isGuest = 0", Settings.Current.FormatTableName(User.tableName));
						cm.Parameters.Add("@username", username);
						o = cm.ExecuteScalar();
					}
					trans.Commit();
					// When no row is found, ExecuteScalar returns null; that maps to NullIntID,
					// which SetRecipients treats as unknown.
					return o == null || Convert.IsDBNull(o) ? Settings.Current.NullIntID : Convert.ToInt32(o);
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		protected override void Load(object criteria) {
			Criteria c = criteria as Criteria;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// c.Column is either p.id or p.messageID; subject and body come from the
						// joined Message row.
						cm.CommandText = string.Format("select p.id, p.messageID, p.userID, p.draft, p.updated, m.subject, m.body from {0} p inner join {1} m on p.messageID = m.id where {2} = @id",
							Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(Message.tableName), c.Column);
						cm.Parameters.Add("@id", c.ID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (!reader.Read())
								throw new DataNotFoundException(GetType(), c.ID);
							_id = Convert.ToInt32(reader["id"]);
							_messageID = Convert.ToInt32(reader["messageID"]);
							_userID = Convert.ToInt32(reader["userID"]);
							_draft = Convert.ToBoolean(reader["draft"]);
							_updated = Convert.ToDateTime(reader["updated"]);
							_subject = Convert.ToString(reader["subject"]);
							_body = Convert.ToString(reader["body"]);
						}
					}
					// The recipient rows are read in the same transaction, by the id just loaded.
					ArrayList ids = new ArrayList();
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select userID from {0} where privateMessageID = @id", Settings.Current.FormatTableName(recipientTableName));
						cm.Parameters.Add("@id", _id);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								ids.Add(Convert.ToInt32(reader["userID"]));
						}
					}
					_recipients = (int[])ids.ToArray(typeof(int));
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			// Loaded data is taken as valid: the three rules the constructor broke are cleared.
			this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", false);
			this.BrokenRules.Assert("BodyReq", "Message is a required field.", "Body", false);
			this.BrokenRules.Assert("RecipientsReq", "At least one recipient is required.", "Recipients", false);
			MarkOld();
		}

		protected override void Insert() {
			Write(true);
		}

		protected override void Update() {
			Write(false);
		}

		/// <summary>
		/// Saves the text, the message and its recipients in one transaction; when it is not a
		/// draft, mails each recipient a notice after the commit.
		/// </summary>
		private void Write(bool insert) {
			// Stamped before the transaction opens and written as the updated value on both paths.
			_updated = DateTime.UtcNow;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					// The Message row joins the same transaction through Insert(trans) or
					// Update(trans), so the text and the PrivateMessage rows commit or roll back
					// together.
					Message text = insert ? Message.NewPrivate() : Message.LoadMessage(_messageID);
					text.Subject = _subject;
					text.Body = _body;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						if (insert) {
							text.Insert(trans);
							_messageID = text.ID;
							// The sender is taken from the Message row as inserted, not set by the
							// caller; on update, _userID stays as loaded.
							_userID = text.UserID;
							cm.CommandText = string.Format("insert into {0} (messageID, userID, draft, updated, deleted) values (@messageID, @userID, @draft, @updated, 0);SELECT @@IDENTITY", Settings.Current.FormatTableName(tableName));
						} else {
							text.Update(trans);
							// An update deletes every recipient row, and the loop below inserts
							// them again, so each recipient's read, flagged, archived and deleted
							// flags start at 0 again.
							cm.CommandText = string.Format("update {0} set draft = @draft, updated = @updated where id = @id;delete from {1} where privateMessageID = @id",
								Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(recipientTableName));
						}
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@messageID", _messageID);
						cm.Parameters.Add("@userID", _userID);
						cm.Parameters.Add("@draft", _draft);
						cm.Parameters.Add("@updated", _updated);
						// On insert, the new id is read here, before the loop writes it as each
						// recipient row's privateMessageID.
						if (insert)
							_id = Convert.ToInt32(cm.ExecuteScalar());
						else
							cm.ExecuteNonQuery();
					}
					// Recipient rows are written for drafts too; the received views hide them
					// through p.draft = 0.
					foreach (int recipient in _recipients) {
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							cm.CommandText = string.Format("insert into {0} (privateMessageID, userID, isRead, flagged, archived, deleted) values (@id, @userID, 0, 0, 0, 0)", Settings.Current.FormatTableName(recipientTableName));
							cm.Parameters.Add("@id", _id);
							cm.Parameters.Add("@userID", recipient);
							cm.ExecuteNonQuery();
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			MarkOld();
			// Notices go out only after the commit, so a failed mail leaves the saved message in
			// place; drafts mail no one. The sender and each recipient are loaded with
			// User.LoadUser.
			if (!_draft) {
				User sender = User.LoadUser(_userID);
				foreach (int recipient in _recipients)
					Emails.CreatePrivateMessageNotifyEmail(this, User.LoadUser(recipient), sender);
			}
		}
		#endregion

		#region Support classes
		[Serializable]
		private class Criteria {
			/// <summary>
			/// Column is placed into Load's SQL text as the filter column, and ID is the value it
			/// must match.
			/// </summary>
			public string Column;
			public int ID;
			public Criteria(string column, int id) {
				Column = column;
				ID = id;
			}
		}

		/// <summary>
		/// A private message as listed in a view.
		/// </summary>
		[Serializable]
		public class ReadOnlyPrivateMessage : ReadOnlyDataList {
			internal ReadOnlyPrivateMessage(IDataReader reader) {
				LoadFromReader(reader);
			}

			/// <summary>
			/// The keys are the column names both LoadView queries select, and the properties below
			/// read them back by the same names.
			/// </summary>
			protected override string[] DataKeys {
				get { return new string[] { "id", "subject", "userID", "updated", "isRead", "flagged" }; }
			}

			public int ID {
				get { return Convert.ToInt32(this.InnerDictionary["id"]); }
			}

			public string Subject {
				get { return Convert.ToString(this.InnerDictionary["subject"]); }
			}

			/// <summary>
			/// The sender.
			/// </summary>
			public int UserID {
				get { return Convert.ToInt32(this.InnerDictionary["userID"]); }
			}

			public DateTime Updated {
				get { return Convert.ToDateTime(this.InnerDictionary["updated"]); }
			}

			public bool IsRead {
				get { return Convert.ToBoolean(this.InnerDictionary["isRead"]); }
			}

			public bool Flagged {
				get { return Convert.ToBoolean(this.InnerDictionary["flagged"]); }
			}
		}

		[Serializable]
		public class ReadOnlyPrivateMessageCollection : CollectionBase {
			internal void Add(ReadOnlyPrivateMessage m) {
				this.InnerList.Add(m);
			}

			public ReadOnlyPrivateMessage this[int index] {
				get { return this.InnerList[index] as ReadOnlyPrivateMessage; }
			}
		}
		#endregion
	}
}
