/*
 * Keeps outgoing mail in a database table that serves as a send queue, and sends it later via
 * SMTP. Mail is built through NewEmail and the validating property setters, then saved. Insert and
 * Update write the row and raise coordinator events inside and after the transaction. A timer
 * created by CreateTimer runs PumpMessageQueue each cycle. It claims a batch of unlocked rows,
 * loads them through LoadFromReader and calls Send on each. Send deletes sent rows, and counts
 * failures until MaxAttempts is reached.
 */
namespace RalbeTo.Components
{
	using System;
	using System.Data;
	using System.Collections;
	using System.Data.SqlClient;
	using System.Threading;
	using System.Web.Mail;
	#pragma warning disable 1591 // disable warning for missing xml-docs
	#pragma warning disable 1587 // disable warning for xml doc comments not compatible with intellisense
	
	/// <summary>
	/// Provides a darn simple email send via SMTP queue
	/// </summary>
	[Serializable]
	[Timer("Email_Queue")]
	internal class Email : Core.ComponentBase
	{
		/// <summary>
		/// Base table name; every query passes it through Settings.Current.FormatTableName before
		/// use.
		/// </summary>
		public const string tableName = "Email";
		/// <summary>
		/// Event keys handed to ComponentCoordinator: the synchronous ones fire inside the open
		/// transaction, the Async ones after commit.
		/// </summary>
		public const string InsertedEvent = "11dd13ed-185b-4a76-a1bb-1bb319f978c3";
		public const string UpdatedEvent = "c15262b9-bbeb-4338-b383-175dba392a6d";
		public const string BeforeDeleteEvent = "56fdbfba-b477-44fb-b848-e7795a7497bc";
		public const string AfterDeleteEvent = "a96b407c-723c-4060-b128-320cd17f9c93";
		public const string AsyncInsertedEvent = "8f107c48-4296-4c9c-ab21-776355cdc8b2";
		public const string AsyncUpdatedEvent = "3ee7afa0-1f85-48af-9197-a7ac69d5d7a8";
		public const string AsyncDeletedEvent = "febaafe6-561b-4bf6-927e-dc5ba04e61dd";

		#region Member Variables

		/// <summary>
		/// Starts at the configured null id until Insert or LoadFromReader assigns the database
		/// identity.
		/// </summary>
		private int _id = Settings.Current.NullIntID;
		private DateTime _created = Settings.Current.NullDateTime;
		private string _from = null;
		/// <summary>
		/// Recipient lists start empty rather than null, so string.Join in Insert, Update and Send
		/// always has an array to join.
		/// </summary>
		private string[] _to = new string[]{};
		private string[] _cc = new string[]{};
		private string[] _bcc = new string[]{};
		private string _subject = null;
		private string _body = null;
		private MailPriority _priority = MailPriority.Normal;
		private MailFormat _bodyFormat = MailFormat.Text;
		/// <summary>
		/// Counts failed sends; Send compares it with MaxAttempts to decide between requeueing and
		/// deleting.
		/// </summary>
		private int _attemptsToSend = 0;

		#endregion

		#region Private Constructors and Methods

		/// <summary>
		/// Used by the factory method to make new objects
		/// </summary>
		private Email() : base() {}

		#endregion

		#region Elements our class depends upon

