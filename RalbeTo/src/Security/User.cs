using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Xml.Serialization;

using RalbeTo.Core;

namespace RalbeTo.Security
{
	/// <summary>
	/// A user account.
	/// </summary>
	/// <remarks>
	/// Tables (names through <c>Settings.Current.FormatTableName</c>):
	/// <list type="bullet">
	/// <item><c>sdUser</c>: id int IDENTITY PK, username nvarchar(64) NOT NULL, password nvarchar(128) NOT NULL
	/// (salted hash, see <see cref="GetPasswordHash"/>), email nvarchar(128) NOT NULL, created datetime NOT NULL,
	/// lastLoggedIn datetime NOT NULL (<c>Settings.NullDateTime</c> when never), accountStatus int NOT NULL
	/// (<see cref="UserAccountStatus"/>), isGuest bit NOT NULL, isRoot bit NOT NULL, dateFormat nvarchar(32) NOT NULL,
	/// timeFormat nvarchar(32) NOT NULL, timeZoneID int NOT NULL.</item>
	/// <item><c>sdUserRole</c>: userID int NOT NULL, roleID int NOT NULL (PK both).</item>
	/// </list>
	/// Permissions are held through roles (<see cref="Role"/>, table <c>sdRolePermission</c>).
	/// </remarks>
	[Serializable, Permission("Manage Users", "The ability to manage users.", User.ManagePermission)]
	public class User : ComponentBase
	{
		#region Constants

		/// <summary>
		/// Logical table name, passed through FormatTableName before use in SQL.
		/// </summary>
		public const string tableName = "sdUser";

		/// <summary>
		/// Logical name of the table linking users to roles.
		/// </summary>
		public const string userRoleTableName = "sdUserRole";

		/// <summary>
		/// Unique Identifier for the permission to manage users.
		/// </summary>
		public const string ManagePermission = "c78cd181-acab-4938-82ac-a8bd2134b7fa";

		/// <summary>This event is triggered before the delete query is executed</summary>
		public const string BeforeDeleteEvent = "3f1b6d0e-2b43-4b0e-9a63-7c5d1c8a4e21";

		/// <summary>This event is triggered after the delete query is executed</summary>
		public const string AfterDeleteEvent = "8d2c4f7a-61e5-4c3b-b0d9-2e4f6a1c9b35";

		private const string currentUserKey = "__sd__currentUser";
		private const string selectColumns = "id, username, password, email, created, lastLoggedIn, accountStatus, isGuest, isRoot, dateFormat, timeFormat, timeZoneID";
		private const int saltLength = 8;

		#endregion

		#region Declarations

		private int _id = Settings.Current.NullIntID;
		private string _username = string.Empty;
		private string _password = null;
		private string _passwordHash = string.Empty;
		private string _email = string.Empty;
		private DateTime _created = DateTime.UtcNow;
		private DateTime _lastLoggedIn = Settings.Current.NullDateTime;
		private UserAccountStatus _accountStatus = UserAccountStatus.Approved;
		private bool _isGuest = false;
		private bool _isRoot = false;
		private string _dateFormat = "MMM dd, yyyy";
		private string _timeFormat = "h:mm tt";
		private int _timeZoneID = 0;
		private int[] _roleIDs = new int[0];
		private Hashtable _permissions = null;

		#endregion

		#region Construction

		private User()
		{
			Username = string.Empty;
			Password = string.Empty;
			Email = string.Empty;
		}

		/// <summary>
		/// Creates a new, unsaved user.
		/// </summary>
		public static User NewUser()
		{
			return new User();
		}

		/// <summary>
		/// Loads the user with the given id.
		/// </summary>
		/// <param name="id">The id of the user.</param>
		/// <exception cref="DataNotFoundException">No such user.</exception>
		public static User LoadUser(int id)
		{
			User user = new User();
			user.Load(new Criteria(id, null));
			return user;
		}

		/// <summary>
		/// Loads an active (approved, non-guest) user by username and clear-text password.
		/// </summary>
		/// <exception cref="SecurityException">The username and password do not match an active user.</exception>
		public static User LoadUser(string username, string password)
		{
			int id = FindActiveIDByUsernamePassword(username, password);
			if(id == Settings.Current.NullIntID)
				throw new SecurityException("Invalid username or password.");

			return LoadUser(id);
		}

