/*
 * Builds the whole schema in an empty SQL Server database from one array of table names and column
 * definitions. Execute first turns on snapshot isolation for the database outside any transaction.
 * It then issues one CREATE TABLE per row inside a single Serializable transaction, so on the
 * first failure every table made so far is rolled back and the error is rethrown. Table names go
 * through FormatTableName with the context's format, the same way the components format them at
 * run time, so the names created here are the ones their queries use. Column definitions are
 * pasted into the statements exactly as written.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using RalbeTo.Components.Deployment;

namespace RalbeTo.Components.PersistanceLayer
{
	/// <summary>
	/// Creates the database tables of the library and the forums in an empty database.
	/// </summary>
	public class DBDeployment : DeploymentBase
	{
		#region Tables

		/// <summary>
		/// Logical table name and column definitions of every table; the name is passed through
		/// the context's table name format before use.
		/// </summary>
		private static readonly string[,] tables = new string[,]
		{
			{ "Settings", "id uniqueidentifier NOT NULL PRIMARY KEY, settingsValue ntext NULL" },
			{ "IP", "id int IDENTITY(1,1) PRIMARY KEY, ip nvarchar(64) NOT NULL" },
			{ "sdUserSession", "id int IDENTITY(1,1) PRIMARY KEY, userID int NOT NULL, ipID int NOT NULL, started datetime NOT NULL, agent nvarchar(256) NULL, referrer nvarchar(1024) NULL, startpage nvarchar(1024) NULL" },
			{ "Image", "id int IDENTITY(1,1) PRIMARY KEY, filename nvarchar(256) NOT NULL, extension nvarchar(256) NOT NULL, contentType nvarchar(64) NOT NULL, created datetime NOT NULL, filesize bigint NOT NULL, content image NOT NULL, userID int NOT NULL, ipID int NOT NULL" },
			// Avatar.imageID has no foreign key: Avatar.Delete removes the image before the avatar.
			{ "Avatar", "id int IDENTITY(1,1) PRIMARY KEY, imageID int NOT NULL, isLibraryItem bit NOT NULL" },
			// The insert leaves out locked, so it must default to 0 for the queue to pick the row up.
			{ "Email", "id int IDENTITY(1,1) PRIMARY KEY, created datetime NOT NULL, sender nvarchar(128) NOT NULL, recipients ntext NOT NULL, cc ntext NULL, bcc ntext NULL, subject nvarchar(512) NOT NULL, body ntext NOT NULL, priority int NOT NULL, bodyformat int NOT NULL, attemptstosend int NOT NULL, locked bit NOT NULL DEFAULT 0" },
			{ "Exception", "id int IDENTITY(1,1) PRIMARY KEY, Occurred datetime NOT NULL, LinkedAssemblies ntext NULL, ExceptionType nvarchar(512) NULL, ExceptionMessage ntext NULL, CurrentStackTrace ntext NULL, StackTrace ntext NULL, Source nvarchar(512) NULL, Site nvarchar(512) NULL, IP nvarchar(64) NULL, UserAgent ntext NULL, HttpReferrer ntext NULL, HttpVerb nvarchar(16) NULL, HttpUrl ntext NULL" },
			{ "Attachment", "id int IDENTITY(1,1) PRIMARY KEY, filename nvarchar(256) NOT NULL, messageID int NULL, extension nvarchar(256) NOT NULL, contentType nvarchar(64) NOT NULL, fileSize int NOT NULL, created datetime NOT NULL, content image NOT NULL" },
			{ "BannedExtensions", "id int IDENTITY(1,1) PRIMARY KEY, extension nvarchar(16) NOT NULL" },
			{ "SearchIndex", "messageID int NOT NULL, word nvarchar(64) NOT NULL, occurence int NOT NULL, score float NOT NULL" },
			{ "EmailTemplate", "id int IDENTITY(1,1) PRIMARY KEY, uniqueID uniqueidentifier NOT NULL, name nvarchar(256) NOT NULL, subject nvarchar(512) NOT NULL, body ntext NOT NULL" },

			// Users, roles and permissions.
			{ "sdUser", "id int IDENTITY(1,1) PRIMARY KEY, username nvarchar(64) NOT NULL, password nvarchar(128) NOT NULL, email nvarchar(128) NOT NULL, created datetime NOT NULL, lastLoggedIn datetime NOT NULL, accountStatus int NOT NULL, isGuest bit NOT NULL, isRoot bit NOT NULL, dateFormat nvarchar(32) NOT NULL, timeFormat nvarchar(32) NOT NULL, timeZoneID int NOT NULL" },
			{ "sdUserProfile", "userID int NOT NULL PRIMARY KEY, avatarID int NULL, forumPosts int NOT NULL, avatarApproved bit NOT NULL, enableAvatar bit NOT NULL, displayInMembersList bit NOT NULL, gender int NOT NULL, sortOrder int NOT NULL, alias nvarchar(256) NULL, publicemail nvarchar(256) NULL, location nvarchar(256) NULL, occupation nvarchar(256) NULL, interests nvarchar(1024) NULL, webaddress nvarchar(256) NULL, blog nvarchar(256) NULL, msnim nvarchar(256) NULL, aolim nvarchar(256) NULL, yahooim nvarchar(256) NULL, icq nvarchar(256) NULL" },
			{ "sdRole", "id int IDENTITY(1,1) PRIMARY KEY, name nvarchar(64) NOT NULL" },
			{ "sdPermission", "id uniqueidentifier NOT NULL PRIMARY KEY, name nvarchar(128) NOT NULL, description nvarchar(512) NULL" },
			{ "sdUserRole", "userID int NOT NULL, roleID int NOT NULL, PRIMARY KEY (userID, roleID)" },
			{ "sdRolePermission", "roleID int NOT NULL, permissionID uniqueidentifier NOT NULL, PRIMARY KEY (roleID, permissionID)" },
			{ "BannedEmails", "id int IDENTITY(1,1) PRIMARY KEY, email nvarchar(128) NOT NULL" },
			{ "BannedIPs", "id int IDENTITY(1,1) PRIMARY KEY, ip nvarchar(64) NOT NULL" },
			{ "BannedUsernames", "id int IDENTITY(1,1) PRIMARY KEY, name nvarchar(64) NOT NULL" },

			// The forums.
			{ "Category", "id int IDENTITY(1,1) PRIMARY KEY, name nvarchar(256) NOT NULL, description nvarchar(1024) NOT NULL, sortOrder int NOT NULL, created datetime NOT NULL" },
			{ "Forum", "id int IDENTITY(1,1) PRIMARY KEY, categoryID int NOT NULL, name nvarchar(256) NOT NULL, description nvarchar(1024) NOT NULL, sortOrder int NOT NULL, created datetime NOT NULL" },
			{ "Topic", "id int IDENTITY(1,1) PRIMARY KEY, forumID int NOT NULL, userID int NOT NULL, subject nvarchar(256) NOT NULL, topicType smallint NOT NULL, topicLocked bit NOT NULL, replies int NOT NULL, views int NOT NULL, created datetime NOT NULL, lastPosted datetime NOT NULL, lastMessageID int NULL" },
			// Private messages have no topic or forum.
			{ "Message", "id int IDENTITY(1,1) PRIMARY KEY, topicID int NULL, forumID int NULL, userID int NOT NULL, subject nvarchar(256) NOT NULL, body ntext NOT NULL, created datetime NOT NULL, updated datetime NOT NULL, isApproved bit NOT NULL, isPrivate bit NOT NULL, isTopic bit NOT NULL, ipID int NOT NULL" },
			{ "TopicWatched", "topicID int NOT NULL, userID int NOT NULL, PRIMARY KEY (topicID, userID)" },
			{ "TopicRead", "topicID int NOT NULL, userID int NOT NULL, lastRead datetime NOT NULL, PRIMARY KEY (topicID, userID)" },
			{ "PrivateMessage", "id int IDENTITY(1,1) PRIMARY KEY, messageID int NOT NULL, userID int NOT NULL, draft bit NOT NULL, updated datetime NOT NULL, deleted bit NOT NULL" },
			{ "PrivateMessageRecipient", "privateMessageID int NOT NULL, userID int NOT NULL, isRead bit NOT NULL, flagged bit NOT NULL, archived bit NOT NULL, deleted bit NOT NULL, PRIMARY KEY (privateMessageID, userID)" },
			// forumID is null in a role's default permission.
			{ "ForumPermission", "id int IDENTITY(1,1) PRIMARY KEY, roleID int NOT NULL, forumID int NULL, canView bit NOT NULL, canRead bit NOT NULL, canPost bit NOT NULL, canReply bit NOT NULL, canAttach bit NOT NULL, canEdit bit NOT NULL, canDelete bit NOT NULL, canSticky bit NOT NULL, canAnnounce bit NOT NULL, canCreatePoll bit NOT NULL, canDeletePoll bit NOT NULL, canVote bit NOT NULL, canModerate bit NOT NULL, canEditOthers bit NOT NULL" },
			{ "BannedWords", "id int IDENTITY(1,1) PRIMARY KEY, word nvarchar(64) NOT NULL, replacement nvarchar(64) NOT NULL" },
			{ "Poll", "id int IDENTITY(1,1) PRIMARY KEY, topicID int NOT NULL, question nvarchar(256) NOT NULL" },
			{ "PollOption", "id int IDENTITY(1,1) PRIMARY KEY, pollID int NOT NULL, optionText ntext NOT NULL, sortOrder int NOT NULL" },
			{ "PollVote", "pollID int NOT NULL, optionID int NOT NULL, userID int NOT NULL, PRIMARY KEY (pollID, userID)" },
		};

		#endregion

		/// <summary>
		/// Keeps no state; everything Execute needs comes from the context and the static tables
		/// array.
		/// </summary>
		public DBDeployment()
		{
		}

		/// <summary>
		/// Creates every table in the database of the context's connection, naming them through
		/// the context's table name format; nothing is created when one of them fails.
		/// </summary>
		public override void Execute(DeploymentContext context)
		{
			// The connection is owned here and closed by the using block, whether creation
			// succeeds or fails.
			using (SqlConnection conn = new SqlConnection(context.DBConnection))
			{
				conn.Open();

				// Several components read in snapshot transactions, which the database must allow;
				// this cannot run inside a transaction.
				using (SqlCommand command = conn.CreateCommand())
				{
					// The name of the connected database is put in brackets. This setting is not
					// part of the later transaction, so it stays on even when table creation rolls
					// back.
					command.CommandText = string.Format("ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION ON", conn.Database);
					command.ExecuteNonQuery();
				}

				// Opened only after the ALTER DATABASE has finished, and each command below must
				// be given it explicitly.
				SqlTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					// GetLength(0) is the number of rows in the two-column array, and tables are
					// created in array order. No definition declares a foreign key, so that order
					// does not affect success. A table that already exists makes its CREATE TABLE
					// fail and rolls everything back.
					for (int i = 0; i < tables.GetLength(0); i++)
					{
						using (SqlCommand command = conn.CreateCommand())
						{
							// SqlClient refuses to run a command on a connection with a pending
							// local transaction unless the command carries that transaction.
							command.Transaction = tx;
							// Example: with the format "forum_{0}", the second row becomes CREATE
							// TABLE forum_IP (id int IDENTITY(1,1) PRIMARY KEY, ip nvarchar(64)
							// NOT NULL).
							command.CommandText = string.Format("CREATE TABLE {0} ({1})", FormatTableName(context.DBTableFormat, tables[i, 0]), tables[i, 1]);
							command.ExecuteNonQuery();
						}
					}
					// Reached only after every row has been created.
					tx.Commit();
				}
				catch
				{
					// Undoes every table created so far; the bare throw keeps the original
					// exception and its stack.
					tx.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Formats a table name as Settings.FormatTableName does: a null or blank format leaves
		/// the name bare.
		/// </summary>
		private static string FormatTableName(string format, string tableName)
		{
			// A null, empty or whitespace-only format returns the logical name unchanged; for
			// example, a null format and "Topic" give "Topic".
			if (format == null || format.Trim() == string.Empty)
				return tableName;

			// Otherwise the format needs a {0}: "dbo.sd_{0}" with "Topic" gives "dbo.sd_Topic". A
			// format without the placeholder returns the same text for every table, so the second
			// CREATE TABLE fails. Unbalanced braces make String.Format throw.
			return String.Format(format, tableName);
		}
	}
}