		/// <summary>
		/// Carries the id to Load, which requires its criteria argument to be of this type.
		/// </summary>
		[Serializable]
		private class Criteria
		{
			public int id;
			public Criteria(int _id)
			{
				id = _id;
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Makes a new, empty email.
		/// </summary>
		public static Email NewEmail()
		{
			return new Email();
		}

		/// <summary>
		/// Re-read from settings and converted on every access, so a changed setting applies to the
		/// next failure without a restart.
		/// </summary>
		private static int MaxAttempts
		{
			get{return Convert.ToInt32(Settings.Current.GetValue(Core.Settings.CoreSettingsProvider.MaxEmailAttemptsKey));}
		}

		private static int EmailCycle
		{
			// Seconds between pump runs, used by CreateTimer both as the first delay and as the
			// period.
			get{return Convert.ToInt32(Settings.Current.GetValue(Core.Settings.CoreSettingsProvider.EmailCycleKey));}
		}

		private static int EmailsPerCycle
		{
			// Batch size inserted as the TOP count of the pump query, e.g. 10 makes it claim at
			// most 10 rows per run.
			get{return Convert.ToInt32(Settings.Current.GetValue(Core.Settings.CoreSettingsProvider.EmailsPerCycleKey));}
		}

		/// <summary>
		/// Get's the id value of the email
		/// </summary>
		public int ID
		{
			get{return _id;}
		}

		/// <summary>
		/// Get's the created value of the email
		/// </summary>
		public DateTime Created
		{
			get{return _created;}
		}

		/// <summary>
		/// Gets/sets who the sender email appears to be from
		/// </summary>
		public string From
		{
			get{return _from;}
			set
			{
				if(value == null) value = string.Empty;
				// Rules are re-asserted and the object marked dirty only when the trimmed value
				// actually differs.
				if(_from != value.Trim())
				{
					_from = value.Trim();
					BrokenRules.Assert("FromReq", "From is a required field.", "From", _from == string.Empty);
					BrokenRules.Assert("FromLen", "From must be 128 characters or less.", "From", _from.Length > 128);
					// Semicolons are banned because address lists are stored and handed to
					// MailMessage as ';'-joined strings.
					BrokenRules.Assert("FromSemi", "From cannot contain semi-colons.", "From", _from.IndexOf(';') != -1);
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets/sets who the email is sent to
		/// </summary>
		public string[] To
		{
			get{return _to;}
			set
			{
				// Unlike the scalar setters, the array setters assign and mark dirty on every
				// call, with no equality check.
				if(value == null) value = new string[]{};
				_to = value;
				// An empty array breaks only the overall ToReq rule; non-empty arrays are checked
				// element by element instead.
				if(_to.Length == 0) BrokenRules.Assert("ToReq", "To is a required field.", "To", _to.Length == 0);
				else
				{
					for(int i=0; i<_to.Length; ++i)
					{
						// Rule names carry the index (ToReq0, ToReq1, ...) so each element's
						// problem is tracked as a separate broken rule.
						BrokenRules.Assert("ToReq" + i, "To is a required field.", "To", _to[i] == string.Empty);
						BrokenRules.Assert("ToLen" + i, "To must be 128 characters or less.", "To", _to[i].Length > 128);
						BrokenRules.Assert("ToSemi" + i, "To cannot contain semi-colons.", "To", _to[i].IndexOf(';') != -1);
					}
				}
				MarkDirty();
			}
		}

		/// <summary>
		/// Gets/sets who the email is visibly cc'ed to
		/// </summary>
		public string[] CC
		{
			get{return _cc;}
			set
			{
				if(value == null) value = new string[]{};
				_cc = value;
				// CC may be empty; only the entries that are present must be non-empty, at most
				// 128 characters and free of semicolons.
				for(int i=0; i<_cc.Length; ++i)
				{
					BrokenRules.Assert("CCReq" + i, "CC is a required field.", "CC", _cc[i] == string.Empty);
					BrokenRules.Assert("CCLen" + i, "CC must be 128 characters or less.", "CC", _cc[i].Length > 128);
					BrokenRules.Assert("CCSemi" + i, "CC cannot contain semi-colons.", "CC", _cc[i].IndexOf(';') != -1);
				}
				MarkDirty();
			}
		}

		/// <summary>
		/// Get/set who the email is silently bcc'ed to
		/// </summary>
		public string[] BCC
		{
			get{return _bcc;}
			set
			{
				if(value == null) value = new string[]{};
				_bcc = value;
				// BCC follows the same per-entry rules as CC and may also be left empty.
				for(int i=0; i<_bcc.Length; ++i)
				{
					BrokenRules.Assert("BCCReq" + i, "BCC is a required field.", "BCC", _bcc[i] == string.Empty);
					BrokenRules.Assert("BCCLen" + i, "BCC must be 128 characters or less.", "BCC", _bcc[i].Length > 128);
					BrokenRules.Assert("BCCSemi" + i, "BCC cannot contain semi-colons.", "BCC", _bcc[i].IndexOf(';') != -1);
				}
				MarkDirty();
			}
		}

		/// <summary>
		/// Gets/sets the email subject
		/// </summary>
		public string Subject
		{
			get{return _subject;}
			set
			{
				if(value == null) value = string.Empty;
				if(_subject != value.Trim())
				{
					_subject = value.Trim();
					BrokenRules.Assert("SubjectReq", "Subject is a required field.", "Subject", _subject == string.Empty);
					// Subject allows up to 512 characters, unlike the 128 allowed for each
					// address.
					BrokenRules.Assert("SubjectLen", "Subject must be 512 characters or less.", "Subject", _subject.Length > 512);
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets/sets the email body
		/// </summary>
		public string Body
		{
			get{return _body;}
			set
			{
				if(value == null) value = string.Empty;
				if(_body != value.Trim())
				{
					_body = value.Trim();
					// The body has only a required rule and no length limit.
					BrokenRules.Assert("BodyReq", "Body is a required field.", "Body", _body == string.Empty);
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets/sets the email priority
		/// </summary>
		public MailPriority Priority
		{
			get{return _priority;}
			set
			{
				if(_priority != value)
				{
					_priority = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets/sets the format of the body
		/// </summary>
		public MailFormat BodyFormat
		{
			get{return _bodyFormat;}
			set
			{
				if(_bodyFormat != value)
				{
					_bodyFormat = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets the number of times it's taken to try and send.
		/// </summary>
		public int AttemptsToSend
		{
			get{return _attemptsToSend;}
		}

		#endregion

		#region Data Access

		/// <summary>
		/// Loads the values from the passed data reader
		/// </summary>
		/// <remarks>Does not call BeginEdit()/CancelEdit() to avoid DataBinding issues</remarks>
		/// <param name="reader">Reader to let us load our properties</param>
		protected override void LoadFromReader(IDataReader reader)
		{
			// Fields are assigned directly, bypassing the setters, so no broken rules are asserted
			// while loading.
			_id = Convert.ToInt32(reader["id"]);
			_created = Convert.ToDateTime(reader["created"]);
			_from = Convert.ToString(reader["sender"]);
			// String.Split on an empty column yields a one-element array holding "", so an empty
			// cc column loads as {""}, which joins back to "" in Send.
			_to = Convert.ToString(reader["recipients"]).Split(';');
			_cc = Convert.ToString(reader["cc"]).Split(';');
			_bcc = Convert.ToString(reader["bcc"]).Split(';');
			_subject = Convert.ToString(reader["subject"]);
			_body = Convert.ToString(reader["body"]);
			// Priority and format are stored as integers and mapped back to the MailPriority and
			// MailFormat enums.
			_priority = (MailPriority)Enum.ToObject(typeof(MailPriority), Convert.ToInt32(reader["priority"]));
			_bodyFormat = (MailFormat)Enum.ToObject(typeof(MailFormat), Convert.ToInt32(reader["bodyformat"]));
			_attemptsToSend = Convert.ToInt32(reader["attemptstosend"]);
			// Marking the object old tells the base class it already exists in the table.
			MarkOld();
		}

		/// <summary>
		/// Loads our values from the incoming data
		/// </summary>
		/// <param name="criteria">Identifier for the record to load the data from</param>
		protected override void Load(object criteria)
		{
			int id = (criteria as Criteria).id;
			using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				// Reads inside a ReadCommitted transaction that is committed on success and rolled
				// back before any exception is rethrown.
				SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText = string.Format("select id, created, sender, recipients, cc, bcc, subject, body, priority, bodyformat, attemptstosend from {0} where id = @id;", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", id);
						using(IDataReader reader = command.ExecuteReader())
						{
							// throw an exception if it was not found..
							if(!reader.Read())  throw new DataNotFoundException(GetType(), id);
							LoadFromReader(reader);
						}
					}
					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
			MarkOld();
		}

		/// <summary>
		/// Inserts the ourselves into the repository
		/// </summary>
		protected override void Insert()
		{
			// The creation time is taken in UTC just before the insert and is never changed by
			// Update.
			_created = DateTime.UtcNow;
			using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						// The trailing SELECT @@IDENTITY returns the new row's identity, which
						// ExecuteScalar delivers as the new id.
						command.CommandText = string.Format("INSERT INTO {0} (created, sender, recipients, cc, bcc, subject, body, priority, bodyformat, attemptstosend) VALUES(@created, @sender, @recipients, @cc, @bcc, @subject, @body, @priority, @bodyformat, @attemptstosend);SELECT @@IDENTITY", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@created", _created);
						command.Parameters.Add("@sender", _from);
						command.Parameters.Add("@recipients", string.Join(";", _to));
						command.Parameters.Add("@cc", string.Join(";", _cc));
						command.Parameters.Add("@bcc", string.Join(";", _bcc));
						command.Parameters.Add("@subject", _subject);
						command.Parameters.Add("@body", _body);
						// The enum values are passed directly; LoadFromReader reads the columns
						// back as integers.
						command.Parameters.Add("@priority", _priority);
						command.Parameters.Add("@bodyformat", _bodyFormat);
						command.Parameters.Add("@attemptstosend", _attemptsToSend);
						_id = Convert.ToInt32(command.ExecuteScalar());
					}
					// Handlers receive the open transaction in DataEventArgs so their work commits
					// or rolls back together with the insert; a handler exception rolls back the
					// whole insert.
					ComponentCoordinator.Coordinator.TriggerEvent(Email.InsertedEvent, this, new DataEventArgs(ID, transaction));
					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
			MarkOld();
			// The async event runs only after commit and gets a clone, so listeners do not share
			// this instance.
			ComponentCoordinator.Coordinator.TriggerAsyncEvent(Email.AsyncInsertedEvent, Clone(), EventArgs.Empty);
		}

		/// <summary>
		/// Updates the database values with our current property values
		/// </summary>
		protected override void Update()
		{
			using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						// The statement also sets locked = 0, releasing a row that the pump
						// claimed, so a saved failed mail becomes eligible again in a later cycle.
						command.CommandText = string.Format("Update {0} set sender = @sender, recipients = @recipients, cc = @cc, bcc = @bcc, subject = @subject, body = @body, priority = @priority, bodyformat = @bodyformat, attemptstosend = @attemptstosend, locked = 0 where id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", ID);
						command.Parameters.Add("@sender", _from);
						command.Parameters.Add("@recipients", string.Join(";", _to));
						command.Parameters.Add("@cc", string.Join(";", _cc));
						command.Parameters.Add("@bcc", string.Join(";", _bcc));
						command.Parameters.Add("@subject", _subject);
						command.Parameters.Add("@body", _body);
						command.Parameters.Add("@priority", _priority);
						command.Parameters.Add("@bodyformat", _bodyFormat);
						command.Parameters.Add("@attemptstosend", _attemptsToSend);
						command.ExecuteNonQuery();
					}
					ComponentCoordinator.Coordinator.TriggerEvent(Email.UpdatedEvent, this, new DataEventArgs(ID, transaction));
					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
			MarkOld();
			// As in Insert, the async notification follows the commit and receives a clone.
			ComponentCoordinator.Coordinator.TriggerAsyncEvent(Email.AsyncUpdatedEvent, this.Clone(), EventArgs.Empty);
		}

		/// <summary>
		/// Deletes ourselves from the repository
		/// </summary>
		/// <param name="id">ID of the object to delete</param>
		public static void Delete(int id)
		{
			using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					// Before- and after-delete handlers run inside the same serializable
					// transaction, with the type as sender since there is no instance.
					ComponentCoordinator.Coordinator.TriggerEvent(BeforeDeleteEvent, typeof(Email), new DataEventArgs(id, transaction));
					using(SqlCommand command = connection.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText = string.Format("DELETE FROM {0} WHERE id = @id;", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", id);
						command.ExecuteNonQuery();
					}
					ComponentCoordinator.Coordinator.TriggerEvent(AfterDeleteEvent, typeof(Email), new DataEventArgs(id, transaction));
					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
			// Raised only after a successful commit; it carries no id, only the type and empty
			// arguments.
			ComponentCoordinator.Coordinator.TriggerAsyncEvent(AsyncDeletedEvent, typeof(Email), EventArgs.Empty);
		}

		#endregion

		#region Pump
		/// <summary>
		/// Creates the timer that periodically checks the message queue for new emails to send
		/// </summary>
		public static Timer CreateTimer(string name)
		{
			// EmailCycle is read once here, so an existing timer keeps the period it was created
			// with.
			return new Timer(new TimerCallback(PumpMessageQueue), null, TimeSpan.FromSeconds(EmailCycle), TimeSpan.FromSeconds(EmailCycle));
		}

		/// <summary>
		/// Constantly checks the message queue for new emails to send
		/// </summary>
		protected static void PumpMessageQueue(object state)
		{
			// Nothing is sent while the application is installing.
			if(Settings.Current.Installing) return;
			try
			{
				ArrayList emails = new ArrayList();
				using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
				{
					connection.Open();
					SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
					try
					{
						using(SqlCommand command = connection.CreateCommand())
						{
							command.Transaction = transaction;
							// Within one serializable transaction the batch is read, and the same
							// TOP set is then marked locked = 1 so later runs skip it. Ordering by
							// attemptstosend and then created sends the least-retried, oldest mail
							// first.
							command.CommandText = string.Format("select TOP {1} id, created, sender, recipients, cc, bcc, subject, body, priority, bodyformat, attemptstosend from {0} where locked = 0 order by attemptstosend, created;Update {0} set locked = 1 where id = any (select TOP {1} id from {0} where locked = 0 order by attemptstosend, created);", Settings.Current.FormatTableName(tableName), EmailsPerCycle);
							using(IDataReader reader = command.ExecuteReader())
							{
								while(reader.Read())
								{
									Email current = new Email();
									current.LoadFromReader(reader);
									emails.Add(current);
								}
							}
						}
						transaction.Commit();
					}
					catch
					{
						transaction.Rollback();
						throw;
					}
				}
				// Sending happens after the commit, outside any database transaction, so the SMTP
				// work does not hold table locks.
				foreach(Email current in emails) current.Send();
			}
			catch(Exception e)
			{
				// This timer callback records every exception instead of throwing it.
				ExceptionTracker.RecordException(e);
			}
		}

		/// <summary>
		/// Sends the email to it's recipients then deletes itself from the message queue
		/// </summary>
		protected void Send()
		{
			if(!IsValid) throw new Exception("Cannot set an invalid message.");

			MailMessage message = new MailMessage();
			message.From = _from;
			// Lists are rejoined with ';', the separator that the setters forbid inside individual
			// addresses.
			message.To = string.Join(";", To);
			message.Cc = string.Join(";", CC);
			message.Bcc = string.Join(";", BCC);
			message.Subject = Subject;
			message.Body = Body;
			message.Priority = Priority;
			message.BodyFormat = BodyFormat;
			// UTF-8 is always used for the body, regardless of the format.
			message.BodyEncoding = System.Text.Encoding.UTF8;

			bool sent = false;
			try
			{
				// The SMTP host is set only when Application.SmtpServer is non-blank; otherwise
				// SmtpMail keeps its current server.
				if(Application.SmtpServer != null && Application.SmtpServer.Trim() != string.Empty)
					SmtpMail.SmtpServer = Application.SmtpServer.Trim();
				SmtpMail.Send(message);
				sent = true;
				// A successfully sent mail is removed from the queue by id; the sent flag marks
				// that the SMTP call already succeeded.
				Delete(ID);
			}
			catch(Exception e)
			{
				// A failure once the mail is sent is no failed send: PumpMessageQueue records it, and
				// the mail is not counted or queued again.
				if(sent) throw;
				ExceptionTracker.RecordException(e);
				_attemptsToSend++;
				// With MaxAttempts 3, the third failure raises the count to 3 and the mail is
				// deleted unsent; after the first or second failure it is saved for retry.
				if(_attemptsToSend >= MaxAttempts) Delete(ID);
				else
				{
					// Marking the object dirty makes Save persist the new attempt count; Update's
					// statement also resets locked to 0.
					MarkDirty();
					Save();
				}
			}
		}
		#endregion
	}

	#pragma warning restore 1591 // restore xml-docs warnings
	#pragma warning restore 1587 // restore intellisense warnings
}