		/// <summary>
		/// Loads the root user.
		/// </summary>
		public static User GetRootUser()
		{
			return LoadUser(FindID("isRoot = 1"));
		}

		/// <summary>
		/// Loads the guest user.
		/// </summary>
		public static User GetGuestUser()
		{
			return LoadUser(FindID("isGuest = 1"));
		}

		/// <summary>
		/// Gets the user of the current request: the one signed in through <see cref="Context.SignIn(string, string, bool)"/>
		/// or the forms authentication ticket (whose name is the user id), else the guest.  While
		/// <c>Settings.Current.Installing</c> nobody can be signed in; the install then runs as an unsaved
		/// root user, so that the install steps pass their permission checks.
		/// </summary>
		public static User CurrentUser
		{
			get
			{
				if(Settings.Current.Installing)
				{
					User installer = new User();
					installer._isRoot = true;
					return installer;
				}

				Context context = Context.Current;
				User user = null;
				if(context != null)
				{
					user = context.Data[currentUserKey] as User;
					if(user != null)
						return user;
				}

				HttpContext http = HttpContext.Current;
				if(http != null && http.User != null && http.User.Identity.IsAuthenticated && http.User.Identity is FormsIdentity)
				{
					try
					{
						User signedIn = LoadUser(Convert.ToInt32(http.User.Identity.Name));
						if(signedIn.AccountStatus == UserAccountStatus.Approved && !signedIn.IsGuest)
							user = signedIn;
					}
					catch(DataNotFoundException)
					{
					}
					catch(FormatException)
					{
					}
				}

				if(user == null)
					user = GetGuestUser();

				if(context != null)
					context.Data[currentUserKey] = user;

				return user;
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the primary key.
		/// </summary>
		public int ID
		{
			get { return _id; }
		}

		/// <summary>
		/// Gets or sets the username.
		/// </summary>
		public string Username
		{
			get { return _username; }
			set
			{
				string message;
				value = (value == null ? string.Empty : value.Trim());
				bool valid = IsUsernameValid(value, out message);
				BrokenRules.Assert("Username", message, "Username", !valid);
				if(_username != value)
				{
					_username = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the password.  Right after it is set (creation or reset) this is the clear text,
		/// so it can be mailed to the user; on a loaded user it is the stored salted hash, which changes
		/// whenever the password does.
		/// </summary>
		public string Password
		{
			get { return _password != null ? _password : _passwordHash; }
			set
			{
				string message;
				value = (value == null ? string.Empty : value);
				bool valid = IsPasswordValid(value, out message) || _isGuest;
				BrokenRules.Assert("Password", message, "Password", !valid);
				_password = value;
				_passwordHash = GetPasswordHash(value);
				MarkDirty();
			}
		}

		/// <summary>
		/// Gets or sets the email address.
		/// </summary>
		public string Email
		{
			get { return _email; }
			set
			{
				string message;
				value = (value == null ? string.Empty : value.Trim());
				bool valid = IsEmailValid(value, out message) || _isGuest;
				BrokenRules.Assert("Email", "Email " + message, "Email", !valid);
				if(_email != value)
				{
					_email = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets when the account was created (UTC).
		/// </summary>
		public DateTime Created
		{
			get { return _created; }
		}

		/// <summary>
		/// Gets when the user last signed in (UTC), <c>Settings.NullDateTime</c> when never.
		/// </summary>
		public DateTime LastLoggedIn
		{
			get { return _lastLoggedIn; }
		}

		/// <summary>
		/// Gets or sets the state of the account; only approved users can sign in.
		/// </summary>
		public UserAccountStatus AccountStatus
		{
			get { return _accountStatus; }
			set
			{
				BrokenRules.Assert("AccountStatus", "An account status must be chosen.", "AccountStatus", value == UserAccountStatus.Unset);
				if(_accountStatus != value)
				{
					_accountStatus = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets whether this is the guest user (the user of everyone who is not signed in).
		/// </summary>
		public bool IsGuest
		{
			get { return _isGuest; }
		}

		/// <summary>
		/// Gets whether this is the root user, who holds every permission.
		/// </summary>
		public bool IsRoot
		{
			get { return _isRoot; }
		}

		/// <summary>
		/// Gets or sets the .NET format dates are shown in to this user.
		/// </summary>
		public string DateFormat
		{
			get { return _dateFormat; }
			set
			{
				if(_dateFormat != value)
				{
					_dateFormat = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the .NET format times are shown in to this user.
		/// </summary>
		public string TimeFormat
		{
			get { return _timeFormat; }
			set
			{
				if(_timeFormat != value)
				{
					_timeFormat = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the id of the user's time zone (see <c>TimeZones</c>).
		/// </summary>
		public int TimeZoneID
		{
			get { return _timeZoneID; }
			set
			{
				if(_timeZoneID != value)
				{
					_timeZoneID = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the ids of the roles the user is in.
		/// </summary>
		public int[] RoleIDs
		{
			get { return (int[])_roleIDs.Clone(); }
			set
			{
				_roleIDs = (value == null ? new int[0] : (int[])value.Clone());
				_permissions = null;
				MarkDirty();
			}
		}

		#endregion

		#region Permissions

		/// <summary>
		/// Gets whether the user holds the given permission through one of their roles.  The root user
		/// holds every permission.
		/// </summary>
		/// <param name="permissionGuid">The unique id of the permission.</param>
		public bool HasPermission(string permissionGuid)
		{
			if(_isRoot)
				return true;

			if(_permissions == null)
				_permissions = LoadPermissions(_id);

			return _permissions.ContainsKey(new Guid(permissionGuid));
		}

		/// <summary>
		/// Gets whether the user holds all of the given permissions (true for none).
		/// </summary>
		/// <param name="permissionGuids">The unique ids of the permissions.</param>
		public bool HasPermission(string[] permissionGuids)
		{
			foreach(string permission in permissionGuids)
			{
				if(!HasPermission(permission))
					return false;
			}

			return true;
		}

		private static Hashtable LoadPermissions(int userID)
		{
			Hashtable permissions = new Hashtable();

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT rp.permissionID FROM {0} ur INNER JOIN {1} rp ON ur.roleID = rp.roleID WHERE ur.userID = @userID",
							Settings.Current.FormatTableName(userRoleTableName), Settings.Current.FormatTableName(Role.rolePermissionTableName));
						command.Parameters.Add("@userID", userID);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								permissions[reader.GetGuid(0)] = true;
						}
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			return permissions;
		}

		#endregion

		#region Passwords and validation

		/// <summary>
		/// Gets a salted hash of the text: Base64 of an 8 byte random salt followed by the SHA-1 of the
		/// salt and the UTF-8 text.
		/// </summary>
		/// <param name="text">The text to hash.</param>
		public static string GetPasswordHash(string text)
		{
			byte[] salt = new byte[saltLength];
			new RNGCryptoServiceProvider().GetBytes(salt);
			return HashWithSalt(text, salt);
		}

		/// <summary>
		/// Gets whether the hash was made by <see cref="GetPasswordHash"/> from the text.
		/// </summary>
		public static bool IsPasswordHashValid(string text, string hash)
		{
			if(text == null || hash == null)
				return false;

			byte[] stored;
			try
			{
				stored = Convert.FromBase64String(hash);
			}
			catch(FormatException)
			{
				return false;
			}

			if(stored.Length <= saltLength)
				return false;

			byte[] salt = new byte[saltLength];
			Array.Copy(stored, salt, saltLength);
			return HashWithSalt(text, salt) == hash;
		}

		private static string HashWithSalt(string text, byte[] salt)
		{
			byte[] textBytes = Encoding.UTF8.GetBytes(text);
			byte[] salted = new byte[salt.Length + textBytes.Length];
			salt.CopyTo(salted, 0);
			textBytes.CopyTo(salted, salt.Length);

			byte[] digest = new SHA1Managed().ComputeHash(salted);
			byte[] result = new byte[salt.Length + digest.Length];
			salt.CopyTo(result, 0);
			digest.CopyTo(result, salt.Length);
			return Convert.ToBase64String(result);
		}

		/// <summary>
		/// Checks a username: 1 to 64 characters, no angle brackets or quotes.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="message">Why the username is refused ("Username must ..."), or null.</param>
		public static bool IsUsernameValid(string username, out string message)
		{
			message = null;
			if(username == null || username.Trim().Length == 0)
				message = "Username must be entered.";
			else if(username.Length > 64)
				message = "Username must be 64 characters or less.";
			else if(username.IndexOfAny(new char[] { '<', '>', '"', '\'', '&' }) >= 0)
				message = "Username must not contain <, >, &, or quotes.";

			return message == null;
		}

		/// <summary>
		/// Checks a password: 4 to 64 characters.
		/// </summary>
		/// <param name="password">The clear-text password.</param>
		/// <param name="message">Why the password is refused ("Password must ..."), or null.</param>
		public static bool IsPasswordValid(string password, out string message)
		{
			message = null;
			if(password == null || password.Length == 0)
				message = "Password must be entered.";
			else if(password.Length < 4)
				message = "Password must be at least 4 characters.";
			else if(password.Length > 64)
				message = "Password must be 64 characters or less.";

			return message == null;
		}

		/// <summary>
		/// Checks an email address.
		/// </summary>
		/// <param name="email">The address.</param>
		/// <param name="message">Why the address is refused, without a subject ("is not a valid email
		/// address."), or null.</param>
		public static bool IsEmailValid(string email, out string message)
		{
			message = null;
			if(email == null || email.Trim().Length == 0)
				message = "must be entered.";
			else if(email.Length > 128)
				message = "must be 128 characters or less.";
			else if(!Regex.IsMatch(email, @"^[^@\s<>""]+@[^@\s<>""]+\.[^@\s<>"".]+$"))
				message = "is not a valid email address.";

			return message == null;
		}

		/// <summary>
		/// Gets the id of the approved, non-guest user with the given username and password.
		/// </summary>
		/// <returns>The id, or <c>Settings.Current.NullIntID</c> when there is no such user.</returns>
		public static int FindActiveIDByUsernamePassword(string username, string password)
		{
			int id = Settings.Current.NullIntID;
			if(username == null || password == null)
				return id;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id, password FROM {0} WHERE username = @username AND accountStatus = @accountStatus AND isGuest = 0",
							Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@username", username.Trim());
						command.Parameters.Add("@accountStatus", (int)UserAccountStatus.Approved);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
							{
								if(IsPasswordHashValid(password, Convert.ToString(reader["password"])))
									id = Convert.ToInt32(reader["id"]);
							}
						}
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			return id;
		}

		#endregion

		#region Sign in

		/// <summary>
		/// Records that the user has just signed in.
		/// </summary>
		public void SetLoggedInNow()
		{
			DateTime now = DateTime.UtcNow;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("UPDATE {0} SET lastLoggedIn = @lastLoggedIn WHERE id = @id", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@lastLoggedIn", now);
						command.Parameters.Add("@id", _id);
						command.ExecuteNonQuery();
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			_lastLoggedIn = now;
		}

		#endregion

		#region Data access

		protected override void LoadFromReader(IDataReader reader)
		{
			_id = Convert.ToInt32(reader["id"]);
			_username = Convert.ToString(reader["username"]);
			_password = null;
			_passwordHash = Convert.ToString(reader["password"]);
			_email = Convert.ToString(reader["email"]);
			_created = Convert.ToDateTime(reader["created"]);
			_lastLoggedIn = Convert.ToDateTime(reader["lastLoggedIn"]);
			_accountStatus = (UserAccountStatus)Convert.ToInt32(reader["accountStatus"]);
			_isGuest = Convert.ToBoolean(reader["isGuest"]);
			_isRoot = Convert.ToBoolean(reader["isRoot"]);
			_dateFormat = Convert.ToString(reader["dateFormat"]);
			_timeFormat = Convert.ToString(reader["timeFormat"]);
			_timeZoneID = Convert.ToInt32(reader["timeZoneID"]);
			// The constructor's empty values broke these rules; the stored values stand.
			BrokenRules.Assert("Username", null, "Username", false);
			BrokenRules.Assert("Password", null, "Password", false);
			BrokenRules.Assert("Email", null, "Email", false);
		}

		protected override void Load(object criteria)
		{
			Criteria crit = criteria as Criteria;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT {1} FROM {0} WHERE id = @id", Settings.Current.FormatTableName(tableName), selectColumns);
						command.Parameters.Add("@id", crit.id);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							if(!reader.Read())
								throw new DataNotFoundException(GetType(), crit.id);

							LoadFromReader(reader);
						}
					}

					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT roleID FROM {0} WHERE userID = @userID", Settings.Current.FormatTableName(userRoleTableName));
						command.Parameters.Add("@userID", _id);

						ArrayList roles = new ArrayList();
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								roles.Add(Convert.ToInt32(reader["roleID"]));
						}
						_roleIDs = (int[])roles.ToArray(typeof(int));
					}

					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			_permissions = null;
			MarkOld();
		}

		private static int FindID(string where)
		{
			object id = null;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id FROM {0} WHERE {1} ORDER BY id", Settings.Current.FormatTableName(tableName), where);
						id = command.ExecuteScalar();
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			if(id == null || Convert.IsDBNull(id))
				throw new DataNotFoundException(typeof(User), where);

			return Convert.ToInt32(id);
		}

		protected override void Insert()
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT count(*) FROM {0} WHERE username = @username", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@username", _username);
						if(Convert.ToInt32(command.ExecuteScalar()) > 0)
							throw new ApplicationException(string.Format("The username \"{0}\" is already in use.", _username));
					}

					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("INSERT INTO {0} (username, password, email, created, lastLoggedIn, accountStatus, isGuest, isRoot, dateFormat, timeFormat, timeZoneID) VALUES (@username, @password, @email, @created, @lastLoggedIn, @accountStatus, @isGuest, @isRoot, @dateFormat, @timeFormat, @timeZoneID); SELECT @@IDENTITY;",
							Settings.Current.FormatTableName(tableName));
						AddParameters(command);
						command.Parameters.Add("@created", _created);
						command.Parameters.Add("@lastLoggedIn", _lastLoggedIn);
						command.Parameters.Add("@isGuest", _isGuest);
						command.Parameters.Add("@isRoot", _isRoot);

						_id = Convert.ToInt32(command.ExecuteScalar());
					}

					SaveRoles(tx);
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			// Every new user gets the default profile the forum reads its posts and the member list from.
			UserProfile.LoadForUser(_id);
			MarkOld();
		}

		protected override void Update()
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("UPDATE {0} SET username = @username, password = @password, email = @email, accountStatus = @accountStatus, dateFormat = @dateFormat, timeFormat = @timeFormat, timeZoneID = @timeZoneID WHERE id = @id",
							Settings.Current.FormatTableName(tableName));
						AddParameters(command);
						command.Parameters.Add("@id", _id);
						command.ExecuteNonQuery();
					}

					SaveRoles(tx);
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			MarkOld();
		}

		private void AddParameters(SqlCommand command)
		{
			command.Parameters.Add("@username", _username);
			command.Parameters.Add("@password", _passwordHash);
			command.Parameters.Add("@email", _email);
			command.Parameters.Add("@accountStatus", (int)_accountStatus);
			command.Parameters.Add("@dateFormat", _dateFormat);
			command.Parameters.Add("@timeFormat", _timeFormat);
			command.Parameters.Add("@timeZoneID", _timeZoneID);
		}

		private void SaveRoles(SqlTransaction tx)
		{
			using(SqlCommand command = tx.Connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText = string.Format("DELETE FROM {0} WHERE userID = @userID", Settings.Current.FormatTableName(userRoleTableName));
				command.Parameters.Add("@userID", _id);
				command.ExecuteNonQuery();
			}

			foreach(int roleID in _roleIDs)
			{
				using(SqlCommand command = tx.Connection.CreateCommand())
				{
					command.Transaction = tx;
					command.CommandText = string.Format("INSERT INTO {0} (userID, roleID) VALUES (@userID, @roleID)", Settings.Current.FormatTableName(userRoleTableName));
					command.Parameters.Add("@userID", _id);
					command.Parameters.Add("@roleID", roleID);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Deletes a user with their roles and profile; the events share the transaction.
		/// </summary>
		/// <param name="id">The id of the user.</param>
		public static void Delete(int id)
		{
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					ComponentCoordinator.Coordinator.TriggerEvent(BeforeDeleteEvent, typeof(User), new DataEventArgs(id, tx));

					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("DELETE FROM {0} WHERE userID = @id; DELETE FROM {1} WHERE userID = @id; DELETE FROM {2} WHERE id = @id",
							Settings.Current.FormatTableName(userRoleTableName), Settings.Current.FormatTableName(UserProfile.tableName), Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@id", id);
						command.ExecuteNonQuery();
					}

					ComponentCoordinator.Coordinator.TriggerEvent(AfterDeleteEvent, typeof(User), new DataEventArgs(id, tx));

					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}
		}

		#endregion

		#region Lists

		/// <summary>
		/// Gets a page of all users, ordered by username.
		/// </summary>
		/// <param name="currentPage">Zero based page.</param>
		/// <param name="pageSize">Size of a page.</param>
		/// <param name="totalCount">Number of users in all pages.</param>
		public static UserCollection GetPagedList(int currentPage, int pageSize, out int totalCount)
		{
			return GetPagedList(UserAccountStatus.Unset, currentPage, pageSize, out totalCount);
		}

		/// <summary>
		/// Gets a page of the users with the given account status (all for <c>Unset</c>), ordered by
		/// username.
		/// </summary>
		/// <param name="status">The account status, or <c>Unset</c> for all.</param>
		/// <param name="currentPage">Zero based page.</param>
		/// <param name="pageSize">Size of a page.</param>
		/// <param name="totalCount">Number of users in all pages.</param>
		public static UserCollection GetPagedList(UserAccountStatus status, int currentPage, int pageSize, out int totalCount)
		{
			UserCollection list = new UserCollection();
			string table = Settings.Current.FormatTableName(tableName);

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						SqlParameter totalCountParam = new SqlParameter("@totalCount", SqlDbType.Int);
						totalCountParam.Direction = ParameterDirection.Output;
						command.Parameters.Add(totalCountParam);
						command.Parameters.Add("@pageSize", pageSize);
						command.Parameters.Add("@currentPage", currentPage);
						command.Parameters.Add("@accountStatus", (int)status);

						command.CommandText = "DECLARE @PageLowerBound INT; DECLARE @PageUpperBound INT; SET @PageLowerBound = @pageSize * @currentPage; SET @PageUpperBound = @pageSize - 1 + @PageLowerBound;";
						command.CommandText += "CREATE TABLE #tempUserTable ( IndexId int IDENTITY (0, 1) NOT NULL, UserID int );";
						command.CommandText += string.Format("INSERT INTO #tempUserTable (UserID) SELECT u.id FROM {0} u {1} ORDER BY u.username;", table,
							status == UserAccountStatus.Unset ? string.Empty : "WHERE u.accountStatus = @accountStatus");
						command.CommandText += "SELECT @totalCount = @@ROWCOUNT;";
						command.CommandText += string.Format("SELECT u.id, u.username, u.email, u.isGuest, u.isRoot, u.lastLoggedIn FROM {0} u, #tempUserTable p WHERE u.id = p.UserID AND p.IndexId >= @PageLowerBound AND p.IndexId <= @PageUpperBound ORDER BY p.IndexId", table);

						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								list.Add(new ReadOnlyUser(reader));
						}

						totalCount = Convert.ToInt32(totalCountParam.Value);
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			return list;
		}

		#endregion

		#region Default users

		/// <summary>
		/// Creates the users in an XML document of the shape <see cref="ExportDefaultUsers"/> writes.
		/// </summary>
		/// <remarks>
		/// The document (XmlSerializer of <see cref="UserProxy"/>[] with the root <c>DefaultUsers</c>):
		/// <code>
		/// &lt;DefaultUsers&gt;
		///   &lt;UserProxy&gt;
		///     &lt;Username&gt;admin&lt;/Username&gt;
		///     &lt;Password&gt;clear text&lt;/Password&gt;        (or &lt;PasswordHash&gt; as exported)
		///     &lt;Email&gt;admin@example.com&lt;/Email&gt;
		///     &lt;IsRoot&gt;true&lt;/IsRoot&gt;                 (optional, default false)
		///     &lt;IsGuest&gt;false&lt;/IsGuest&gt;              (optional, default false; a guest needs no password or email)
		///     &lt;Roles&gt;&lt;Role&gt;Administrators&lt;/Role&gt;&lt;/Roles&gt;  (role names, imported before)
		///   &lt;/UserProxy&gt;
		/// &lt;/DefaultUsers&gt;
		/// </code>
		/// Users are approved.  A user whose username exists already is skipped.  Roles not found are ignored.
		/// </remarks>
		/// <param name="input">The XML.</param>
		public static void ImportDefaultUsers(TextReader input)
		{
			XmlSerializer s = new XmlSerializer(typeof(UserProxy[]), new XmlRootAttribute("DefaultUsers"));
			UserProxy[] proxies = (UserProxy[])s.Deserialize(input);

			Hashtable roles = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach(Role.ReadOnlyRole role in Role.LoadAll())
				roles[role.Name] = role.ID;

			foreach(UserProxy proxy in proxies)
			{
				User user = new User();
				user._isGuest = proxy.IsGuest;
				user._isRoot = proxy.IsRoot;
				user.Username = proxy.Username;
				if(proxy.PasswordHash != null && proxy.PasswordHash.Length > 0)
				{
					user._passwordHash = proxy.PasswordHash;
					user.BrokenRules.Assert("Password", null, "Password", false);
				}
				else
				{
					user.Password = proxy.Password;
				}
				user.Email = proxy.Email;

				ArrayList roleIDs = new ArrayList();
				if(proxy.Roles != null)
				{
					foreach(string name in proxy.Roles)
					{
						if(roles.ContainsKey(name))
							roleIDs.Add(roles[name]);
					}
				}
				user.RoleIDs = (int[])roleIDs.ToArray(typeof(int));

				if(!user.IsValid)
				{
					foreach(ComponentRules.BrokenRule rule in user.BrokenRules)
						throw new ApplicationException(rule.Description);
				}

				if(FindIDByUsername(user.Username) != Settings.Current.NullIntID)
					continue;

				user.Save();
			}
		}

		/// <summary>
		/// Writes the root and guest users in the shape <see cref="ImportDefaultUsers"/> reads (with
		/// <c>PasswordHash</c> in place of <c>Password</c>).
		/// </summary>
		/// <param name="output">Stream the XML is written to.</param>
		public static void ExportDefaultUsers(Stream output)
		{
			ArrayList proxies = new ArrayList();
			Hashtable roleNames = new Hashtable();
			foreach(Role.ReadOnlyRole role in Role.LoadAll())
				roleNames[role.ID] = role.Name;

			ArrayList ids = new ArrayList();
			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id FROM {0} WHERE isRoot = 1 OR isGuest = 1 ORDER BY id", Settings.Current.FormatTableName(tableName));
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								ids.Add(Convert.ToInt32(reader["id"]));
						}
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			foreach(int id in ids)
			{
				User user = LoadUser(id);
				UserProxy proxy = new UserProxy();
				proxy.Username = user._username;
				proxy.PasswordHash = user._passwordHash;
				proxy.Email = user._email;
				proxy.IsRoot = user._isRoot;
				proxy.IsGuest = user._isGuest;

				ArrayList names = new ArrayList();
				foreach(int roleID in user._roleIDs)
				{
					if(roleNames.ContainsKey(roleID))
						names.Add(roleNames[roleID]);
				}
				proxy.Roles = (string[])names.ToArray(typeof(string));
				proxies.Add(proxy);
			}

			XmlSerializer s = new XmlSerializer(typeof(UserProxy[]), new XmlRootAttribute("DefaultUsers"));
			s.Serialize(output, (UserProxy[])proxies.ToArray(typeof(UserProxy)));
		}

		private static int FindIDByUsername(string username)
		{
			object id = null;

			using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
			{
				conn.Open();
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = conn.CreateCommand())
					{
						command.Transaction = tx;
						command.CommandText = string.Format("SELECT id FROM {0} WHERE username = @username", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@username", username);
						id = command.ExecuteScalar();
					}
					tx.Commit();
				}
				catch
				{
					tx.Rollback();
					throw;
				}
			}

			if(id == null || Convert.IsDBNull(id))
				return Settings.Current.NullIntID;

			return Convert.ToInt32(id);
		}

		/// <summary>
		/// A user as written to and read from DefaultUsers.xml.
		/// </summary>
		public class UserProxy
		{
			public string Username;
			public string Password;
			public string PasswordHash;
			public string Email;
			[System.ComponentModel.DefaultValue(false)]
			public bool IsRoot;
			[System.ComponentModel.DefaultValue(false)]
			public bool IsGuest;
			[XmlArrayItem("Role")]
			public string[] Roles;
		}

		#endregion

		#region Support classes

		[Serializable]
		private class Criteria
		{
			public int id;
			public string username;

			public Criteria(int id, string username)
			{
				this.id = id;
				this.username = username;
			}
		}

		/// <summary>
		/// A read only row of a user.
		/// </summary>
		[Serializable]
		public class ReadOnlyUser : ReadOnlyDataList
		{
			/// <summary>
			/// Loads the user with the given id.
			/// </summary>
			/// <exception cref="DataNotFoundException">No such user.</exception>
			public ReadOnlyUser(int userID)
			{
				using(SqlConnection conn = new SqlConnection(Settings.Current.DBConnection))
				{
					conn.Open();
					SqlTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
					try
					{
						using(SqlCommand command = conn.CreateCommand())
						{
							command.Transaction = tx;
							command.CommandText = string.Format("SELECT id, username, email, isGuest, isRoot, lastLoggedIn FROM {0} WHERE id = @id", Settings.Current.FormatTableName(tableName));
							command.Parameters.Add("@id", userID);

							using(SqlDataReader reader = command.ExecuteReader())
							{
								if(!reader.Read())
									throw new DataNotFoundException(typeof(User), userID);

								LoadFromReader(reader);
							}
						}
						tx.Commit();
					}
					catch
					{
						tx.Rollback();
						throw;
					}
				}
			}

			/// <summary>
			/// Reads the current row of a reader with the columns id, username, email, isGuest, isRoot and
			/// lastLoggedIn.
			/// </summary>
			public ReadOnlyUser(IDataReader reader)
			{
				LoadFromReader(reader);
			}

			protected override string[] DataKeys
			{
				get
				{
					return new string[] { "id", "username", "email", "isGuest", "isRoot", "lastLoggedIn" };
				}
			}

			public int ID { get { return Convert.ToInt32(InnerDictionary["id"]); } }
			public string Username { get { return Convert.ToString(InnerDictionary["username"]); } }
			public string Email { get { return Convert.ToString(InnerDictionary["email"]); } }
			public bool IsGuest { get { return Convert.ToBoolean(InnerDictionary["isGuest"]); } }
			public bool IsRoot { get { return Convert.ToBoolean(InnerDictionary["isRoot"]); } }
			public DateTime LastLoggedIn { get { return Convert.ToDateTime(InnerDictionary["lastLoggedIn"]); } }
		}

		/// <summary>
		/// A list of <see cref="ReadOnlyUser"/> rows.
		/// </summary>
		[Serializable]
		public class UserCollection : ComponentCollectionBase
		{
			public void Add(ReadOnlyUser user)
			{
				InnerList.Add(user);
			}

			public ReadOnlyUser this[int index]
			{
				get { return InnerList[index] as ReadOnlyUser; }
			}

			public ReadOnlyUser FindByID(int id)
			{
				foreach(ReadOnlyUser user in InnerList)
				{
					if(user.ID == id)
						return user;
				}

				return null;
			}
		}

		#endregion
	}
}
