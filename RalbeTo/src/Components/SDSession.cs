/*
 * Finds or creates a visit-session row for the current user and client address, and lists the
 * users with recent sessions. GetSessionID runs two SQL batches in one transaction on one
 * connection. The first resolves the address to an IP-table id, inserting the address if it is
 * new, and looks for a session started within the window. Only when no session is found does the
 * second batch insert a session row with request details. Both methods roll back and rethrow on
 * any failure.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using RalbeTo.Security;
using RalbeTo.Core;

namespace RalbeTo.Components
{
	internal class SDSession : ComponentBase
	{
		// Instance abilities
		public const string tableName = "sdUserSession";

		private SDSession()
		{
		}

		public static int GetSessionID(int sessionLength)
		{
			int sessionID = Settings.Current.NullIntID;
			int ipID = Settings.Current.NullIntID;
			using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				// Both batches share this transaction, so the IP insert and the session insert
				// commit or roll back together.
				SqlTransaction trans = connection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
				try
				{
					using(SqlCommand command = connection.CreateCommand())
					{
						command.Transaction = trans;
						// @ipID serves both as a batch variable and as an output parameter. The
						// only statement that returns rows is the last SELECT, so ExecuteScalar
						// yields its first session id, or null when no session in the window
						// matches.
						command.CommandText = string.Format("SELECT @ipID = id from {0} where {0}.ip = @ip; if (@ipID is NULL) begin insert into {0} (ip) values(@ip); select @ipID = @@identity; end; Select id from {1} where userID = @userID and ipID = @ipID and started >= @created", Settings.Current.FormatTableName("IP"), Settings.Current.FormatTableName(tableName));
						SqlParameter paramOut = new SqlParameter("@ipID", System.Data.SqlDbType.Int);
						paramOut.Direction = System.Data.ParameterDirection.Output;
						command.Parameters.Add(paramOut);
						command.Parameters.Add("@userID", User.CurrentUser.ID);
						command.Parameters.Add("@ip", IP.CurrentIP);
						// The window is measured back from now in UTC: with sessionLength 20,
						// sessions started at or after UtcNow minus 20 minutes count.
						command.Parameters.Add("@created", DateTime.UtcNow.AddMinutes(-sessionLength));
					
						object retSession = command.ExecuteScalar();
						if(retSession != null)
						{
							sessionID = System.Convert.ToInt32(retSession);
						}
						else
						{
							// The output parameter is read only on the no-session path, where the
							// new session needs the address id; when a session is found, ipID
							// stays NullIntID.
							ipID = System.Convert.ToInt32(paramOut.Value);
						}
					}

					if(sessionID == Settings.Current.NullIntID)
					{
						using(SqlCommand command = connection.CreateCommand())
						{
							command.Transaction = trans;
							string agent = null;
							string refer = null;
							string sPage = null;
							if(HttpContext.Current != null)
							{
								if(HttpContext.Current.Request.UserAgent != null)
									agent = HttpContext.Current.Request.UserAgent;
							
								if(HttpContext.Current.Request.UrlReferrer != null)
									refer = HttpContext.Current.Request.UrlReferrer.ToString();

								if(HttpContext.Current.Request.Url != null)
									sPage = HttpContext.Current.Request.Url.ToString();
							}
							// Agent, referrer and start page are cut to 256, 1024 and 1024
							// characters, and absent values are sent as DBNull.
							if(agent != null && agent.Length > 256)
								agent = agent.Substring(0, 256);
						
							if(refer != null && refer.Length > 1024)
								refer = refer.Substring(0, 1024);

							if(sPage != null && sPage.Length > 1024)
								sPage = sPage.Substring(0, 1024);

							command.CommandText = string.Format("Insert into {0} (userID, ipID, started, agent, referrer, startpage) VALUES (@userID, @ipID, @started, @agent, @referrer, @startpage); SELECT @@IDENTITY;", Settings.Current.FormatTableName(tableName));
							command.Parameters.Add("@userID", User.CurrentUser.ID);
							command.Parameters.Add("@ipID", ipID);
							command.Parameters.Add("@started", DateTime.UtcNow);
							command.Parameters.Add("@agent", (agent != null ? (object)agent : System.DBNull.Value));
							command.Parameters.Add("@referrer", (refer != null ? (object)refer : System.DBNull.Value));
							command.Parameters.Add("@startpage", (sPage != null ? (object)sPage : System.DBNull.Value));
							// The batch's trailing SELECT returns the new row's identity, which
							// becomes the method's result.
							sessionID = System.Convert.ToInt32(command.ExecuteScalar());
						}
					}
					trans.Commit();
				}
				catch
				{
					trans.Rollback();
					throw;
				}
			}
			return sessionID;
		}

		/// <summary>
		/// The users of the sessions started within the last sessionLength minutes, one entry per
		/// user and IP (so the guest user appears once for each address).
		/// </summary>
		public static int[] GetActiveUserIDs(int sessionLength)
		{
			System.Collections.ArrayList ids = new System.Collections.ArrayList();
			using(SqlConnection connection = new SqlConnection(Settings.Current.DBConnection))
			{
				connection.Open();
				SqlTransaction trans = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand command = connection.CreateCommand())
					{
						command.Transaction = trans;
						command.CommandText = string.Format("SELECT DISTINCT userID, ipID FROM {0} WHERE started >= @created", Settings.Current.FormatTableName(tableName));
						command.Parameters.Add("@created", DateTime.UtcNow.AddMinutes(-sessionLength));
						using(SqlDataReader reader = command.ExecuteReader())
						{
							while(reader.Read())
								ids.Add(System.Convert.ToInt32(reader["userID"]));
						}
					}
					trans.Commit();
				}
				catch
				{
					trans.Rollback();
					throw;
				}
			}
			// ArrayList.ToArray with typeof(int) builds an int[], and no recent sessions gives an
			// empty array.
			return (int[])ids.ToArray(typeof(int));
		}
	}
}
