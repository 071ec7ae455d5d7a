/*
 * Stores e-mail templates in a database table, one row per template, and turns a template into a
 * new Email by filling its subject and body through Template.Apply. Reads go through Load or
 * either LoadEmailTemplate, and each runs its select inside a ReadCommitted transaction, either
 * its own or the one passed in. The reader constructor turns each row into an object. Writes go
 * through the Insert and Update overrides and the static Delete. All three meet in Execute, the
 * one place that checks the manage permission and opens a Serializable transaction. The property
 * setters trim input, assert broken rules and call MarkDirty only when the value really changes.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using RalbeTo.Core;
using RalbeTo.Security;
using RalbeTo.Components.Theme;

namespace RalbeTo.Components {
	/// <summary>
	/// A stored e-mail text, known by a fixed unique id. Subject and body hold [Key] placeholders
	/// that Apply fills in.
	/// </summary>
	[Serializable]
	public class EmailTemplate : ComponentBase {
		/// <summary>
		/// Logical table name. Settings.Current.FormatTableName turns it into the name used in
		/// every query here. It matches the EmailTemplate row that DBDeployment creates.
		/// </summary>
		public const string tableName = "EmailTemplate";

		/// <summary>
		/// The manage email templates permission, declared on RalbeTo.Forums.Components.Emails.
		/// </summary>
		private const string ManagePermission = "f8a94e9e-757b-4b59-a306-9012778e5a2d";

		/// <summary>
		/// A template as written in the embedded Emails.xml.
		/// </summary>
		public class XmlEmailTemplate {
			public Guid UniqueID;
			public string Name;
			public string Subject;
			public string Body;
		}

		/// <summary>
		/// The unique id goes straight to the field because UniqueID has no setter. Name, Subject
		/// and Body go through their setters, so they are trimmed and checked, and a non-blank name
		/// or subject marks the new object dirty. _id stays at the null id.
		/// </summary>
		public static explicit operator EmailTemplate(XmlEmailTemplate x) {
			EmailTemplate t = new EmailTemplate();
			t._uniqueID = x.UniqueID;
			t.Name = x.Name;
			t.Subject = x.Subject;
			t.Body = x.Body;
			return t;
		}

		#region member data
		/// <summary>
		/// Starts at the configured null id; only the reader constructor and Insert replace it.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private Guid _uniqueID = Guid.Empty;
		private string _name = string.Empty;
		private string _subject = string.Empty;
		private string _body = string.Empty;
		#endregion

		private EmailTemplate() {
		}

		/// <summary>
		/// Expects the five columns returned by the selects below; a null uniqueID makes the Guid
		/// cast throw. Fields are set directly, bypassing the setters, so no broken rules are
		/// asserted and MarkDirty is not reached while loading; MarkOld runs last.
		/// </summary>
		private EmailTemplate(IDataReader reader) {
			_id = Convert.ToInt32(reader["id"]);
			_uniqueID = (Guid)reader["uniqueID"];
			_name = Convert.ToString(reader["name"]);
			_subject = Convert.ToString(reader["subject"]);
			_body = Convert.ToString(reader["body"]);
			MarkOld();
		}

		#region Properties
		public int ID {
			get { return _id; }
		}

		public Guid UniqueID {
			get { return _uniqueID; }
		}

		public string Name {
			get { return _name; }
			set {
				if (value == null)
					value = string.Empty;
				// Compares against the trimmed value, so setting "  x " when the name is already
				// "x" changes nothing: no rule is reasserted and the object is not marked dirty.
				if (_name != value.Trim()) {
					_name = value.Trim();
					// Reasserted on every change, so the rule clears again once a non-blank name
					// is set.
					this.BrokenRules.Assert("NameReq", "Name is a required field.", "Name", _name == string.Empty);
					this.MarkDirty();
				}
			}
		}

		public string Subject {
			get { return _subject; }
			set {
				if (value == null)
					value = string.Empty;
				if (_subject != value.Trim()) {
					_subject = value.Trim();
					this.BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", _subject == string.Empty);
					// A subject of 513 characters after trimming breaks this rule; 512 matches the
					// nvarchar(512) subject column.
					this.BrokenRules.Assert("SubjectLen", "Subject must be 512 characters or less.", "Subject", _subject.Length > 512);
					this.MarkDirty();
				}
			}
		}

		public string Body {
			get { return _body; }
			set {
				if (value == null)
					value = string.Empty;
				// The body is neither trimmed nor length-checked, so an edit that only adds
				// whitespace still counts as a change.
				if (_body != value) {
					_body = value;
					this.MarkDirty();
				}
			}
		}
		#endregion

		/// <summary>
		/// A new, unsaved e-mail with subject and body filled in from the parameters.
		/// </summary>
		internal Email Apply(Hashtable replace) {
			// The template itself is left untouched, so the same template can be applied any
			// number of times with different tables.
			Email email = Email.NewEmail();
			email.Subject = new Template(_subject).Apply(replace);
			email.Body = new Template(_body).Apply(replace);
			return email;
		}

		#region Data access
		/// <summary>
		/// Loads a template by its unique id, within the given transaction when there is one.
		/// Throws DataNotFoundException when missing.
		/// </summary>
		public static EmailTemplate LoadEmailTemplate(Guid uniqueID, IDbTransaction transaction) {
			ICollection list = Load(new Guid[] { uniqueID }, transaction);
			// A single id yields at most one element; an empty list falls through to the
			// exception.
			foreach (EmailTemplate t in list)
				return t;
			throw new DataNotFoundException(typeof(EmailTemplate), uniqueID);
		}

		/// <summary>
		/// Loads the templates with the given unique ids, within the given transaction when there
		/// is one.
		/// </summary>
		public static ICollection Load(Guid[] uniqueIDs, IDbTransaction transaction) {
			// With a caller's transaction the reads join it and committing is left to the caller;
			// it must be a SqlTransaction or the cast throws.
			if (transaction != null)
				return Load(uniqueIDs, (SqlTransaction)transaction);
			ICollection list;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				// Without one, a short ReadCommitted transaction of its own is opened and
				// committed here.
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					list = Load(uniqueIDs, trans);
					trans.Commit();
				} catch {
					// Any failure rolls back and rethrows; the using block then closes the
					// connection.
					trans.Rollback();
					throw;
				}
			}
			return list;
		}

		private static ICollection Load(Guid[] uniqueIDs, SqlTransaction trans) {
			ArrayList list = new ArrayList();
			// One query per id, and ids with no row are skipped. The result keeps input order and
			// can be shorter than the input; a duplicated id yields the template twice.
			foreach (Guid uniqueID in uniqueIDs) {
				using (SqlCommand cm = trans.Connection.CreateCommand()) {
					cm.Transaction = trans;
					cm.CommandText = string.Format("select id, uniqueID, name, subject, body from {0} where uniqueID = @uniqueID", Settings.Current.FormatTableName(tableName));
					cm.Parameters.Add("@uniqueID", uniqueID);
					using (SqlDataReader reader = cm.ExecuteReader()) {
						// Only the first row is taken; the table does not declare uniqueID unique,
						// so any further matches are ignored.
						if (reader.Read())
							list.Add(new EmailTemplate(reader));
					}
				}
			}
			return list;
		}

		private static object Execute(string sql, EmailTemplate t, Guid uniqueID) {
			// Every write checks this first, and it throws before any connection is opened. The
			// permission string is the same one ManageForumEmails uses to show its menu item.
			if (!User.CurrentUser.HasPermission(ManagePermission))
				throw new System.Security.SecurityException("Current user cannot execute this function");
			object result;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.Serializable);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// The sql holds {0} for the formatted table name; values are always bound
						// as parameters.
						cm.CommandText = string.Format(sql, Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@uniqueID", uniqueID);
						// Delete passes no template, so only @uniqueID is bound; the insert and
						// update statements need all five.
						if (t != null) {
							cm.Parameters.Add("@id", t._id);
							cm.Parameters.Add("@name", t._name);
							cm.Parameters.Add("@subject", t._subject);
							cm.Parameters.Add("@body", t._body);
						}
						// ExecuteScalar gives the first column of the first row: the new identity
						// for the insert, and null for update and delete, which return no rows.
						result = cm.ExecuteScalar();
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			return result;
		}

		protected override void Insert() {
			// The trailing SELECT @@IDENTITY returns the new key as the scalar, and
			// Convert.ToInt32 stores it in _id.
			_id = Convert.ToInt32(Execute("insert into {0} (uniqueID, name, subject, body) values (@uniqueID, @name, @subject, @body);SELECT @@IDENTITY", this, _uniqueID));
			MarkOld();
		}

		protected override void Update() {
			// Matches on id, not uniqueID, so the template must have been loaded or inserted
			// first; with the null id no row is updated.
			Execute("update {0} set name = @name, subject = @subject, body = @body where id = @id", this, _uniqueID);
			MarkOld();
		}

		/// <summary>
		/// Deletes the template with that unique id, if there is one.
		/// </summary>
		public static void Delete(Guid uniqueID) {
			// Removes every row with that unique id under the same permission check as the other
			// writes. Matching no row is not an error.
			Execute("delete from {0} where uniqueID = @uniqueID", null, uniqueID);
		}

		/// <summary>
		/// Loads the template with the given id.
		/// </summary>
		public static EmailTemplate LoadEmailTemplate(int id) {
			EmailTemplate t = null;
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection)) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction(IsolationLevel.ReadCommitted);
				try {
					using (SqlCommand cm = cn.CreateCommand()) {
						cm.Transaction = trans;
						// Looks up by database id rather than unique id; this is the lookup the
						// admin editor uses.
						cm.CommandText = string.Format("select id, uniqueID, name, subject, body from {0} where id = @id", Settings.Current.FormatTableName(tableName));
						cm.Parameters.Add("@id", id);
						using (SqlDataReader reader = cm.ExecuteReader()) {
							if (reader.Read())
								t = new EmailTemplate(reader);
						}
					}
					trans.Commit();
				} catch {
					trans.Rollback();
					throw;
				}
			}
			// The missing row is detected after the read transaction has committed, so the
			// exception is thrown outside it.
			if (t == null)
				throw new DataNotFoundException(typeof(EmailTemplate), id);
			return t;
		}
		#endregion
	}
}
