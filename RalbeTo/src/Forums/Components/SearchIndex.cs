/*
 * Keeps keyword rows for forum messages in a search table, and does the work on a separate thread.
 * The hook queues approved, non-private messages, and one worker thread, started on the first
 * enqueue, indexes them one at a time. Index splits the cleaned subject, body and author's
 * username into words, and ScoreKeywords sums a weighted score and a count for each lowercased
 * word. Normalize then scales every score by message and topic factors, and Save replaces that
 * message's rows in one transaction.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

using RalbeTo.Components;
using RalbeTo.Core;
using static RalbeTo.Security.User;

namespace RalbeTo.Forums.Components {
	public class SearchIndex {
		public const string tableName = "SearchIndex";

		/// <summary>
		/// One distinct word of a message with its running score and count; equality and hashing
		/// use only the stored word.
		/// </summary>
		protected class Keyword {
			private string _word = null;
			private double _score = 0;
			private int _occurence = 0;
			public Keyword(string word) {
				Word = word.ToLower();
			}

			public string Word {
				get {
					return _word;
				}
				// Words are capped at 64 characters, the width of the word column.
				set {
					if (value.Length > 64) {
						_word = value.Substring(0,64);
					} else {
						_word = value;
					}
				}
			}

			public double Score {
				get {
					return _score;
				}
				set {
					_score = value;
				}
			}

			public int Occurence {
				get {
					return _occurence;
				}
				set {
					_occurence = value;
				}
			}

			public override bool Equals(object obj)
			{
				if (obj == null || obj.GetType() != this.GetType()) return false;

				return _word.Equals(((Keyword) obj)._word);
			}
			public override int GetHashCode() {
				return _word.GetHashCode();
			}

			public override string ToString() {
				return _word;
			}
		}

		/// <summary>
		/// Each appearance of a subject word scores ten times a body or username word, before
		/// Normalize scales it.
		/// </summary>
		protected const double subjectWeight = 10.0;
		protected const double bodyWeight = 1.0;
		protected const double usernameWeight = 1.0;

		private Hashtable keywords = null;
		private Message _msg = null;

		private SearchIndex(Message msg) {
			_msg = msg;
		}

		/// <summary>
		/// Senders that are not a Message are ignored; queuing rather than indexing here keeps the
		/// database work off the raising thread.
		/// </summary>
		[Subscribe("c15de49a-24b8-477d-ba20-67ac7cb9334e")]
		[Subscribe("69d56d15-d36f-4b2b-8376-4c965ca81608")]
		[Subscribe("56481a3c-61ab-4635-bdfa-628a73c2388a")]
		protected static void IndexHook(object sender, EventArgs e) {
			if (sender is Message && sender != null) {
				if ((sender as Message).IsPrivate || 
					(!(sender as Message).IsApproved)) {
					// don't index them...
					return;
				}
				SearchIndexQueue.QueueMessage(sender as Message);
			}
		}

		/// <summary>
		/// Takes an index request from the static methods and kicks off the indexing.
		/// </summary>
		/// <param name="msg"></param>
		protected static void IndexMessage(Message msg) {
			// non-indexed condition check...
			if (msg.IsPrivate || (!msg.IsApproved)) {
				// Repeats the hook's filter when the worker dequeues the message.
				return;
			}

			new SearchIndex(msg).Index();
		}


		/// <summary>
		/// Lowercasing and trimming merge "Forum" and "forum " into one entry, and empty tokens are
		/// skipped. A word found twice in the body and once in the subject ends with score 12 and
		/// occurrence 3.
		/// </summary>
		private void ScoreKeywords(string[] words, double weight) {
			foreach(string word in words) {
				string normalizedWord = word.ToLower().Trim();
				if (normalizedWord == string.Empty) continue;

				if (!keywords.Contains(normalizedWord)) {
					Keyword k = new Keyword(normalizedWord);
					k.Score = weight;
					k.Occurence = 1;
					keywords.Add(normalizedWord, k);
				} else {
					Keyword k = keywords[normalizedWord] as Keyword;
					k.Score += weight;
					k.Occurence += 1;
				}
			}
		}

		/// <summary>
		/// Multiplies each score by a factor of at most 1: the five parts below cap at 20, 20, 20,
		/// 5 and 5, so they sum to at most 70. Example: occurrence 3 gives 6, 4 replies give 4, and
		/// 13 body tokens give 13/65*20 = 4. An unlocked topic starter adds 5 and a normal topic
		/// adds 0, so 19/70 turns a score of 12 into about 3.26.
		/// </summary>
		private void Normalize(Topic topic, int totalWords) {


			foreach(Keyword word in keywords.Values) {
				double occurenceWeight = 0;
				double topicReplyWeight = 0;
				double totalWordsWeight = 0;
				double closedTopicWeight = 0;
				double noticeWeight = 0;

				//	\/ calculate weights for content /\
				
				// cap at 20, 10 occurences is plenty.
				occurenceWeight = (word.Occurence * 2);
				if (occurenceWeight > 20) occurenceWeight = 20;

				topicReplyWeight = topic.Replies;
				if (topicReplyWeight > 20) topicReplyWeight = 20;
				
				if (totalWords > 65) {
					totalWordsWeight = 20;
				} else {
					totalWordsWeight = ((double) totalWords / (double) 65) * 20;
				}

				// give a little weight to open topics
				if (!topic.TopicLocked && _msg.IsTopic) {
					closedTopicWeight = 5;
				}

				// Like the open-topic bonus, this applies only when the message is the topic's
				// first post.
				if (topic.TopicType != TopicTypes.Normal &&	_msg.IsTopic) {
					noticeWeight = 5;
				}

				// average the weights, with a total weight of 70...
				// cap at 1.0
				word.Score *= ( (occurenceWeight + topicReplyWeight + 
					totalWordsWeight + closedTopicWeight + noticeWeight) / 70);
			}
		}
		

		private void Index() {
			keywords = new Hashtable();

			// Splitting on single spaces can yield empty tokens; ScoreKeywords skips them, but
			// body.Length, used as the word total, still counts them.
			string[] subject = TextFilter.Filter.CleanForSearch(_msg.Subject).Split(' ');
			string[] body = TextFilter.Filter.CleanForSearch(_msg.Body).Split(' ');
			string[] username = TextFilter.Filter.CleanForSearch(new ReadOnlyUser(
				_msg.UserID).Username).Split(' ');

			this.ScoreKeywords(subject, subjectWeight);
			this.ScoreKeywords(body, bodyWeight);
			this.ScoreKeywords(username, usernameWeight);

			Topic topic = Topic.LoadTopic(_msg.TopicID);
			this.Normalize(topic, body.Length);
			this.Save();
		}

		/// <summary>
		/// Deletes the message's existing rows before inserting the current keywords, all under one
		/// serializable transaction, so reindexing replaces the set instead of adding to it. Any
		/// failure rolls back and rethrows, which leaves the previous rows in place.
		/// </summary>
		private void Save() {
			using(SqlConnection cn = 
				new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(		
					IsolationLevel.Serializable);
				try {
					using (SqlCommand cmd = cn.CreateCommand()) {
						cmd.Transaction = trans;
						cmd.CommandText = string.Format(
							"delete from {0} where messageID = @id; ",
							Settings.Current.FormatTableName(tableName));
						cmd.Parameters.Add("@id", _msg.ID);
						cmd.ExecuteNonQuery();
					}
					// save keywords
					foreach(Keyword keyword in this.keywords.Values) {
						// write to database.
						using(SqlCommand cmd = cn.CreateCommand()) {
							cmd.Transaction = trans;
							cmd.CommandText = string.Format(
								"insert into {0} (messageID, word, occurence, " +
								"score) VALUES (@id, @wordx,  @occurencex, " +
								"@scorex);",
								Settings.Current.FormatTableName(tableName));
							cmd.Parameters.Add("@wordx", keyword.Word);
							cmd.Parameters.Add("@occurencex", keyword.Occurence);
							cmd.Parameters.Add("@scorex", keyword.Score);
							cmd.Parameters.Add("@id", _msg.ID);
							cmd.ExecuteNonQuery();
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// When posts are created, they are inserted into this queue.  A seperate indexing
		/// thread pops them off and adds them to the search index.  This insures that
		/// the index is always up to date, without impacting performance on the site.
		/// </summary>
		private class SearchIndexQueue {
			private SearchIndexQueue() {}

			private static object _queueLock = new object();
			private static Queue _queue = null;
			private static AutoResetEvent _queueReady = null;
			private static Thread _indexingThread = null;

			/// <summary>
			/// Init is called when no thread exists yet and rechecks under the lock, so concurrent
			/// first callers start only one worker; the Set wakes it.
			/// </summary>
			public static void QueueMessage(Message msg) {
				if (_indexingThread == null) Init();
				lock(_queueLock) {
					_queue.Enqueue(msg);
					_queueReady.Set();
				}
			}

			private static void Init() {
				lock(_queueLock) {
					if (_indexingThread != null) return;
					_queue = new Queue();
					_queueReady = new AutoResetEvent(false);
					_indexingThread = new Thread(new ThreadStart(SearchIndexQueue.IndexLoop));
					_indexingThread.IsBackground = false;
					_indexingThread.Start();
				}
			}

			/// <summary>
			/// Indexing runs outside the lock so producers are not blocked, and exceptions are
			/// recorded instead of ending the loop, which never exits.
			/// </summary>
			private static void IndexLoop() {
				while (true) {
					// AutoResetEvent collapses several Set calls into one wake-up, so the loop
					// sets it again when items remain, one message per wake-up.
					_queueReady.WaitOne();

					Message msg = null;
					lock(_queueLock) {
						if (_queue.Count > 0) {
							try {
								msg = _queue.Dequeue() as Message;
							} catch {}
						}
						if (_queue.Count > 0) _queueReady.Set();
					}

					if (msg != null) {
						try {
							SearchIndex.IndexMessage(msg);
						} catch (Exception ex) {
							ExceptionTracker.RecordException(ex);
						}
					}
				}
			}
		}
	}
}
