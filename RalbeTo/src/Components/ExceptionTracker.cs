/*
 * Writes exception reports to a database table and reads them back. RecordException unwraps one
 * layer of HttpUnhandledException or TargetInvocationException. It then gathers the exception's
 * details, the recording thread's own stack, the linked assembly names and, when a web request is
 * active, details of that request. It inserts them as one row inside a transaction, and any
 * failure is swallowed. Load fills a private instance from a single row by id, GetPagedList
 * returns lightweight ReadOnlyException rows newest first with a total count, and Delete removes
 * one row. Every database call opens its own connection and transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using RalbeTo;
using RalbeTo.Core;
using RalbeTo.Network;
using RalbeTo.Components;
using RalbeTo.Security;
using RalbeTo.Core.Settings;

namespace RalbeTo.Components
{
	/// <summary>
	/// Summary description for ExceptionTracker.
	/// </summary>
	[Serializable, Permission( "Manage Exceptions", "The ability to manage exception reports.", ExceptionTracker.ManagePermission )]
	public class ExceptionTracker : ComponentBase
	{
		#region private members

		/// <summary>
		/// Base table name. Each query passes it through Settings.Current.FormatTableName rather
		/// than using it as is.
		/// </summary>
		public const string tableName = "Exception";
		/// <summary>
		/// Permission key referenced by the Permission attribute on this class.
		/// </summary>
		public const string ManagePermission = "9c3adac9-bf25-4fcd-bea6-6eeb6ca3a927";

		/// <summary>
		/// Holds the settings' null id until LoadFromReader fills it from a row.
		/// </summary>
		int _id = Settings.Current.NullIntID;
		DateTime _occurred = Settings.Current.NullDateTime;
		string _linkedAssemblies = null;
		string _exceptionType = null;
		string _exceptionMessage = null;
		string _stackTrace = null;
		string _currentStackTrace = null;
		string _source = null;
		string _site = null;

		string _ip = null;
		string _userAgent = null;
		string _httpReferrer = null;
		string _httpVerb = null;
		string _httpUrl = null;

		#endregion

		#region constructors/factories/creators

		/// <summary>
		/// Private, so an instance is only obtained through Load and always reflects a stored row.
		/// </summary>
		private ExceptionTracker(){}

		/// <summary>
		/// Throws DataNotFoundException, raised by the instance Load, when no row has this id.
		/// </summary>
		public static ExceptionTracker Load( int id )
		{
			ExceptionTracker newExceptionTracker = new ExceptionTracker();
			newExceptionTracker.Load ( new Criteria(id) );
			return newExceptionTracker;
		}

		/// <summary>
		/// Determines if exceptions will be recorded to the database or not
		/// </summary>
		private static bool RecordExceptions
		{
			// Any failure reading or converting the setting turns recording off. For example, text
			// that Convert.ToBoolean cannot parse, such as "yes", yields false instead of
			// throwing.
			get
			{
				try
				{
					return Convert.ToBoolean( Settings.Current.GetValue(CoreSettingsProvider.RecordExceptionsKey ) );
				}
				catch
				{
					return false;
				}
			}
		}
		#endregion
		#region accessors/propperties

		public int ID{ get{ return _id; } }
		public DateTime Occurred{ get{ return _occurred; } }
		public string LinkedAssemblies{ get{ return _linkedAssemblies; } }
		public string ExceptionType{ get{ return _exceptionType; } }
		public string ExceptionMessage{ get{ return _exceptionMessage; } }
		public string StackTrace{ get{ return _stackTrace;} }
		public string CurrentStackTrace{ get{ return _currentStackTrace; } }
		public string Source{ get{ return _source; } }
		public string Site{ get{ return _site; } }

		public string IP{ get{ return _ip; } }
		public string UserAgent{ get{ return _userAgent; } }
		public string HttpReferrer{ get{ return _httpReferrer; } }
		public string HttpVerb{ get{ return _httpVerb; } }
		public string HttpUrl{ get{ return _httpUrl; } }


		#endregion

		#region protected methods

		/// <summary>
		/// Gets the linke assemblies.
		/// </summary>
		/// <returns></returns>
		private static string GetLinked()
		{
			// Produces the full names joined with semicolons, so two assemblies give
			// "FullNameA;FullNameB". Any failure yields an empty string so the insert can still go
			// ahead.
			try
			{
				Assembly[] assemblies = Globals.GetLinkedAssemblies();
				string[] strAssemblies = new string[assemblies.Length];
				for(int i=0;i<strAssemblies.Length;i++)
				{
					strAssemblies[i] = assemblies[i].FullName;
				}
				return string.Join(";", strAssemblies);
			}
			catch
			{
				return string.Empty;
			}
		}
		/// <summary>
		/// Records an exception to the database.
		/// </summary>
		/// <param name="exception"></param>
		public static void RecordException(Exception exception)
		{
			// Only one level is unwrapped, so a wrapper inside a wrapper is stored as the inner
			// wrapper. A null exception fails both type tests and is rejected by the next check.
			if( exception is HttpUnhandledException || exception is TargetInvocationException)
			{
				if(exception.InnerException != null)
				{
					exception = exception.InnerException;
				}
			}

			// Nothing is recorded during installation, for a null exception, or when the setting
			// is off.
			if((Settings.Current.Installing) || (exception == null)|| (!RecordExceptions)) return;
			try
			{
				using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
				{
					conn.Open();
					// Any failure inside the insert rolls back and rethrows to the outer catch,
					// which discards it so that recording never raises a new exception.
					SqlTransaction txn = conn.BeginTransaction( IsolationLevel.ReadUncommitted );
					try
					{
						using(SqlCommand cmd = conn.CreateCommand())
						{
							cmd.Transaction = txn;
							// Every path below adds each of the thirteen parameters exactly once,
							// in whatever order, matching the column list here.
							cmd.CommandText = string.Format( "Insert into {0} (Occurred, LinkedAssemblies, ExceptionType, ExceptionMessage, CurrentStackTrace, StackTrace, Source, Site, IP, UserAgent, HttpReferrer, HttpVerb, HttpUrl) VALUES (@Occurred, @LinkedAssemblies, @ExceptionType, @ExceptionMessage, @CurrentStackTrace, @StackTrace, @Source, @Site, @IP, @UserAgent, @HttpReferrer, @HttpVerb, @HttpUrl)",Settings.Current.FormatTableName(tableName));
							// Stored in UTC, not server local time.
							cmd.Parameters.Add( "@Occurred", DateTime.UtcNow );
							cmd.Parameters.Add( "@LinkedAssemblies", GetLinked() );
							if(exception.GetType() != null)
							{
								cmd.Parameters.Add( "@ExceptionType", exception.GetType().FullName );
							}
							else
							{
								cmd.Parameters.Add( "@ExceptionType", string.Empty );
							}
							// Missing exception text fields are stored as empty strings. Site and
							// the request fields are stored as DBNull instead, which
							// LoadFromReader turns into null.
							if(exception.Message != null)
							{
								cmd.Parameters.Add( "@ExceptionMessage", exception.Message );
							}
							else
							{
								cmd.Parameters.Add( "@ExceptionMessage", string.Empty );
							}
							if(exception.StackTrace != null)
							{
								cmd.Parameters.Add( "@StackTrace", exception.StackTrace );
							}
							else
							{
								cmd.Parameters.Add( "@StackTrace", string.Empty );
							}
							if(exception.Source != null)
							{
								cmd.Parameters.Add( "@Source", exception.Source );
							}
							else
							{
								cmd.Parameters.Add( "@Source", string.Empty );
							}
							try
							{
								// This is the stack of the thread doing the recording, including
								// this method, with file information. It differs from the
								// exception's own StackTrace, which shows where it was thrown.
								StackTrace strace = new StackTrace( Thread.CurrentThread, true );
								cmd.Parameters.Add( "@CurrentStackTrace", strace.ToString() );
							}
							catch
							{
								cmd.Parameters.Add ( "@CurrentStackTrace", string.Empty );
							}
							if(exception.TargetSite != null)
							{
								cmd.Parameters.Add( "@Site", exception.TargetSite.ToString() );
							}
							else
							{
								cmd.Parameters.Add ( "@Site", DBNull.Value );
							}
							// Outside a web request, such as on a background thread, all five
							// request columns are stored as null.
							if(HttpContext.Current == null)
							{
								cmd.Parameters.Add( "@IP", DBNull.Value );
								cmd.Parameters.Add( "@UserAgent", DBNull.Value );
								cmd.Parameters.Add( "@HttpReferrer", DBNull.Value );
								cmd.Parameters.Add( "@HttpVerb", DBNull.Value );
								cmd.Parameters.Add( "@HttpUrl", DBNull.Value );
							}
							else
							{
								// Each request value is checked separately, so one missing value
								// nulls only its own column.
								if(HttpContext.Current.Request.UserHostAddress != null)
								{
									cmd.Parameters.Add( "@IP", HttpContext.Current.Request.UserHostAddress );
								}
								else
								{
									cmd.Parameters.Add ( "@IP", DBNull.Value );
								}
								if(HttpContext.Current.Request.UserAgent != null)
								{
									cmd.Parameters.Add( "@UserAgent", HttpContext.Current.Request.UserAgent );
								}
								else
								{
									cmd.Parameters.Add ( "@UserAgent", DBNull.Value );
								}
								if(HttpContext.Current.Request.UrlReferrer != null)
								{
									cmd.Parameters.Add( "@HttpReferrer", HttpContext.Current.Request.UrlReferrer.ToString() );
								}
								else
								{
									cmd.Parameters.Add ( "@HttpReferrer", DBNull.Value );
								}
								if(HttpContext.Current.Request.HttpMethod != null)
								{
									cmd.Parameters.Add( "@HttpVerb", HttpContext.Current.Request.HttpMethod );
								}
								else
								{
									cmd.Parameters.Add ( "@HttpVerb", DBNull.Value );
								}
								if(HttpContext.Current.Request.Url != null)
								{
									cmd.Parameters.Add( "@HttpUrl", HttpContext.Current.Request.Url.ToString() );
								}
								else
								{
									cmd.Parameters.Add ( "@HttpUrl", DBNull.Value );
								}
							}
							cmd.ExecuteNonQuery();
						}
						txn.Commit();
					}
					catch
					{
						txn.Rollback();
						throw;
					}
				}
			}
			catch
			{
				/* dont throw exceptions when
				 * we are trying to record an exception
				 * this will likely create recursion
				 **/
			}
		}

		/// <summary>
		/// id and Occurred are converted directly. The text columns use "as string", so a DBNull
		/// column becomes null rather than throwing.
		/// </summary>
		override protected void LoadFromReader(IDataReader reader)
		{
			this._id = Convert.ToInt32( reader["id"] );
			this._occurred = Convert.ToDateTime( reader["Occurred"] );
			this._linkedAssemblies = reader["LinkedAssemblies"] as string;
			this._exceptionType = reader["ExceptionType"] as string;
			this._exceptionMessage = reader["ExceptionMessage"] as string;
			this._stackTrace = reader["StackTrace"] as string;
			this._currentStackTrace = reader["CurrentStackTrace"] as string;
			this._source = reader["Source"] as string;
			this._site = reader["Site"] as string;
			this._ip = reader["IP"] as string;
			this._userAgent = reader["UserAgent"] as string;
			this._httpReferrer = reader["HttpReferrer"] as string;
			this._httpVerb = reader["HttpVerb"] as string;
			this._httpUrl = reader["HttpUrl"] as string;
		}
		/// <summary>
		/// Reads the single row whose id matches the criteria. A missing row throws
		/// DataNotFoundException, rolls back and rethrows. MarkOld runs only after a successful
		/// read.
		/// </summary>
		override protected void Load(object criteria)
		{
			Criteria crit = criteria as Criteria;
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction txn = conn.BeginTransaction( IsolationLevel.ReadCommitted );
				try
				{
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.Transaction = txn;
						cmd.CommandText = string.Format( "Select id, Occurred, LinkedAssemblies, ExceptionType, ExceptionMessage, StackTrace, CurrentStackTrace, Source, Site, IP, UserAgent, HttpReferrer, HttpVerb, HttpUrl from {0} where id = @id",Settings.Current.FormatTableName(tableName));
						cmd.Parameters.Add( "@id", crit._id );
						using(SqlDataReader reader = cmd.ExecuteReader())
						{
							// Only the first row is read, since id identifies a single exception.
							if(!reader.Read()) throw new DataNotFoundException( this.GetType(), crit._id );
							LoadFromReader( reader );
						}
					}
					txn.Commit();
				}
				catch
				{
					txn.Rollback();
					throw;
				}
			}
			MarkOld();
		}

		/// <summary>
		/// Gets a paged list of exceptions (ReadOnly version).
		/// </summary>
		/// <param name="currentPage">zero based current page.</param>
		/// <param name="pageSize">size of each page.</param>
		/// <param name="totalCount">number of records total.</param>
		/// <returns>List of exceptions in given page.</returns>
		public static ReadOnlyExceptionCollection GetPagedList( int currentPage, int pageSize, out int totalCount )
		{
			// The list is built inside the transaction, and totalCount is assigned only if every
			// step succeeds.
			ReadOnlyExceptionCollection list = new ReadOnlyExceptionCollection();
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction txn = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
				try
				{
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.Transaction = txn;
						// Output parameter filled by the batch with the number of all stored
						// exceptions, not just the page.
						SqlParameter totalCountParam = new SqlParameter( "@totalCount", SqlDbType.Int );
						totalCountParam.Direction = ParameterDirection.Output;
						cmd.Parameters.Add( totalCountParam );
						cmd.Parameters.Add( "@pageSize", pageSize );
						cmd.Parameters.Add( "@currentPage", currentPage );
						cmd.Connection = conn;
						// Page bounds are zero-based and inclusive. For pageSize 10 and
						// currentPage 2, the lower bound is 20 and the upper bound is 29, which is
						// the 21st to 30th newest exception.
						cmd.CommandText = "DECLARE @PageLowerBound INT; DECLARE @PageUpperBound INT; SET @PageLowerBound = @pageSize * @currentPage; SET @PageUpperBound = @pageSize - 1 + @PageLowerBound;";
						// The IDENTITY column numbers rows from 0 in insertion order. Because the
						// insert below is ordered by Occurred descending, IndexId 0 is the newest
						// exception.
						cmd.CommandText += "CREATE TABLE #tempEXTable ( IndexId int IDENTITY (0, 1) NOT NULL, ExceptionID int );";
						cmd.CommandText +=  "INSERT INTO #tempEXTable (ExceptionID) SELECT e.id from " + Settings.Current.FormatTableName("Exception") +  " e order by e.Occurred desc;";
						// @@ROWCOUNT is read immediately after the INSERT, so it counts every
						// exception id copied into the temp table.
						cmd.CommandText += "SELECT @totalCount = @@ROWCOUNT;";
						// Only id, Occurred and ExceptionType are selected. These match the keys
						// that ReadOnlyException copies.
						cmd.CommandText += "select e.id, e.Occurred, e.ExceptionType from  " + Settings.Current.FormatTableName("Exception") +  "  e, #tempEXTable p where e.id = p.ExceptionID AND p.IndexId >= @PageLowerBound AND p.IndexId <= @PageUpperBound";
						using(SqlDataReader reader = cmd.ExecuteReader())
						{
							while(reader.Read())
							{
								list.Add( new ReadOnlyException( reader ) );
							}
						}
						// Read after the reader is disposed, because SqlClient fills output
						// parameters only once the reader is closed.
						totalCount = Convert.ToInt32(totalCountParam.Value);
					}
					txn.Commit();
				}
				catch
				{
					txn.Rollback();
					throw;
				}
			}
			return list;
		}

		/// <summary>
		/// Deleting an id that has no row affects zero rows and raises no error.
		/// </summary>
		public static void Delete( int id )
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction txn = conn.BeginTransaction( IsolationLevel.Serializable );
				try
				{
					using(SqlCommand cmd = conn.CreateCommand())
					{
						cmd.Transaction = txn;
						cmd.CommandText = string.Format( "Delete {0} where id = @id", Settings.Current.FormatTableName(tableName) );
						cmd.Parameters.Add( "@id", id );
						cmd.ExecuteNonQuery();
					}
					txn.Commit();
				}
				catch
				{
					txn.Rollback();
					throw;
				}
			}
		}
		#endregion

		#region criteria classes

		[Serializable]
		private class Criteria
		{
			/// <summary>
			/// Keeps the settings' null id unless the public constructor sets one.
			/// </summary>
			public int _id = Settings.Current.NullIntID;
			private Criteria(){}
			public Criteria( int id )
			{
				_id = id;
			}
		}
		#endregion

		#region read only classes
		/// <summary>
		/// Lightweight row for listings, holding only the id, type and time copied from the current
		/// reader row.
		/// </summary>
		public class ReadOnlyException: ReadOnlyDataList
		{
			public ReadOnlyException( IDataReader reader )
			{
				LoadFromReader( reader );
			}

			/// <summary>
			/// These names must match the columns selected in GetPagedList. ReadOnlyDataList stores
			/// them in a case-insensitive dictionary.
			/// </summary>
			protected override string[] DataKeys
			{
				get
				{
					return new string[]{"id", "ExceptionType", "Occurred"};
				}
			}
			/// <summary>
			/// A direct cast, so the stored value must already be the matching CLR type delivered
			/// by the reader.
			/// </summary>
			public int ID{ get{ return (int) this.InnerDictionary[ "id" ]; } }
			public string ExceptionType{ get{ return (string) this.InnerDictionary[ "ExceptionType" ]; } }
			public DateTime Occurred{ get{ return (DateTime) this.InnerDictionary[ "Occurred" ]; } }
		}

		/// <summary>
		/// Typed list of ReadOnlyException rows built by GetPagedList.
		/// </summary>
		public class ReadOnlyExceptionCollection: ComponentCollectionBase
		{
			public ReadOnlyExceptionCollection() : base()
			{

			}
			public void Add(ReadOnlyException o)
			{
				this.InnerList.Add (o);
			}
			public ReadOnlyException this[int index]
			{
				get
				{
					// Uses "as", so an item of another type added through the base list comes back
					// as null instead of throwing.
					return this.InnerList[ index ] as ReadOnlyException;
				}
			}
		}
		#endregion
	}
}
