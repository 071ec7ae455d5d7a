// Stand-in for Microsoft SQL Server (a test/run replacement, not product code): a TDS server that System.Data.SqlClient
// connects to unchanged; each database is one SQLite file in the data folder.
//   dotnet SqlServer.dll [--address 127.0.0.1] [--port 1433] [--data ./data] [--user sa] [--password ...] [--database name]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Dictionary<string, string> o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{ "address", "127.0.0.1" }, { "port", "1433" }, { "data", "data" }, { "user", "sa" }, { "password", "" }, { "database", "" }
			};
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				string key = args[i].TrimStart('-');
				if (!o.ContainsKey(key)) { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
				o[key] = args[i + 1];
			}
			Server server = new Server(o["data"], o["user"], o["password"]);
			if (o["database"].Length > 0 && !server.Exists(o["database"])) server.CreateDatabase(o["database"]);
			TcpListener listener = new TcpListener(IPAddress.Parse(o["address"]), int.Parse(o["port"], CultureInfo.InvariantCulture));
			listener.Start();
			Console.WriteLine("Listening on " + listener.LocalEndpoint);
			Console.Out.Flush();
			for (int spid = 51; ; spid++)
			{
				TcpClient client = listener.AcceptTcpClient();
				Session session = new Session(server, client, spid);
				new Thread(session.Run) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>The databases: one SQLite file each in the data folder; master lives in memory.</summary>
	public sealed class Server
	{
		public readonly string DataDir, User, Password;
		static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

		public Server(string dataDir, string user, string password)
		{
			DataDir = Path.GetFullPath(dataDir);
			Directory.CreateDirectory(DataDir);
			User = user;
			Password = password;
		}

		public IEnumerable<string> Databases()
		{
			return SystemDatabases.Concat(Directory.GetFiles(DataDir).Where(f => f.EndsWith(".db")).Select(Path.GetFileNameWithoutExtension))
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public bool Exists(string name) { return Databases().Contains(name, StringComparer.OrdinalIgnoreCase); }

		public static bool IsSystem(string name) { return SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase); }

		/// <summary>The file of a database, in the case it was created with.</summary>
		public string FileOf(string name)
		{
			string found = Databases().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			return Path.Combine(DataDir, (found ?? name) + ".db");
		}

		public string NameOf(string name) { return Databases().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name; }

		public void CreateDatabase(string name)
		{
			if (Exists(name)) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
			if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith(".")) throw new SqlError(102, "Incorrect syntax near '" + name + "'.");
			using (SqliteConnection c = new SqliteConnection("Data Source=" + Path.Combine(DataDir, name + ".db") + ";Pooling=False"))
			{
				c.Open();
				using (SqliteCommand cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA journal_mode=WAL"; cmd.ExecuteNonQuery(); }
			}
		}

		public void DropDatabase(string name)
		{
			if (!Exists(name) || IsSystem(name)) throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
			string f = FileOf(name);
			foreach (string x in new[] { f, f + "-wal", f + "-shm" }) File.Delete(x);
		}

		/// <summary>Size of a database in 8-KB pages (sysfiles.size).</summary>
		public long Pages(string name)
		{
			string f = FileOf(name);
			long bytes = File.Exists(f) ? new FileInfo(f).Length : 0;
			if (File.Exists(f + "-wal")) bytes += new FileInfo(f + "-wal").Length;
			// Estimated from the file and WAL sizes in bytes, at least one page: 100,000 bytes
			// give 12.
			return Math.Max(1, bytes / 8192);
		}
	}

	/// <summary>One client connection: the TDS conversation and its SQLite connection.</summary>
	public sealed class Session
	{
		public const int BusySeconds = 10;
		public readonly Server Server;
		public readonly int Spid;
		public SqliteConnection Conn;
		public string Database;
		public object Identity;	// @@IDENTITY: null or long
		public long RowCount;	// @@ROWCOUNT
		public Batch Batch;	// the batch running now
		readonly TcpClient client;
		readonly NetworkStream net;
		int packetSize = 4096;
		string loginDatabase, user;
		bool txOpen, txBegun;
		int txLevel;
		long txId;
		byte[] txDescriptor = new byte[8];
		readonly Dictionary<string, Tuple<long, long, bool>> identities = new Dictionary<string, Tuple<long, long, bool>>(StringComparer.OrdinalIgnoreCase);

		public Session(Server server, TcpClient client, int spid)
		{
			Server = server;
			this.client = client;
			Spid = spid;
			net = client.GetStream();
		}

		public bool InTransaction { get { return txOpen; } }

		public void Run()
		{
			try
			{
				while (true)
				{
					int type, status;
					byte[] msg = ReadMessage(out type, out status);
					if (msg == null) break;
					TdsWriter w = new TdsWriter();
					switch (type)
					{
						case 0x12: PreLogin(w); break;
						case 0x10: if (!Login(msg, w)) { w.Send(net, packetSize, Spid); return; } break;
						// The attention is only acknowledged: messages are handled one at a time,
						// so unlike SQL Server nothing running is cancelled.
						case 0x06: w.Done(0xFD, TdsWriter.DoneAttn, 0); break;
						default:
							if ((status & 0x18) != 0) Reset(w);
							if (type == 0x01) SqlBatch(msg, w);
							else if (type == 0x03) Rpc(msg, w);
							else if (type == 0x0E) TransactionManager(msg, w);
							else { w.Message(true, 4002, 16, "The incoming tabular data stream (TDS) protocol stream is incorrect.", "stand-in"); w.Done(0xFD, TdsWriter.DoneError, 0); }
							break;
					}
					w.Send(net, packetSize, Spid);
				}
			}
			catch (IOException) { }
			catch (SocketException) { }
			catch (Exception e) { Console.Error.WriteLine("session " + Spid + ": " + e); }
			finally
			{
				if (Conn != null) Conn.Dispose();
				client.Close();
			}
		}

		byte[] ReadMessage(out int type, out int status)
		{
			type = status = 0;
			MemoryStream m = new MemoryStream();
			byte[] h = new byte[8];
			for (bool first = true; ; first = false)
			{
				if (!Fill(h, 8)) return null;
				if (first) { type = h[0]; status = h[1]; }
				int len = (h[2] << 8) | h[3];
				byte[] body = new byte[len - 8];
				if (!Fill(body, body.Length)) return null;
				m.Write(body, 0, body.Length);
				if ((h[1] & 1) != 0) return m.ToArray();
			}
		}

		bool Fill(byte[] b, int n)
		{
			for (int off = 0; off < n; )
			{
				int r = net.Read(b, off, n - off);
				if (r <= 0) return false;
				off += r;
			}
			return true;
		}

		#region Login

		void PreLogin(TdsWriter w)
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
			byte[][] data = { new byte[] { 9, 0, 0x13, 0x88, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
			byte[] tokens = { 0, 1, 2, 4 };
			int off = tokens.Length * 5 + 1;
			for (int i = 0; i < tokens.Length; i++)
			{
				w.Byte(tokens[i]); w.Byte(off >> 8); w.Byte(off); w.Byte(0); w.Byte(data[i].Length);
				off += data[i].Length;
			}
			w.Byte(0xFF);
			foreach (byte[] d in data) w.Raw(d);
		}

		bool Login(byte[] b, TdsWriter w)
		{
			TdsReader r = new TdsReader(b);
			Func<int, string> field = at =>
			{
				int ib = BitConverter.ToUInt16(b, at), cch = BitConverter.ToUInt16(b, at + 2);
				return Encoding.Unicode.GetString(b, ib, cch * 2);
			};
			int requested = BitConverter.ToInt32(b, 8);
			user = field(40);
			int ibPwd = BitConverter.ToUInt16(b, 44), cchPwd = BitConverter.ToUInt16(b, 46);
			byte[] pwd = new byte[cchPwd * 2];
			for (int i = 0; i < pwd.Length; i++)
			{
				int x = b[ibPwd + i] ^ 0xA5;
				pwd[i] = (byte)(((x & 0x0F) << 4) | (x >> 4));
			}
			string password = Encoding.Unicode.GetString(pwd), database = field(68);
			if (database.Length == 0) database = "master";
			if (user != Server.User || password != Server.Password)
			{
				LoginFailed(w, null);
				return false;
			}
			if (!Server.Exists(database))
			{
				LoginFailed(w, database);
				return false;
			}
			Database = loginDatabase = Server.NameOf(database);
			Conn = Open(Database);
			if (requested >= 512 && requested <= 32767) packetSize = requested;
			w.EnvChange(1, Database, "master");
			w.Collations();
			w.EnvChange(2, "us_english", "");
			w.LoginAck("Microsoft SQL Server");
			w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
			w.Done(0xFD, 0, 0);
			return true;
		}

		void LoginFailed(TdsWriter w, string database)
		{
			if (database != null) w.Message(true, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.", "stand-in");
			w.Message(true, 18456, 14, "Login failed for user '" + user + "'.", "stand-in");
			w.Done(0xFD, TdsWriter.DoneError, 0);
		}

		SqliteConnection Open(string database)
		{
			// master, model, msdb and tempdb open as a fresh in-memory SQLite database per
			// connection, so nothing created in them lasts or is shared between sessions, unlike
			// SQL Server.
			SqliteConnection c = new SqliteConnection(Server.IsSystem(database)
				? "Data Source=:memory:"
				: new SqliteConnectionStringBuilder { DataSource = Server.FileOf(database), Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = BusySeconds }.ToString());
			c.Open();
			using (SqliteCommand cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA busy_timeout = " + BusySeconds * 1000; cmd.ExecuteNonQuery(); }
			c.CreateFunction("getdate", () => DateTime.Now.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture), false);
			c.CreateFunction("getutcdate", () => DateTime.UtcNow.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture), false);
			c.CreateFunction("newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
			// Any value that is neither text nor binary gives 8 here, whereas SQL Server returns
			// the type's storage size, such as 4 for int.
			c.CreateFunction("datalength", (object v) => v == null || v is DBNull ? null : v is byte[] b ? b.Length : v is string t ? t.Length * 2L : (long?)8, true);
			return c;
		}

		/// <summary>The reset-connection flag of a pooled connection: no transaction, no #temp tables, the login database.</summary>
		void Reset(TdsWriter w)
		{
			RollbackTransaction();
			List<string> temps = new List<string>();
			using (SqliteCommand cmd = Conn.CreateCommand())
			{
				cmd.CommandText = "SELECT name FROM sqlite_temp_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'";
				using (SqliteDataReader r = cmd.ExecuteReader()) while (r.Read()) temps.Add(r.GetString(0));
			}
			foreach (string t in temps) Exec("DROP TABLE temp.\"" + t.Replace("\"", "\"\"") + "\"");
			if (!string.Equals(Database, loginDatabase, StringComparison.OrdinalIgnoreCase)) w.EnvChange(1, UseDatabase(loginDatabase), Database);
			SchemaChanged();
			w.EnvChange(18, new byte[0], new byte[0]);
		}

		#endregion

		#region Requests

		void SqlBatch(byte[] b, TdsWriter w)
		{
			TdsReader r = new TdsReader(b);
			r.SkipAllHeaders();
			string sql = r.Chars((b.Length - r.Pos) / 2);
			Execute(sql, new Batch(this), w, null);
		}

		void Rpc(byte[] b, TdsWriter w)
		{
			Batch batch = new Batch(this);
			List<Tuple<string, int, object>> ps = new List<Tuple<string, int, object>>();
			try
			{
				TdsReader r = new TdsReader(b);
				r.SkipAllHeaders();
				int nameLength = r.UShort();
				string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "#") : r.Chars(nameLength);
				r.UShort();
				while (r.More && r.B[r.Pos] != 0x80 && r.B[r.Pos] != 0xFF)
				{
					string name = r.BVarChar();
					int flags = r.Byte();
					ps.Add(Tuple.Create(name, flags, r.TypedValue()));
				}
				// Only sp_executesql runs; any other procedure gives error 2812 even where SQL
				// Server would have it.
				if (!Regex.IsMatch(proc, @"^((sys|dbo)\.)?sp_executesql$", RegexOptions.IgnoreCase)) throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
				string sql = (string)ps[0].Item3, declaration = ps.Count > 1 ? (string)ps[1].Item3 ?? "" : "";
				List<Tok> declared = Parser.Tokenize(declaration);
				foreach (List<Tok> d in Parser.SplitCommas(declared, 0, declared.Count))
				{
					if (d.Count < 2 || d[0].K != K.Var) continue;
					int end = d.Count;
					if (d[end - 1].Is("OUTPUT") || d[end - 1].Is("OUT")) end--;
					Var v = new Var { Name = d[0].T, Type = SqlType.FromName(Parser.Emit(d.GetRange(1, end - 1)).Replace(" ", "")) ?? new SqlType(Ty.NVarChar) };
					Tuple<string, int, object> p = ps.Skip(2).FirstOrDefault(x => string.Equals(x.Item1, v.Name, StringComparison.OrdinalIgnoreCase));
					if (p == null || (p.Item2 & 2) != 0)
						throw new SqlError(8178, "The parameterized query '(" + declaration + ")" + sql + "' expects the parameter '" + v.Name + "', which was not supplied.");
					v.Value = v.Type.ToStore(p.Item3);
					batch.Vars[v.Name] = v;
				}
				if (sql == null) throw new SqlError(102, "Incorrect syntax near 'sp_executesql'.");
				Execute(sql, batch, w, ps);
			}
			catch (Exception e)
			{
				Error(w, e);
				w.Done(0xFE, TdsWriter.DoneError, 0);
			}
		}

		/// <summary>Runs a batch and writes its results; the return values follow for an RPC.</summary>
		void Execute(string sql, Batch batch, TdsWriter w, List<Tuple<string, int, object>> rpc)
		{
			int more = rpc == null ? 0xFD : 0xFF;
			try
			{
				List<Tok> toks = Parser.Tokenize(sql);
				List<Parser.Stmt> stmts = Parser.Parse(toks);
				if (txOpen && !txBegun)
				{
					// Isolation is approximated by SQLite's database-wide locks, not SQL Server's
					// row and range locks.
					Exec(Batch.Writes(toks) || txLevel == 3 || txLevel == 4 ? "BEGIN IMMEDIATE" : "BEGIN");
					txBegun = true;
				}
				batch.Run(stmts);
				Results(w, batch.Output, more);
			}
			catch (Exception e)
			{
				Results(w, batch.Output, more);
				Error(w, e);
				w.Done(rpc == null ? 0xFD : 0xFE, TdsWriter.DoneError, 0);
				return;
			}
			if (rpc == null)
			{
				w.Done(0xFD, 0, 0);
				return;
			}
			w.Byte(0x79); w.Int(0);
			for (int i = 0; i < rpc.Count; i++)
			{
				if ((rpc[i].Item2 & 1) == 0 || !batch.Vars.TryGetValue(rpc[i].Item1, out Var v)) continue;
				SqlType t = v.Type;
				object value = t.ToClr(v.Value);
				if ((t.Ty == Ty.NVarChar || t.Ty == Ty.VarBinary) && value != null && (value is byte[] bv ? bv.Length > 8000 : ((string)value).Length > 4000)) t = new SqlType(t.Ty, 0, true);
				w.Byte(0xAC); w.UShort(i); w.BVarChar(rpc[i].Item1); w.Byte(1); w.Int(0); w.UShort(1);
				w.TypeInfo(t);
				w.Value(t, value);
			}
			w.Done(0xFE, 0, 0);
		}

		static void Results(TdsWriter w, List<object> output, int doneToken)
		{
			foreach (object o in output)
			{
				if (o is Action<TdsWriter> a) a(w);
				else if (o is long n) w.Done(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, n);
				else if (o is ResultSet rs)
				{
					w.Byte(0x81); w.UShort(rs.Names.Length);
					for (int i = 0; i < rs.Names.Length; i++)
					{
						w.Int(0); w.UShort(1);
						w.TypeInfo(rs.Types[i]);
						w.BVarChar(rs.Names[i]);
					}
					foreach (object[] row in rs.Rows)
					{
						w.Byte(0xD1);
						for (int i = 0; i < row.Length; i++) w.Value(rs.Types[i], row[i]);
					}
					w.Done(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, rs.Rows.Count);
				}
			}
			output.Clear();
		}

		static void Error(TdsWriter w, Exception e)
		{
			SqlError se = e as SqlError;
			if (se == null) Console.Error.WriteLine(e);
			w.Message(true, se != null ? se.Number : 50000, se != null ? se.Class : 16, e.Message, "stand-in");
		}

		void TransactionManager(byte[] b, TdsWriter w)
		{
			TdsReader r = new TdsReader(b);
			r.SkipAllHeaders();
			int request = r.UShort();
			try
			{
				switch (request)
				{
					case 5:
						BeginTransaction(r.Byte(), false);
						txDescriptor = BitConverter.GetBytes(++txId);
						w.EnvChange(8, txDescriptor, new byte[0]);
						break;
					case 7:
						CommitTransaction();
						w.EnvChange(9, new byte[0], txDescriptor);
						break;
					case 8:
						RollbackTransaction();
						w.EnvChange(10, new byte[0], txDescriptor);
						break;
				}
				w.Done(0xFD, 0, 0);
			}
			catch (Exception e)
			{
				Error(w, e);
				w.Done(0xFD, TdsWriter.DoneError, 0);
			}
		}

		#endregion

		#region Transactions, databases, identity

		/// <summary>Opens a transaction; SQLite's BEGIN waits for the first statement, IMMEDIATE when it writes or the level asks for it.</summary>
		public void BeginTransaction(int isolationLevel, bool now)
		{
			if (txOpen) return;
			txOpen = true;
			txBegun = false;
			txLevel = isolationLevel;
			if (now) { Exec("BEGIN IMMEDIATE"); txBegun = true; }
		}

		public void CommitTransaction()
		{
			if (txBegun) Exec("COMMIT");
			txOpen = txBegun = false;
		}

		public void RollbackTransaction()
		{
			if (txBegun) try { Exec("ROLLBACK"); } catch (SqlError) { }
			txOpen = txBegun = false;
		}

		void Exec(string sql)
		{
			using (SqliteCommand cmd = Conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.CommandTimeout = BusySeconds;
				// A lock still held after BusySeconds gives error 1222 here; by default SQL Server
				// waits without limit unless SET LOCK_TIMEOUT is used.
				try { cmd.ExecuteNonQuery(); }
				catch (SqliteException e) { throw new SqlError(e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6 ? 1222 : 50000, e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6 ? "Lock request time out period exceeded." : e.Message); }
			}
		}

		/// <summary>USE [db]: a new SQLite connection (SQLite keeps #temp tables per connection); returns the name.</summary>
		public string UseDatabase(string name)
		{
			if (!Server.Exists(name)) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
			name = Server.NameOf(name);
			if (string.Equals(name, Database, StringComparison.OrdinalIgnoreCase)) return name;
			if (txOpen) throw new SqlError(226, "USE statement not allowed within multi-statement transaction.");
			SqliteConnection c = Open(name);
			Conn.Dispose();
			Conn = c;
			Database = name;
			SchemaChanged();
			return name;
		}

		public void SchemaChanged() { identities.Clear(); }

		/// <summary>@@IDENTITY after an INSERT that added rows: only tables with an identity column change it.</summary>
		public void TakeIdentity(string table)
		{
			if (table == null) return;
			if (!identities.TryGetValue(table, out Tuple<long, long, bool> info))
			{
				info = null;
				using (SqliteCommand cmd = Conn.CreateCommand())
				{
					cmd.CommandText = "SELECT sql FROM sqlite_temp_master WHERE type = 'table' AND name = $n COLLATE NOCASE UNION ALL SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $n COLLATE NOCASE";
					cmd.Parameters.AddWithValue("$n", table);
					string sql = cmd.ExecuteScalar() as string ?? "";
					Match m = Regex.Match(sql, @"\(\(""__identity"" - 1\) \* (-?\d+) \+ (-?\d+)\)");
					if (m.Success) info = Tuple.Create(long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), false);
					else if (sql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0) info = Tuple.Create(1L, 1L, true);
				}
				identities[table] = info;
			}
			if (info == null) return;
			using (SqliteCommand cmd = Conn.CreateCommand())
			{
				cmd.CommandText = "SELECT last_insert_rowid()";
				long rowid = (long)cmd.ExecuteScalar();
				Identity = info.Item3 ? rowid : (rowid - 1) * info.Item2 + info.Item1;
			}
		}

		#endregion
	}
}
