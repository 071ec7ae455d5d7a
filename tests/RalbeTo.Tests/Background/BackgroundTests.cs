/*
 * Runs the background timers against a new, freshly deployed database: the constructor deploys the
 * schema, points Settings at it and creates the timers, and Dispose removes the timers and clears
 * the connection. Each test stores rows, fires one timer by name, then polls the database until
 * the expected change appears. The e-mail test uses a small SMTP listener on a loopback address
 * that accepts every message but refuses recipients at one domain.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalbeTo.Components;
using RalbeTo.Components.Deployment;
using RalbeTo.Components.PersistanceLayer;
using RalbeTo.Core.Settings;
using RalbeTo.Forums.Components;
using RalbeTo.Tests.Web;
using Xunit;

namespace RalbeTo.Tests.Background
{
	/// <summary>
	/// The timers ForumModule starts through ComponentCoordinator.CreateTimers, each fired once by its name.
	/// </summary>
	[Collection("Database")]
	public class BackgroundTests : IDisposable
	{
		public BackgroundTests(SqlServerFixture db)
		{
			DeploymentContext deployment = new DeploymentContext();
			deployment.DBConnection = db.NewDatabase();
			// The schema is deployed before the connection is set, and the timers are created only
			// after that, so they work against the new database.
			new DBDeployment().Execute(deployment);
			Settings.Current.SetDBConnection(deployment.DBConnection);
			ComponentCoordinator.Coordinator.CreateTimers();
		}

		public void Dispose()
		{
			ComponentCoordinator.Coordinator.DisposeTimers();
			Settings.Current.ClearDBConnection();
		}

		private static void Fire(string timer)
		{
			// A due time of 0 and an infinite period run the timer's callback once, right away,
			// with no repeat.
			ComponentCoordinator.Coordinator.GetTimer(timer).Change(0, Timeout.Infinite);
		}

		private static object Scalar(string sql, string table)
		{
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection))
			{
				cn.Open();
				// {0} in the query is replaced by the formatted table name; for example "select
				// count(*) from {0}" with "Email".
				return new SqlCommand(string.Format(sql, Settings.Current.FormatTableName(table)), cn).ExecuteScalar();
			}
		}

		private static void Await(Func<bool> done)
		{
			// Checks up to 100 times, 100 ms apart (about ten seconds), then asserts the condition
			// once more so a timeout fails the test.
			for (int i = 0; i < 100 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		/// <summary>Enough of an SMTP server: takes every message, refuses recipients at refused.example.</summary>
		private class SmtpListener : IDisposable
		{
			public readonly StringBuilder Received = new StringBuilder();
			public readonly string Address;
			private readonly TcpListener listener;

			public SmtpListener()
			{
				// SmtpMail always uses port 25, so a loopback address of its own keeps it apart from a running server
				Address = "127.0.0." + new Random().Next(2, 250);
				listener = new TcpListener(IPAddress.Parse(Address), 25);
				listener.Start();
				new Thread(Serve) { IsBackground = true }.Start();
			}

			private void Serve()
			{
				try
				{
					while (true)
					{
						// Stop makes AcceptTcpClient throw a SocketException, which ends this
						// loop.
						TcpClient client = listener.AcceptTcpClient();
						new Thread(() => Talk(client)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException)
				{
				}
			}

			// a client that gives up after an error may leave its connection open, so each one is served on its own
			private void Talk(TcpClient client)
			{
				using (client)
				{
					StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
					StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
					writer.WriteLine("220 test");
					string line;
					// Every command gets 250 except RCPT for refused.example, which gets 550;
					// after DATA, lines up to the lone "." are recorded and the 250 then accepts
					// the message.
					while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
					{
						if (line.StartsWith("DATA"))
						{
							writer.WriteLine("354 go on");
							while ((line = reader.ReadLine()) != null && line != ".")
								lock (Received) Received.AppendLine(line);
						}
						writer.WriteLine(line != null && line.StartsWith("RCPT") && line.Contains("refused.example") ? "550 no such user" : "250 ok");
					}
					writer.WriteLine("221 bye");
				}
			}

			public void Dispose()
			{
				listener.Stop();
			}
		}

		private static int Queue(string to, string subject)
		{
			Email mail = Email.NewEmail();
			mail.From = "forum@example.com";
			mail.To = new string[] { to };
			mail.Subject = subject;
			mail.Body = "Hello";
			mail.Save();
			return mail.ID;
		}

		[Fact]
		public void TheEmailQueueSendsMailAndDropsMailThatKeepsFailing()
		{
			using (SmtpListener smtp = new SmtpListener())
			{
				Settings.Current.SetValue(CoreSettingsProvider.SmtpServerKey, smtp.Address);
				// With a maximum of two attempts, the refused message survives the first run and
				// is dropped on the second.
				Settings.Current.SetValue(CoreSettingsProvider.MaxEmailAttemptsKey, "2");
				int sent = Queue("alice@example.com", "Welcome");
				int refused = Queue("nobody@refused.example", "Lost");

				Fire("Email_Queue");
				// After the first run only the refused message remains, with one attempt counted
				// and the row unlocked.
				Await(() => Convert.ToInt32(Scalar("select count(*) from {0} where attemptstosend = 1 and locked = 0", "Email")) == 1
					&& Convert.ToInt32(Scalar("select count(*) from {0}", "Email")) == 1);
				Assert.Contains("Subject: Welcome", smtp.Received.ToString());
				Assert.Equal(refused, Convert.ToInt32(Scalar("select id from {0}", "Email")));

				// the second failure is the last attempt
				Fire("Email_Queue");
				Await(() => Convert.ToInt32(Scalar("select count(*) from {0}", "Email")) == 0);
				Assert.DoesNotContain("Subject: Lost", smtp.Received.ToString());
			}
		}

		[Fact]
		public void TheCleanUpRemovesOldAttachmentsThatNoMessageTook()
		{
			Settings.Current.SetValue(CoreSettingsProvider.KeepUnlinkedAttachmentsKey, "60");
			Attachment old = null, fresh = null;
			// The attachments are created inside a request after Context.Init has run.
			FakeRequest.Run("post.aspx", "", null, delegate
			{
				Context.Init();
				old = NewAttachment();
				fresh = NewAttachment();
			});
			using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection))
			{
				cn.Open();
				SqlCommand cm = new SqlCommand(string.Format("update {0} set created = @created where id = @id", Settings.Current.FormatTableName(Attachment.tableName)), cn);
				// Only the old attachment is dated two hours back, so only it falls outside the 60
				// kept; the fresh one survives the cleanup.
				cm.Parameters.AddWithValue("@created", DateTime.UtcNow.AddHours(-2));
				cm.Parameters.AddWithValue("@id", old.ID);
				cm.ExecuteNonQuery();
			}

			Fire("DeadLetter_AttachmentCleanup");
			Await(() => Convert.ToInt32(Scalar("select count(*) from {0}", Attachment.tableName)) == 1);
			Assert.Equal(fresh.ID, Attachment.Load(fresh.ID).ID);
		}

		internal static Attachment NewAttachment()
		{
			Attachment a = Attachment.NewAttachment();
			a.Filename = "notes.txt";
			a.ContentType = "text/plain";
			a.Content = Encoding.ASCII.GetBytes("some notes");
			// FileSize comes from the content, here 10 bytes for "some notes".
			a.FileSize = a.Content.Length;
			a.Save();
			return a;
		}
	}
}
