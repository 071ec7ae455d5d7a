/*
 * Banned word component that loads, validates, saves and deletes rows of the BannedWords table,
 * and moves the whole list to and from XML. New words come from NewBannedWord, and loaded ones
 * from the private constructor, which marks them old. The Word and ReplacementWord setters
 * normalise input and update the broken rules, and Write picks the scalar or non-query call by
 * IsNew. Writes and deletes require the manage permission and run in serializable transactions,
 * while reads use read-committed ones. The text filter reads a read-only copy of the list through
 * GetAll.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.Forums.Components {
	/// <summary>
	/// A word (a wildcard pattern, * and ?) that the text filter replaces in posts.
	/// </summary>
	[Serializable]
	[Permission("Manage Banned Words", "The ability to manage words that are replaced in posts.", BannedWord.ManagePermission)]
	public class BannedWord : ComponentBase {
		/// <summary>
		/// Write and Delete check this permission through HasPermission, and the class attribute
		/// uses the same constant to name the permission.
		/// </summary>
		public const string ManagePermission = "59450de7-36e0-4269-8f8b-6164d29fd254";

		/// <summary>
		/// Also serves as the XML root element name for import and export.
		/// </summary>
		public const string tableName = "BannedWords";

		#region Import / Export
		/// <summary>
		/// One banned word in the import/export file.
		/// </summary>
		public struct BannedWordProxy {
			/// <summary>
			/// A plain value type holding only the two strings, with public properties that
			/// XmlSerializer can write and read.
			/// </summary>
			private string _word;
			private string _replacement;

			public BannedWordProxy(string word, string replacement) {
				_word = word;
				_replacement = replacement;
			}

			public string Word {
				get { return _word; }
				set { _word = value; }
			}

			public string Replacement {
				get { return _replacement; }
				set { _replacement = value; }
			}
		}

		/// <summary>
		/// Going through NewBannedWord means an imported word is new and runs the setters' rules,
		/// including the duplicate check against the database.
		/// </summary>
		public static explicit operator BannedWord(BannedWordProxy proxy) {
			return BannedWord.NewBannedWord(proxy.Word, proxy.Replacement);
		}

		public static explicit operator BannedWordProxy(BannedWord word) {
			return new BannedWordProxy(word.Word, word.ReplacementWord);
		}

		/// <summary>
		/// Writes every banned word: root element "BannedWords", one BannedWordProxy element each.
		/// </summary>
		public static void ExportAll(Stream output) {
			// The list comes back ordered by word, so the file is written in that order too.
			BannedWordCollection list = GetEditList();
			BannedWordProxy[] proxies = new BannedWordProxy[list.Count];
			for (int i = 0; i < proxies.Length; i++)
				proxies[i] = (BannedWordProxy)list[i];
			XmlSerializer s = new XmlSerializer(typeof(BannedWordProxy[]), new XmlRootAttribute(BannedWord.tableName));
			s.Serialize(output, proxies);
		}

		/// <summary>
		/// Imports the output of ExportAll. With replaceExisting the present list is deleted
		/// first, so the file becomes the whole list. Returns false on any failure.
		/// </summary>
		public static bool ImportAll(Stream input, bool replaceExisting) {
			try {
				XmlSerializer s = new XmlSerializer(typeof(BannedWordProxy[]), new XmlRootAttribute(BannedWord.tableName));
				// The whole file is read before anything is deleted, so a file that does not
				// deserialize leaves the list as it was.
				BannedWordProxy[] list = (BannedWordProxy[])s.Deserialize(input);
				if (replaceExisting)
					foreach (BannedWord word in GetEditList())
						Delete(word.ID);
				foreach (BannedWordProxy px in list) {
					BannedWord word = (BannedWord)px;
					word.Save();
				}
			} catch {
				return false;
			}
			return true;
		}
		#endregion

		#region member data
		/// <summary>
		/// NullIntID marks a word not yet stored, and FindIDByWord returns the same value for no
		/// match.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private string _word = string.Empty;
		private string _replacement = string.Empty;
		#endregion

		private BannedWord(int id, string word, string replacement) {
			_id = id;
			_word = word;
			_replacement = replacement;
			// Loaded rows are marked old, so IsNew is false for them in Write.
			MarkOld();
		}

		private BannedWord() {
		}

		public static BannedWord NewBannedWord(string word, string replacement) {
			BannedWord bw = new BannedWord();
			// The Word setter re-checks rules only when the value changes, so a new word starts
			// with WordReq broken. For example, NewBannedWord("  ", "x") trims to the empty string
			// the word already holds, so the rule stays broken.
			bw.BrokenRules.Assert("WordReq", "Word is a required field.", "Word", true);
			bw.Word = word;
			bw.ReplacementWord = replacement;
			return bw;
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		/// <summary>
		/// The wildcard pattern, stored lowercase.
		/// </summary>
		public string Word {
			get { return _word; }
			set {
				if (value == null)
					value = string.Empty;
				// Values are compared after trimming and lowercasing. For example, setting " Foo"
				// on a word holding "foo" changes nothing and does not mark it dirty.
				if (_word != value.Trim().ToLower()) {
					_word = value.Trim().ToLower();
					this.BrokenRules.Assert("WordReq", "Word is a required field.", "Word", _word == string.Empty);
					this.BrokenRules.Assert("WordLen", "Word must be 64 characters or less.", "Word", _word.Length > 64);
					// The database lookup runs only when the word is present and at most 64
					// characters long.
					if (!this.BrokenRules.IsBroken("WordReq") && !this.BrokenRules.IsBroken("WordLen")) {
						int nid = this.FindIDByWord(_word);
						// A match counts as a duplicate only if it belongs to another row. For
						// example, word 4 keeping its own text finds ID 4 and passes.
						this.BrokenRules.Assert("WordDup", "Word already exists.", "Word", nid != Settings.Current.NullIntID && nid != _id);
					}
					this.MarkDirty();
				}
			}
		}

		/// <summary>
		/// What the word is replaced with; may be empty.
		/// </summary>
		public string ReplacementWord {
			get { return _replacement; }
			set {
				if (value == null)
					value = string.Empty;
				// Trimmed but not lowercased, unlike Word, and an empty replacement is allowed.
				if (_replacement != value.Trim()) {
					_replacement = value.Trim();
					this.BrokenRules.Assert("ReplacementLen", "Replacement must be 64 characters or less.", "ReplacementWord", _replacement.Length > 64);
					this.MarkDirty();
				}
			}
		}
		#endregion

		#region Data access
		protected virtual int FindIDByWord(string word) {
			int id = Settings.Current.NullIntID;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("select id from {0} where word = @word", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@word", word);
						// When no row matches, the result is null and the ID stays NullIntID.
						object o = cm.ExecuteScalar();
						if (o != null && !Convert.IsDBNull(o))
							id = Convert.ToInt32(o);
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return id;
		}

		private void Write(string sql) {
			// Checked before any connection opens, so a user without the permission changes
			// nothing.
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format(sql, Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", _id);
						cm.Parameters.Add("@word", _word);
						cm.Parameters.Add("@replacement", _replacement);
						// For a new word, the statement must return the new identity as a scalar,
						// which becomes the ID.
						if (IsNew)
							_id = Convert.ToInt32(cm.ExecuteScalar());
						else
							cm.ExecuteNonQuery();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			// Reached only after commit, so a failed write leaves the word's new or dirty state as
			// it was.
			this.MarkOld();
		}

		protected override void Insert() {
			// The trailing SELECT returns the identity that Write reads as the new ID.
			Write("insert into {0} (word, replacement) values (@word, @replacement);SELECT @@IDENTITY");
		}

		protected override void Update() {
			Write("update {0} set word = @word, replacement = @replacement where id = @id");
		}

		/// <summary>
		/// Deletes by ID alone. An ID with no row simply deletes nothing.
		/// </summary>
		public static void Delete(int id) {
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						cm.CommandText = string.Format("delete from {0} where id = @id", Settings.Current.FormatTableName(tableName));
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

		/// <summary>
		/// Every banned word, editable.
		/// </summary>
		public static BannedWordCollection GetEditList() {
			BannedWordCollection list = new BannedWordCollection();
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Ordered by word, and ExportAll and GetAll keep this order.
						cm.CommandText = string.Format("select id, word, replacement from {0} order by word", Settings.Current.FormatTableName(tableName));
						using (SqlDataReader reader = cm.ExecuteReader()) {
							while (reader.Read())
								list.Add(new BannedWord(Convert.ToInt32(reader["id"]), Convert.ToString(reader["word"]), Convert.ToString(reader["replacement"])));
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return list;
		}

		/// <summary>
		/// Every banned word, for the text filter.
		/// </summary>
		public static ReadOnlyBannedWordCollection GetAll() {
			ReadOnlyBannedWordCollection list = new ReadOnlyBannedWordCollection();
			// Copies only the word and its replacement. The copies carry no ID and cannot be
			// saved.
			foreach (BannedWord word in GetEditList())
				list.Add(new ReadOnlyBannedWord(word.Word, word.ReplacementWord));
			return list;
		}
		#endregion

		#region Support Classes
		[Serializable]
		public sealed class BannedWordCollection : ComponentCollectionBase {
			public int Add(BannedWord o) {
				return base.InnerList.Add(o);
			}

			public BannedWord this[int index] {
				get { return base.InnerList[index] as BannedWord; }
			}

			/// <summary>
			/// Searches the list in order and returns null when no word has that ID.
			/// </summary>
			public BannedWord FindByID(int id) {
				foreach (BannedWord word in base.InnerList)
					if (word.ID == id)
						return word;
				return null;
			}
		}

		[Serializable]
		public class ReadOnlyBannedWord {
			private string _word;
			private string _replacement;

			internal ReadOnlyBannedWord(string word, string replacement) {
				_word = word;
				_replacement = replacement;
			}

			public string Word {
				get { return _word; }
			}

			public string Replacement {
				get { return _replacement; }
			}
		}

		[Serializable]
		public class ReadOnlyBannedWordCollection : CollectionBase {
			internal void Add(ReadOnlyBannedWord word) {
				this.InnerList.Add(word);
			}

			public ReadOnlyBannedWord this[int index] {
				get { return this.InnerList[index] as ReadOnlyBannedWord; }
			}
		}
		#endregion
	}
}
