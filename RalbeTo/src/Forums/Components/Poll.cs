/*
 * Holds a topic's poll and moves it between memory and three tables: the poll row, its ordered
 * option rows and one vote row per user. NewPoll starts an unsaved poll with its required-field
 * rules broken, and LoadForTopic reads the poll and its options with their vote counts and clears
 * those rules. SetOptions and the Question setter keep the rules current and mark the poll dirty.
 * Insert and Update, the ComponentBase overrides, both go through Write. Voting is separate: Vote
 * writes straight to the vote table and then bumps the count held in memory.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A poll on a topic: a question, its options in order, and one vote per user.
	/// </summary>
	[Serializable]
	public class Poll : ComponentBase {
		/// <summary>
		/// Table names are passed through Settings.Current.FormatTableName before they go into SQL
		/// text.
		/// </summary>
		public const string tableName = "Poll";
		public const string optionTableName = "PollOption";
		public const string voteTableName = "PollVote";

		#region member data
		/// <summary>
		/// Stays NullIntID until Write inserts the poll or LoadForTopic reads it.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private int _topicID = Settings.Current.NullIntID;
		private string _question = string.Empty;
		/// <summary>
		/// Holds PollOption objects in display order; Write stores each one's list index as its
		/// sortOrder.
		/// </summary>
		private ArrayList _options = new ArrayList();
		#endregion

		/// <summary>
		/// Both rules start broken, so a new poll stays invalid until a question and at least two
		/// options are set.
		/// </summary>
		private Poll() {
			this.BrokenRules.Assert("QuestionReq", "Question is a required field.", "Question", true);
			this.BrokenRules.Assert("OptionsReq", "A poll needs at least two options.", "Options", true);
		}

		/// <summary>
		/// A new poll for a topic.
		/// </summary>
		public static Poll NewPoll(int topicID) {
			Poll p = new Poll();
			p._topicID = topicID;
			return p;
		}

		/// <summary>
		/// The poll of a topic, or null when it has none.
		/// </summary>
		public static Poll LoadForTopic(int topicID) {
			// p becomes null when the topic has no poll row, and then the option query is skipped
			// and null is returned.
			Poll p = new Poll();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id, question from {0} where topicID = @topicID", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@topicID", topicID);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (!reader.Read())
								p = null;
							else {
								p._id = Convert.ToInt32(reader["id"]);
								p._topicID = topicID;
								p._question = Convert.ToString(reader["question"]);
							}
						}
					}
					if (p != null) {
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							// Each option's votes column counts its vote rows in a subquery, so
							// counts arrive with the options; ordering by sortOrder restores the
							// order Write stored.
							cm.CommandText = string.Format("select o.id, o.optionText, (select count(*) from {1} v where v.optionID = o.id) as votes from {0} o where o.pollID = @id order by o.sortOrder",
								Settings.Current.FormatTableName(optionTableName), Settings.Current.FormatTableName(voteTableName));
							cm.Parameters.Add("@id", p._id);
							using (SqlDataReader reader = cm.ExecuteReader()) {
								while (reader.Read())
									p._options.Add(new PollOption(Convert.ToInt32(reader["id"]), Convert.ToString(reader["optionText"]), Convert.ToInt32(reader["votes"])));
							}
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			if (p != null) {
				// Loaded data is taken as valid, so the two rules the constructor broke are
				// cleared; the length rule is not checked here.
				p.BrokenRules.Assert("QuestionReq", "Question is a required field.", "Question", false);
				p.BrokenRules.Assert("OptionsReq", "A poll needs at least two options.", "Options", false);
				p.MarkOld();
			}
			return p;
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		public int TopicID {
			get { return _topicID; }
		}

		public string Question {
			get { return _question; }
			set {
				// null is treated as empty, so the required rule breaks instead of an exception
				// being thrown.
				if (value == null)
					value = string.Empty;
				// The trimmed value is compared, so a whitespace-only change neither marks the
				// poll dirty nor re-checks the rules; "  Lunch?  " is stored as "Lunch?". More
				// than 256 characters after trimming breaks QuestionLen.
				if (_question != value.Trim()) {
					_question = value.Trim();
					this.BrokenRules.Assert("QuestionReq", "Question is a required field.", "Question", _question == string.Empty);
					this.BrokenRules.Assert("QuestionLen", "Question must be 256 characters or less.", "Question", _question.Length > 256);
					this.MarkDirty();
				}
			}
		}

		/// <summary>
		/// The options in order. Setting them (empty entries dropped) starts the votes afresh.
		/// </summary>
		public PollOption[] Options {
			// Returns a new array, so callers cannot reorder or add to the poll's options.
			get { return (PollOption[])_options.ToArray(typeof(PollOption)); }
		}

		/// <summary>
		/// Replaces every option. Null and blank entries are skipped, the rest are trimmed and
		/// given NullIntID and zero votes until Write stores them. For example, {"Yes", " ", "No"}
		/// gives two options and clears OptionsReq.
		/// </summary>
		public void SetOptions(string[] options) {
			_options.Clear();
			foreach (string text in options)
				if (text != null && text.Trim() != string.Empty)
					_options.Add(new PollOption(Settings.Current.NullIntID, text.Trim(), 0));
			this.BrokenRules.Assert("OptionsReq", "A poll needs at least two options.", "Options", _options.Count < 2);
			this.MarkDirty();
		}

		/// <summary>
		/// Total votes cast.
		/// </summary>
		public int Votes {
			// Sums the counts held in memory, which LoadForTopic filled and Vote and Write update;
			// votes cast elsewhere after loading are not included.
			get {
				int total = 0;
				foreach (PollOption o in _options)
					total += o.Votes;
				return total;
			}
		}
		#endregion

		#region Voting
		/// <summary>
		/// True when the user has voted in the poll.
		/// </summary>
		public bool HasVoted(int userID) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					int count;
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Any vote row for this poll and user counts, whatever its option.
						cm.CommandText = string.Format("select count(*) from {0} where pollID = @id and userID = @userID", Settings.Current.FormatTableName(voteTableName));
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@userID", userID);
						count = Convert.ToInt32(cm.ExecuteScalar());
					}
					trans.Commit();
					return count > 0;
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Records a user's vote for an option of this poll; a second vote by the same user is
		/// ignored.
		/// </summary>
		public void Vote(int optionID, int userID) {
			// Only options loaded in this object are accepted; an unknown id throws before the
			// database is touched.
			PollOption option = null;
			foreach (PollOption o in _options)
				if (o.ID == optionID)
					option = o;
			if (option == null)
				throw new DataNotFoundException(typeof(PollOption), optionID);
			// Runs in its own connection and transaction, which finish before the insert's
			// transaction opens.
			if (HasVoted(userID))
				return;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("insert into {0} (pollID, optionID, userID) values (@id, @optionID, @userID)", Settings.Current.FormatTableName(voteTableName));
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@optionID", optionID);
						cm.Parameters.Add("@userID", userID);
						cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			// Keeps the count in memory, and so Votes, in step with the row just inserted, without
			// a reload.
			option.votes++;
		}
		#endregion

		#region Data access
		protected override void Insert() {
			Write(true);
		}

		protected override void Update() {
			Write(false);
		}

		/// <summary>
		/// Insert adds the poll row and reads its new id. Update rewrites the question and deletes
		/// all vote rows and then all option rows of the poll. Either way every option is then
		/// inserted afresh with its list index as sortOrder, a new id and zero votes, so an update
		/// always clears the votes.
		/// </summary>
		private void Write(bool insert) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// ";SELECT @@IDENTITY" returns the identity value the insert just created,
						// which ExecuteScalar reads as the new id.
						if (insert)
							cm.CommandText = string.Format("insert into {0} (topicID, question) values (@topicID, @question);SELECT @@IDENTITY", Settings.Current.FormatTableName(tableName));
						else
							cm.CommandText = string.Format("update {0} set question = @question where id = @id;delete from {1} where pollID = @id;delete from {2} where pollID = @id",
								Settings.Current.FormatTableName(tableName), Settings.Current.FormatTableName(voteTableName), Settings.Current.FormatTableName(optionTableName));
						// All three parameters are added on both paths; each statement uses only
						// the ones it names.
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@topicID", _topicID);
						cm.Parameters.Add("@question", _question);
						// The id must be set here, before the option loop, which writes it as each
						// option's pollID.
						if (insert)
							_id = Convert.ToInt32(cm.ExecuteScalar());
						else
							cm.ExecuteNonQuery();
					}
					for (int i = 0; i < _options.Count; i++) {
						PollOption o = (PollOption)_options[i];
						using (SqlCommand cm = cn.CreateCommand()) {
							cm.Transaction = trans;
							cm.CommandText = string.Format("insert into {0} (pollID, optionText, sortOrder) values (@id, @text, @sortOrder);SELECT @@IDENTITY", Settings.Current.FormatTableName(optionTableName));
							cm.Parameters.Add("@id", _id);
							cm.Parameters.Add("@text", o.Text);
							cm.Parameters.Add("@sortOrder", i);
							// The option objects take their new ids, so Vote can match them
							// afterwards without a reload.
							o.id = Convert.ToInt32(cm.ExecuteScalar());
							o.votes = 0;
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

		/// <summary>
		/// Deletes a poll with its options and votes.
		/// </summary>
		public static void Delete(int id) {
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Votes go first, then options, then the poll row: the child rows are
						// removed before the row they name.
						cm.CommandText = string.Format("delete from {0} where pollID = @id;delete from {1} where pollID = @id;delete from {2} where id = @id",
							Settings.Current.FormatTableName(voteTableName), Settings.Current.FormatTableName(optionTableName), Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", id);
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

		/// <summary>
		/// One option of a poll with its vote count.
		/// </summary>
		[Serializable]
		public class PollOption {
			/// <summary>
			/// id and votes are internal so that Poll can set them after Write and Vote.
			/// </summary>
			internal int id;
			private string _text;
			internal int votes;

			internal PollOption(int id, string text, int votes) {
				this.id = id;
				_text = text;
				this.votes = votes;
			}

			public int ID {
				get { return id; }
			}

			public string Text {
				get { return _text; }
			}

			public int Votes {
				get { return votes; }
			}
		}
	}
}
