// Stand-in for Microsoft SQL Server (a test/run replacement, not product code): splits T-SQL batches into statements,
// runs DECLARE/SET/assignment SELECT/IF itself and hands the rest, translated, to SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public enum K { Word, QName, Str, Num, Var, Global, Temp, Sym, Blob, Raw }

	public sealed class Tok
	{
		public K K;
		public string T;
		public Tok(K k, string t) { K = k; T = t; }
		public string U { get { return K == K.Word ? T.ToUpperInvariant() : T; } }
		public bool Is(string word) { return K == K.Word && string.Equals(T, word, StringComparison.OrdinalIgnoreCase); }
		public bool IsSym(string s) { return K == K.Sym && T == s; }
		public override string ToString() { return T; }
	}

	/// <summary>A batch-local variable or sp_executesql parameter.</summary>
	public sealed class Var
	{
		public string Name;
		public SqlType Type;
		public object Value;	// as SQLite stores it
	}

	/// <summary>One result set, typed for the client.</summary>
	public sealed class ResultSet
	{
		public string[] Names;
		public SqlType[] Types;
		public List<object[]> Rows = new List<object[]>();
	}

	/// <summary>T-SQL text to tokens and statements.</summary>
	public static class Parser
	{
		public static List<Tok> Tokenize(string s)
		{
			List<Tok> r = new List<Tok>();
			int i = 0, n = s.Length;
			while (i < n)
			{
				char c = s[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
				if (c == '/' && i + 1 < n && s[i + 1] == '*')
				{
					int depth = 0;
					do
					{
						if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
						else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
						else i++;
					} while (depth > 0 && i < n);
					continue;
				}
				if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
				if (c == '\'' || c == '[' || c == '"')
				{
					char close = c == '[' ? ']' : c;
					StringBuilder b = new StringBuilder();
					for (i++; i < n; i++)
					{
						if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { b.Append(close); i++; } else break; }
						else b.Append(s[i]);
					}
					i++;
					r.Add(new Tok(c == '\'' ? K.Str : K.QName, b.ToString()));
					continue;
				}
				if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
				{
					int st = i += 2;
					while (i < n && Uri.IsHexDigit(s[i])) i++;
					r.Add(new Tok(K.Blob, s.Substring(st, i - st)));
					continue;
				}
				if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
				{
					int st = i;
					while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
					if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
					r.Add(new Tok(K.Num, s.Substring(st, i - st)));
					continue;
				}
				if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
				{
					int st = i;
					i++;
					while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#' || s[i] == '@')) i++;
					string w = s.Substring(st, i - st);
					r.Add(new Tok(w.StartsWith("@@") ? K.Global : c == '@' ? K.Var : c == '#' ? K.Temp : K.Word, w));
					continue;
				}
				string two = i + 1 < n ? s.Substring(i, 2) : "";
				if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "+=" || two == "-=" || two == "||")
				{
					r.Add(new Tok(K.Sym, two)); i += 2; continue;
				}
				r.Add(new Tok(K.Sym, c.ToString()));
				i++;
			}
			return r;
		}

		public abstract class Stmt { }
		public sealed class Simple : Stmt { public List<Tok> Toks; }
		public sealed class If : Stmt { public List<Tok> Cond; public List<Stmt> Then, Else; }
		public sealed class Block : Stmt { public List<Stmt> Body; }

		static readonly HashSet<string> Starters = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "BEGIN", "END", "ELSE", "CREATE", "DROP", "ALTER", "USE", "PRINT", "EXEC", "EXECUTE", "RETURN", "TRUNCATE", "COMMIT", "ROLLBACK", "WHILE" };

		public static List<Stmt> Parse(List<Tok> t)
		{
			int i = 0;
			return Statements(t, ref i, false);
		}

		static List<Stmt> Statements(List<Tok> t, ref int i, bool inBlock)
		{
			List<Stmt> r = new List<Stmt>();
			while (i < t.Count)
			{
				if (t[i].IsSym(";")) { i++; continue; }
				if (t[i].Is("END") && inBlock) { i++; break; }
				r.Add(Statement(t, ref i));
			}
			return r;
		}

		static Stmt Statement(List<Tok> t, ref int i)
		{
			if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION"))))
			{
				i++;
				return new Block { Body = Statements(t, ref i, true) };
			}
			if (t[i].Is("IF"))
			{
				i++;
				List<Tok> cond = new List<Tok>();
				for (int depth = 0; i < t.Count && !(depth == 0 && t[i].K == K.Word && Starters.Contains(t[i].U)); i++)
				{
					if (t[i].IsSym("(")) depth++;
					if (t[i].IsSym(")")) depth--;
					cond.Add(t[i]);
				}
				If r = new If { Cond = cond, Then = new List<Stmt> { Statement(t, ref i) } };
				int j = i;
				while (j < t.Count && t[j].IsSym(";")) j++;
				if (j < t.Count && t[j].Is("ELSE")) { i = j + 1; r.Else = new List<Stmt> { Statement(t, ref i) }; }
				return r;
			}
			List<Tok> s = new List<Tok>();
			int d = 0, cases = 0;
			for (; i < t.Count; i++)
			{
				Tok k = t[i];
				if (d == 0 && cases == 0)
				{
					if (k.IsSym(";")) { i++; break; }
					if (s.Count > 0 && Boundary(s, k)) break;
				}
				if (k.IsSym("(")) d++;
				else if (k.IsSym(")")) d--;
				else if (k.Is("CASE")) cases++;
				else if (k.Is("END") && cases > 0) cases--;
				s.Add(k);
			}
			return new Simple { Toks = s };
		}

		/// <summary>Whether a keyword starts a new statement where the batch leaves out the ';'.</summary>
		static bool Boundary(List<Tok> s, Tok k)
		{
			if (k.K != K.Word || !Starters.Contains(k.U)) return false;
			string first = s[0].U, prev = s[s.Count - 1].U;
			switch (k.U)
			{
				case "SELECT":
					if (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || first == "CREATE" || first == "ALTER" || first == "WITH") return false;
					return first != "INSERT" || s.Any(x => x.Is("VALUES") || x.Is("SELECT"));
				case "SET": return first != "UPDATE" && first != "ALTER" && prev != "DELETE" && prev != "UPDATE";
				case "UPDATE": case "DELETE": return prev != "ON" && prev != "FOR";
				case "INSERT": return prev != "FOR";
				default: return true;
			}
		}

		/// <summary>Splits at top-level commas.</summary>
		public static List<List<Tok>> SplitCommas(List<Tok> t, int from, int to)
		{
			List<List<Tok>> r = new List<List<Tok>> { new List<Tok>() };
			for (int i = from, d = 0; i < to; i++)
			{
				if (t[i].IsSym("(")) d++;
				if (t[i].IsSym(")")) d--;
				if (d == 0 && t[i].IsSym(",")) r.Add(new List<Tok>());
				else r[r.Count - 1].Add(t[i]);
			}
			return r;
		}

		public static string Emit(IEnumerable<Tok> toks)
		{
			StringBuilder b = new StringBuilder();
			Tok prev = null;
			foreach (Tok t in toks)
			{
				bool tight = prev == null || prev.IsSym(".") || prev.IsSym("(") || t.IsSym(".") || t.IsSym(",") || t.IsSym(")") || (t.IsSym("(") && prev.K == K.Word);
				if (!tight) b.Append(' ');
				switch (t.K)
				{
					case K.Str: b.Append('\'').Append(t.T.Replace("'", "''")).Append('\''); break;
					case K.QName: case K.Temp: b.Append('"').Append(t.T.Replace("\"", "\"\"")).Append('"'); break;
					case K.Blob: b.Append("X'").Append(t.T.Length % 2 == 1 ? "0" + t.T : t.T).Append('\''); break;
					case K.Var: case K.Global: b.Append("@").Append(ParamName(t.T)); break;
					default: b.Append(t.T); break;
				}
				prev = t;
			}
			return b.ToString();
		}

		public static string ParamName(string name) { return (name.StartsWith("@@") ? "g_" + name.Substring(2) : "v_" + name.Substring(1)).ToLowerInvariant(); }
	}

	/// <summary>Runs a parsed batch on a session's SQLite connection.</summary>
	public sealed class Batch
	{
		readonly Session s;
		public readonly Dictionary<string, Var> Vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
		public readonly List<object> Output = new List<object>();	// ResultSet or long (rows affected)

		public Batch(Session session) { s = session; session.Batch = this; }

		public void Run(List<Parser.Stmt> list)
		{
			foreach (Parser.Stmt st in list)
			{
				if (st is Parser.Block bl) Run(bl.Body);
				else if (st is Parser.If f)
				{
					List<Tok> q = new List<Tok> { W("SELECT"), W("CASE"), W("WHEN") };
					q.AddRange(f.Cond);
					q.AddRange(new[] { W("THEN"), new Tok(K.Num, "1"), W("ELSE"), new Tok(K.Num, "0"), W("END") });
					object c = Scalar(q);
					if (c != null && Convert.ToInt64(c) != 0) Run(f.Then);
					else if (f.Else != null) Run(f.Else);
				}
				else Simple(((Parser.Simple)st).Toks);
			}
		}

		static Tok W(string w) { return new Tok(K.Word, w); }

		/// <summary>Whether a statement list writes to a database table (not a #temp one).</summary>
		public static bool Writes(List<Tok> t)
		{
			for (int i = 0; i < t.Count; i++)
			{
				if (!(t[i].Is("INSERT") || t[i].Is("UPDATE") || t[i].Is("DELETE") || t[i].Is("CREATE") || t[i].Is("DROP") || t[i].Is("ALTER") || t[i].Is("TRUNCATE"))) continue;
				int j = i + 1;
				while (j < t.Count && (t[j].Is("INTO") || t[j].Is("FROM") || t[j].Is("TABLE"))) j++;
				if (j < t.Count && t[j].K != K.Temp) return true;
			}
			return false;
		}

		void Simple(List<Tok> t)
		{
			if (t.Count == 0) return;
			switch (t[0].U)
			{
				case "DECLARE":
					foreach (List<Tok> d in Parser.SplitCommas(t, 1, t.Count))
					{
						if (d.Count < 2 || d[0].K != K.Var) throw Syntax(d.Count > 0 ? d[0].T : "DECLARE");
						int ti = d[1].Is("AS") ? 2 : 1, eq = d.FindIndex(x => x.IsSym("="));
						string type = Parser.Emit(d.GetRange(ti, (eq < 0 ? d.Count : eq) - ti)).Replace(" ", "");
						Var v = new Var { Name = d[0].T, Type = SqlType.FromName(type) ?? new SqlType(Ty.NVarChar) };
						Vars[v.Name] = v;
						if (eq > 0) Assign(v, Scalar(Prefix("SELECT", d.GetRange(eq + 1, d.Count - eq - 1))));
					}
					return;
				case "SET":
					// Only =, += and -= are recognised here. SET @v *= 2 and the other compound
					// operators tokenize as two symbols, fail this test and are dropped without
					// effect or error, while SQL Server applies them.
					if (t.Count > 2 && t[1].K == K.Var && (t[2].IsSym("=") || t[2].IsSym("+=") || t[2].IsSym("-=")))
					{
						Var v = Find(t[1].T);
						List<Tok> e = t.GetRange(3, t.Count - 3);
						if (!t[2].IsSym("="))
						{
							e.Insert(0, new Tok(K.Sym, "("));
							e.Add(new Tok(K.Sym, ")"));
							e.Insert(0, new Tok(K.Sym, t[2].T.Substring(0, 1)));
							e.Insert(0, t[1]);
						}
						Assign(v, Scalar(Prefix("SELECT", e)));
						s.RowCount = 1;
					}
					// SET NOCOUNT ON is ignored too, so INSERT, UPDATE and DELETE still add their
					// row counts to Output, while SQL Server stops reporting counts once NOCOUNT
					// is on.
					return;	// SET NOCOUNT, SET TRANSACTION ISOLATION LEVEL, SET ANSI_... : nothing to do
				case "USE":
					string old = s.Database, now = s.UseDatabase(t[1].T);
					if (old != now) Output.Add((Action<TdsWriter>)(w => w.EnvChange(1, now, old)));
					return;
				case "PRINT":
					// PRINT sends nothing to the client in this stub, while SQL Server returns the
					// text as an informational message.
					return;
				case "BEGIN":
					s.BeginTransaction(2, true);
					return;
				case "COMMIT":
					s.CommitTransaction();
					return;
				case "ROLLBACK":
					s.RollbackTransaction();
					return;
				case "SAVE":
					// SAVE TRANSACTION sets no savepoint here, so there is nothing for a later
					// rollback to return to, unlike SQL Server.
					return;
				case "ALTER":
					if (t.Count > 1 && t[1].Is("DATABASE")) return;	// ALLOW_SNAPSHOT_ISOLATION and the like
					break;
				case "CREATE":
					if (t.Count > 2 && t[1].Is("DATABASE")) { s.Server.CreateDatabase(t[2].T); return; }
					if (t.Count > 2 && t[1].Is("TABLE")) t = Ddl.CreateTable(t);
					else if (t.Any(x => x.Is("INDEX"))) t = Ddl.CreateIndex(t);
					s.SchemaChanged();
					break;
				case "DROP":
					if (t.Count > 2 && t[1].Is("DATABASE")) { s.Server.DropDatabase(t[2].T); return; }
					if (t.Count > 4 && t[1].Is("INDEX") && t[3].IsSym(".")) t = new List<Tok> { t[0], t[1], new Tok(K.QName, t[2].T + "_" + t[4].T) };
					s.SchemaChanged();
					break;
				case "SELECT":
					int a = 1;
					if (a < t.Count && (t[a].Is("DISTINCT") || t[a].Is("ALL"))) a++;
					if (a < t.Count && t[a].Is("TOP")) a += t[a + 1].IsSym("(") ? 4 : 2;
					if (a + 1 < t.Count && t[a].K == K.Var && t[a + 1].IsSym("="))
					{
						AssignSelect(t, a);
						return;
					}
					break;
			}
			Execute(t);
		}

		/// <summary>SELECT @a = x, @b = y [FROM ...]: no result set; the last row wins; no row leaves the variables as they were.</summary>
		void AssignSelect(List<Tok> t, int a)
		{
			int from = a;
			for (int d = 0; from < t.Count; from++)
			{
				if (t[from].IsSym("(")) d++;
				if (t[from].IsSym(")")) d--;
				if (d == 0 && (t[from].Is("FROM") || t[from].Is("WHERE") || t[from].Is("ORDER") || t[from].Is("GROUP"))) break;
			}
			List<Var> targets = new List<Var>();
			List<Tok> q = t.GetRange(0, a);
			foreach (List<Tok> item in Parser.SplitCommas(t, a, from))
			{
				if (item.Count < 3 || item[0].K != K.Var || !item[1].IsSym("=")) throw Syntax("=");
				targets.Add(Find(item[0].T));
				if (targets.Count > 1) q.Add(new Tok(K.Sym, ","));
				q.AddRange(item.GetRange(2, item.Count - 2));
			}
			q.AddRange(t.GetRange(from, t.Count - from));
			ResultSet rs = Query(q);
			foreach (object[] row in rs.Rows)
				for (int i = 0; i < targets.Count; i++) Assign(targets[i], row[i]);
			s.RowCount = rs.Rows.Count;
		}

		static List<Tok> Prefix(string word, List<Tok> e) { List<Tok> r = new List<Tok> { W(word) }; r.AddRange(e); return r; }

		Var Find(string name)
		{
			if (Vars.TryGetValue(name, out Var v)) return v;
			throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
		}

		void Assign(Var v, object value)
		{
			v.Value = v.Type.ToStore(value);
		}

		object Scalar(List<Tok> q)
		{
			ResultSet rs = Query(q);
			return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
		}

		/// <summary>Runs a query and returns its rows as SQLite gives them.</summary>
		ResultSet Query(List<Tok> q)
		{
			ResultSet rs = null;
			Run(q, r => rs = Read(r, null, false));
			return rs ?? new ResultSet();
		}

		/// <summary>Runs one statement, translated; a SELECT gives a result set, DML a row count.</summary>
		void Execute(List<Tok> t)
		{
			string verb = t[0].U;
			SqlType[] hints = verb == "SELECT" ? Hints(t) : null;
			long changes = Run(t, r =>
			{
				if (r.FieldCount > 0)
				{
					ResultSet rs = Read(r, hints, true);
					Output.Add(rs);
					s.RowCount = rs.Rows.Count;
				}
			});
			if (verb == "INSERT" || verb == "UPDATE" || verb == "DELETE" || verb == "MERGE")
			{
				s.RowCount = changes;
				Output.Add(changes);
				if (verb == "INSERT" && changes > 0) s.TakeIdentity(Translator.InsertTarget(t));
			}
		}

		long Run(List<Tok> t, Action<SqliteDataReader> read)
		{
			string sql = Translator.Translate(t, s);
			using (SqliteCommand cmd = s.Conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.CommandTimeout = Session.BusySeconds;
				foreach (Match m in Regex.Matches(sql, @"@([gv]_[\w$#@]+)"))
				{
					string p = m.Groups[1].Value;
					if (cmd.Parameters.Contains("@" + p)) continue;
					cmd.Parameters.AddWithValue("@" + p, Bind(t, p) ?? DBNull.Value);
				}
				try
				{
					using (SqliteDataReader r = cmd.ExecuteReader())
					{
						read(r);
						return r.RecordsAffected;
					}
				}
				catch (SqliteException e)
				{
					if (e.SqliteErrorCode == 1) Console.Error.WriteLine("stand-in: " + e.Message + " in: " + sql);
					throw Map(e);
				}
			}
		}

		object Bind(List<Tok> t, string p)
		{
			if (p.StartsWith("g_"))
			{
				switch (p)
				{
					case "g_identity": return s.Identity;
					case "g_rowcount": return s.RowCount;
					// @@ERROR is always 0 in this stub, while SQL Server gives the error number of
					// the previous statement and 0 only when it succeeded.
					case "g_error": return 0L;
					// @@TRANCOUNT is never more than 1 here, while in SQL Server each nested BEGIN
					// TRANSACTION raises it by one.
					case "g_trancount": return s.InTransaction ? 1L : 0L;
					case "g_spid": return (long)s.Spid;
					// @@VERSION is a fixed text in this stub rather than the running server's
					// build string.
					case "g_version": return "Microsoft SQL Server 2005 - 9.00.5000.00 (stand-in over SQLite)";
					default: throw new SqlError(195, "'@@" + p.Substring(2) + "' is not a recognized built-in function name.", 15);
				}
			}
			Tok v = t.FirstOrDefault(x => x.K == K.Var && Parser.ParamName(x.T) == p);
			return Find(v != null ? v.T : "@" + p.Substring(2)).Value;
		}

		/// <summary>Reads a result, typing each column from its declared type, else from what the statement selects, else from the values.</summary>
		ResultSet Read(SqliteDataReader r, SqlType[] hints, bool typed)
		{
			int n = r.FieldCount;
			ResultSet rs = new ResultSet { Names = new string[n], Types = new SqlType[n] };
			string[] decl = new string[n];
			for (int i = 0; i < n; i++)
			{
				string name = r.GetName(i);
				rs.Names[i] = name.StartsWith("@") || name.Contains("(") && !name.Contains(" AS ") ? "" : name;
			}
			bool first = true;
			while (r.Read())
			{
				object[] row = new object[n];
				for (int i = 0; i < n; i++)
				{
					if (first) decl[i] = r.GetDataTypeName(i);
					row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
				}
				first = false;
				rs.Rows.Add(row);
			}
			if (first)
				for (int i = 0; i < n; i++)
					try { decl[i] = r.GetDataTypeName(i); } catch (Exception) { decl[i] = null; }
			if (!typed) return rs;
			for (int i = 0; i < n; i++)
			{
				SqlType t = hints != null && i < hints.Length && hints[i] != null ? hints[i] : null;
				string d = decl[i];
				bool fallback = d == null || d == "INTEGER" || d == "TEXT" || d == "REAL" || d == "BLOB";
				if (t == null && !fallback) t = SqlType.FromName(d);
				if (t == null) t = FromValues(rs.Rows, i);
				if (t.Ty == Ty.Decimal && t.Scale == 0)
					t = new SqlType(Ty.Decimal, rs.Rows.Select(row => row[i] == null ? 0 : (decimal.GetBits(Convert.ToDecimal(row[i], CultureInfo.InvariantCulture))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max());
				if (t.Ty == Ty.NVarChar || t.Ty == Ty.VarBinary)
					t = new SqlType(t.Ty, 0, rs.Rows.Any(row => row[i] != null && (row[i] is byte[] b ? b.Length > 8000 : Convert.ToString(row[i], CultureInfo.InvariantCulture).Length > 4000)));
				rs.Types[i] = t;
				foreach (object[] row in rs.Rows) row[i] = t.ToClr(row[i]);
			}
			return rs;
		}

		static readonly Regex StoredDate = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

		static SqlType FromValues(List<object[]> rows, int i)
		{
			IEnumerable<object> vs = rows.Select(r => r[i]).Where(v => v != null);
			if (!vs.Any() || vs.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue)) return new SqlType(Ty.Int4);
			if (vs.All(v => v is long)) return new SqlType(Ty.Int8);
			if (vs.All(v => v is long || v is double)) return new SqlType(Ty.Float);
			if (vs.All(v => v is string x && StoredDate.IsMatch(x))) return new SqlType(Ty.DateTime);
			if (vs.All(v => v is byte[])) return new SqlType(Ty.VarBinary);
			return new SqlType(Ty.NVarChar);
		}

		/// <summary>Types of select items SQLite cannot tell: variables, @@IDENTITY (numeric), COUNT(*) (int).</summary>
		SqlType[] Hints(List<Tok> t)
		{
			int a = 1, end = t.Count;
			if (a < t.Count && (t[a].Is("DISTINCT") || t[a].Is("ALL"))) a++;
			if (a < t.Count && t[a].Is("TOP")) a += t[a + 1].IsSym("(") ? 4 : 2;
			for (int i = a, d = 0; i < t.Count; i++)
			{
				if (t[i].IsSym("(")) d++;
				if (t[i].IsSym(")")) d--;
				if (d == 0 && (t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("ORDER") || t[i].Is("UNION"))) { end = i; break; }
			}
			List<List<Tok>> items = Parser.SplitCommas(t, a, end);
			SqlType[] r = new SqlType[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				List<Tok> it = items[i];
				if (it.Count >= 3 && it[it.Count - 2].Is("AS")) it = it.GetRange(0, it.Count - 2);
				if (it.Count == 1 && it[0].K == K.Var && Vars.TryGetValue(it[0].T, out Var v)) r[i] = v.Type;
				else if (it.Count == 1 && it[0].K == K.Global) r[i] = it[0].T.Equals("@@identity", StringComparison.OrdinalIgnoreCase) ? new SqlType(Ty.Decimal) : new SqlType(Ty.Int4);
				else if (it.Count == 3 && it[0].Is("SCOPE_IDENTITY")) r[i] = new SqlType(Ty.Decimal);
				else if (it.Count >= 3 && it[0].Is("COUNT") && it[1].IsSym("(") && it[it.Count - 1].IsSym(")") && !it.Skip(2).Any(x => x.IsSym("("))) r[i] = new SqlType(Ty.Int4);
			}
			return r;
		}

		static SqlError Syntax(string near) { return new SqlError(102, "Incorrect syntax near '" + near + "'.", 15); }

		static SqlError Map(SqliteException e)
		{
			string m = e.Message;
			Match x;
			if (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6) return new SqlError(1222, "Lock request time out period exceeded.");
			if ((x = Regex.Match(m, @"UNIQUE constraint failed: (\w+)")).Success)
				return new SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_" + x.Groups[1].Value + "'. Cannot insert duplicate key in object 'dbo." + x.Groups[1].Value + "'.", 14);
			if ((x = Regex.Match(m, @"NOT NULL constraint failed: ([^.]+)\.(\w+)")).Success)
				return new SqlError(515, "Cannot insert the value NULL into column '" + x.Groups[2].Value + "', table '" + x.Groups[1].Value + "'; column does not allow nulls. INSERT fails.");
			if ((x = Regex.Match(m, @"no such table: ([^']+)'")).Success) return new SqlError(208, "Invalid object name '" + x.Groups[1].Value.Replace("main.", "") + "'.");
			if ((x = Regex.Match(m, @"no such column: ([^']+)'")).Success) return new SqlError(207, "Invalid column name '" + x.Groups[1].Value + "'.");
			if ((x = Regex.Match(m, @"(?:table|index) ""?([^ ""]+)""? already exists")).Success) return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value + "' in the database.");
			if ((x = Regex.Match(m, @"near ""([^""]*)"": syntax error")).Success) return Syntax(x.Groups[1].Value);
			if (m.Contains("FOREIGN KEY")) return new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint.");
			return new SqlError(50000, "SQLite: " + m);
		}
	}

	/// <summary>Rewrites one T-SQL statement for SQLite.</summary>
	public static class Translator
	{
		static readonly HashSet<string> Clause = new HashSet<string> { "WHERE", "ORDER", "GROUP", "INNER", "LEFT", "RIGHT", "JOIN", "ON", "UNION", "HAVING", "CROSS", "OUTER", "FULL", "SET", "VALUES", "SELECT" };

		public static string InsertTarget(List<Tok> t)
		{
			int i = 1;
			if (i < t.Count && t[i].Is("INTO")) i++;
			if (i + 2 < t.Count && t[i + 1].IsSym(".")) i += 2;
			return i < t.Count ? t[i].T : null;
		}

		public static string Translate(List<Tok> t, Session s)
		{
			List<Tok> r = new List<Tok>();
			Stack<string> limits = new Stack<string>();	// LIMIT per parenthesis depth, for TOP
			Stack<int> limitDepth = new Stack<int>();
			int depth = 0;
			for (int i = 0; i < t.Count; i++)
			{
				Tok k = t[i];
				Tok next = i + 1 < t.Count ? t[i + 1] : null;
				// schema prefixes: dbo.X, [dbo].[X], master..X, db.dbo.X
				if ((k.K == K.Word || k.K == K.QName) && next != null && next.IsSym(".") && i + 2 < t.Count
					&& (k.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) || k.T.Equals("sys", StringComparison.OrdinalIgnoreCase) || t[i + 2].IsSym(".")
						|| (i + 4 < t.Count && t[i + 3].IsSym(".") && t[i + 4].K != K.Sym && (t[i + 2].T.Equals("dbo", StringComparison.OrdinalIgnoreCase) || s.Server.Exists(k.T)))))
				{
					i++;
					if (t[i + 1].IsSym(".")) i++;
					continue;
				}
				if (k.K == K.Word || k.K == K.QName)
				{
					string sys = SystemTable(k.T, s);
					if (sys != null && (r.Count == 0 || !r[r.Count - 1].IsSym(".")))
					{
						r.Add(new Tok(K.Raw, sys));
						if (next == null || next.K == K.Sym || next.K == K.Word && Clause.Contains(next.U)) r.Add(new Tok(K.Word, k.T));
						continue;
					}
				}
				if (k.K == K.Word)
				{
					switch (k.U)
					{
						case "TOP":
							if (r.Count > 0 && (r[r.Count - 1].Is("SELECT") || r[r.Count - 1].Is("DISTINCT") || r[r.Count - 1].Is("ALL")))
							{
								if (next.IsSym("("))
								{
									int close = i + 2, d = 1;
									for (; close < t.Count; close++) { if (t[close].IsSym("(")) d++; if (t[close].IsSym(")") && --d == 0) break; }
									limits.Push(Parser.Emit(t.GetRange(i + 2, close - i - 2)));
									i = close;
								}
								else { limits.Push(Parser.Emit(new[] { next })); i++; }
								limitDepth.Push(depth);
								// PERCENT is skipped, so TOP 10 PERCENT returns at most 10 rows,
								// while SQL Server returns that share of the result.
								if (i + 1 < t.Count && t[i + 1].Is("PERCENT")) i++;
								continue;
							}
							break;
						case "UNION":
							CloseLimit(r, limits, limitDepth, depth);
							break;
						case "ISNULL":
							if (next != null && next.IsSym("(")) { r.Add(new Tok(K.Word, "IFNULL")); continue; }
							break;
						case "LEN":
							// SQLite LENGTH counts trailing spaces and SQL Server LEN leaves them
							// out, so 'ab  ' gives 4 here and 2 in SQL Server.
							if (next != null && next.IsSym("(")) { r.Add(new Tok(K.Word, "LENGTH")); continue; }
							break;
						case "SCOPE_IDENTITY":
							// SCOPE_IDENTITY() becomes @@IDENTITY, so both give the same value
							// here, while SQL Server's SCOPE_IDENTITY ignores identity values made
							// by triggers in other scopes.
							if (next != null && next.IsSym("(")) { r.Add(new Tok(K.Global, "@@IDENTITY")); i += 2; continue; }
							break;
						case "OBJECT_ID":
							if (next != null && next.IsSym("(") && i + 3 < t.Count && t[i + 2].K == K.Str)
							{
								string name = t[i + 2].T.Replace("[", "").Replace("]", "");
								name = name.Substring(name.LastIndexOf('.') + 1).Replace("'", "''");
								r.Add(new Tok(K.Raw, "(SELECT rowid FROM sqlite_master WHERE name = '" + name + "' COLLATE NOCASE UNION ALL SELECT rowid FROM sqlite_temp_master WHERE name = '" + name + "' COLLATE NOCASE)"));
								i += 3;
								continue;
							}
							break;
						case "CLUSTERED": case "NONCLUSTERED": case "NOLOCK":
							continue;
						case "DELETE":
							r.Add(k);
							if (r.Count == 1 && next != null && !next.Is("FROM")) r.Add(new Tok(K.Word, "FROM"));
							continue;
						case "TRUNCATE":
							// TRUNCATE TABLE runs as DELETE FROM, which leaves the AUTOINCREMENT
							// counter behind the identity column where it was. SQL Server's
							// TRUNCATE TABLE restarts the identity at its seed.
							if (next != null && next.Is("TABLE")) { r.Add(new Tok(K.Word, "DELETE")); r.Add(new Tok(K.Word, "FROM")); i++; continue; }
							break;
						case "INSERT":
							r.Add(k);
							if (r.Count == 1 && next != null && !next.Is("INTO")) r.Add(new Tok(K.Word, "INTO"));
							continue;
						case "WITH":
							if (next != null && next.IsSym("(") && i + 2 < t.Count && t[i + 2].Is("NOLOCK")) { i += 3; continue; }
							break;
						case "ANY": case "SOME": case "ALL":
							if (next != null && next.IsSym("(") && r.Count > 0 && (r[r.Count - 1].IsSym("=") || r[r.Count - 1].IsSym("<>") && k.U == "ALL"))
							{
								bool not = r[r.Count - 1].IsSym("<>");
								r.RemoveAt(r.Count - 1);
								if (not) r.Add(new Tok(K.Word, "NOT"));
								r.Add(new Tok(K.Word, "IN"));
								continue;
							}
							break;
						case "MAX":
							if (r.Count > 1 && r[r.Count - 1].IsSym("(") && next != null && next.IsSym(")") && r[r.Count - 2].K == K.Word && SqlType.FromName(r[r.Count - 2].T) != null)
							{
								r.Add(new Tok(K.Num, "-1"));
								continue;
							}
							break;
					}
				}
				// The + becomes || only when a neighbour is a string literal or an nvarchar
				// variable. Two text columns joined with + stay +, which SQLite adds as numbers,
				// while SQL Server concatenates them.
				if (k.IsSym("+") && (next != null && (next.K == K.Str || IsText(next, s)) || r.Count > 0 && (r[r.Count - 1].K == K.Str || IsText(r[r.Count - 1], s))))
				{
					r.Add(new Tok(K.Sym, "||"));	// T-SQL joins strings with +
					continue;
				}
				if (k.IsSym("(")) depth++;
				if (k.IsSym(")"))
				{
					CloseLimit(r, limits, limitDepth, depth);
					depth--;
				}
				r.Add(k);
			}
			CloseLimit(r, limits, limitDepth, 0);
			return Parser.Emit(r);
		}

		static bool IsText(Tok t, Session s)
		{
			return t.K == K.Var && s.Batch != null && s.Batch.Vars.TryGetValue(t.T, out Var v) && v.Type.Ty == Ty.NVarChar;
		}

		static void CloseLimit(List<Tok> r, Stack<string> limits, Stack<int> depths, int depth)
		{
			while (depths.Count > 0 && depths.Peek() >= depth)
			{
				depths.Pop();
				r.Add(new Tok(K.Raw, "LIMIT " + limits.Pop()));
			}
		}

		/// <summary>The system tables the code reads, as SQLite subqueries.</summary>
		static string SystemTable(string name, Session s)
		{
			switch (name.ToLowerInvariant())
			{
				case "sysdatabases":
					return "(" + string.Join(" UNION ALL ", s.Server.Databases().Select((d, i) => "SELECT '" + d.Replace("'", "''") + "' AS name, " + (i + 1) + " AS dbid")) + ")";
				case "sysfiles":
					return "(SELECT " + s.Server.Pages(s.Database) + " AS size, '" + s.Database.Replace("'", "''") + "' AS name, 1 AS fileid)";
				case "sysobjects":
					// Only tables are listed, all with xtype and type 'U', while SQL Server's
					// sysobjects also holds views, procedures, constraints and other objects.
					return "(SELECT name, rowid AS id, 'U' AS xtype, 'U' AS type FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')";
			}
			return null;
		}
	}

	/// <summary>SQL Server DDL as SQLite DDL.</summary>
	public static class Ddl
	{
		static Tok W(string w) { return new Tok(K.Word, w); }
		static Tok Raw(string w) { return new Tok(K.Raw, w); }

		public static List<Tok> CreateTable(List<Tok> t)
		{
			int open = t.FindIndex(x => x.IsSym("("));
			int close = open, d = 0;
			for (; close < t.Count; close++) { if (t[close].IsSym("(")) d++; if (t[close].IsSym(")") && --d == 0) break; }
			List<Tok> name = t.GetRange(2, open - 2);
			bool temp = name.Count > 0 && name[name.Count - 1].K == K.Temp;
			List<List<Tok>> defs = Parser.SplitCommas(t, open + 1, close);

			// find the identity column and the primary key
			string identity = null;
			long seed = 1, step = 1;
			List<string> pk = new List<string>();
			foreach (List<Tok> def in defs)
			{
				if (IsConstraint(def))
				{
					int p = def.FindIndex(x => x.Is("PRIMARY"));
					if (p >= 0)
					{
						int o = def.FindIndex(p, x => x.IsSym("("));
						pk.AddRange(Parser.SplitCommas(def, o + 1, def.FindIndex(o, x => x.IsSym(")"))).Select(c => c[0].T));
					}
					continue;
				}
				int id = def.FindIndex(x => x.Is("IDENTITY"));
				if (id >= 0)
				{
					identity = def[0].T;
					if (id + 1 < def.Count && def[id + 1].IsSym("("))
					{
						List<List<Tok>> args = Parser.SplitCommas(def, id + 2, def.FindIndex(id, x => x.IsSym(")")));
						seed = long.Parse(Parser.Emit(args[0]).Replace(" ", ""), CultureInfo.InvariantCulture);
						if (args.Count > 1) step = long.Parse(Parser.Emit(args[1]).Replace(" ", ""), CultureInfo.InvariantCulture);
					}
				}
				if (def.Any(x => x.Is("PRIMARY"))) pk.Add(def[0].T);
			}
			bool rowid = identity != null && seed == 1 && step == 1 && (pk.Count == 0 || pk.Count == 1 && Same(pk[0], identity));
			bool hidden = identity != null && !rowid;

			List<Tok> r = new List<Tok> { W("CREATE") };
			if (temp) r.Add(W("TEMP"));
			r.Add(W("TABLE"));
			r.AddRange(name);
			r.Add(new Tok(K.Sym, "("));
			bool firstDef = true;
			foreach (List<Tok> def in defs)
			{
				List<Tok> o = IsConstraint(def) ? TableConstraint(def, identity, rowid) : Column(def, identity, rowid, seed, step);
				if (o == null) continue;
				if (!firstDef) r.Add(new Tok(K.Sym, ","));
				r.AddRange(o);
				firstDef = false;
			}
			if (hidden) r.Add(Raw(", \"__identity\" INTEGER PRIMARY KEY AUTOINCREMENT"));
			r.Add(new Tok(K.Sym, ")"));
			return r;
		}

		static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

		static bool IsConstraint(List<Tok> def)
		{
			return def.Count > 0 && def[0].K == K.Word && (def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY") || def[0].Is("UNIQUE") || def[0].Is("FOREIGN") || def[0].Is("CHECK"));
		}

		static List<Tok> TableConstraint(List<Tok> def, string identity, bool rowid)
		{
			int p = def.FindIndex(x => x.Is("PRIMARY"));
			List<Tok> r = new List<Tok>();
			int i = def[0].Is("CONSTRAINT") ? 2 : 0;
			if (p >= 0 && identity != null)
			{
				if (rowid) return null;	// the identity column is the key
				int o = def.FindIndex(p, x => x.IsSym("("));
				List<List<Tok>> cols = Parser.SplitCommas(def, o + 1, def.FindIndex(o, x => x.IsSym(")")));
				if (cols.Count == 1 && Same(cols[0][0].T, identity)) return null;
				r.Add(W("UNIQUE"));
				i = p + 2;
			}
			for (; i < def.Count; i++)
			{
				if (def[i].Is("CLUSTERED") || def[i].Is("NONCLUSTERED")) continue;
				if (def[i].Is("WITH") || def[i].Is("ON") && (i + 1 < def.Count && (def[i + 1].Is("PRIMARY") || def[i + 1].K == K.QName))) break;
				r.Add(def[i]);
			}
			return r;
		}

		static readonly HashSet<string> TextTypes = new HashSet<string> { "char", "nchar", "varchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier", "xml" };

		static List<Tok> Column(List<Tok> def, string identity, bool rowid, long seed, long step)
		{
			List<Tok> r = new List<Tok> { def[0] };
			bool isIdentity = identity != null && Same(def[0].T, identity);
			// the type: a word and maybe (n) / (p, s) / (max)
			int i = 1;
			List<Tok> type = new List<Tok>();
			if (i < def.Count && def[i].K != K.Sym && !def[i].Is("IDENTITY")) type.Add(def[i++]);
			if (i < def.Count && def[i].IsSym("("))
			{
				for (; i < def.Count; i++)
				{
					type.Add(def[i].Is("MAX") ? new Tok(K.Num, "-1") : def[i]);
					if (def[i].IsSym(")")) { i++; break; }
				}
			}
			string typeName = type.Count > 0 ? type[0].T.ToLowerInvariant() : "";
			if (isIdentity && rowid) r.AddRange(new[] { W("INTEGER"), W("PRIMARY"), W("KEY"), W("AUTOINCREMENT") });
			else
			{
				r.AddRange(type);
				if (isIdentity) r.Add(Raw("GENERATED ALWAYS AS ((\"__identity\" - 1) * " + step + " + " + seed + ") VIRTUAL"));
				if (TextTypes.Contains(typeName)) r.AddRange(new[] { W("COLLATE"), W("NOCASE") });
			}
			for (; i < def.Count; i++)
			{
				Tok k = def[i];
				if (k.Is("IDENTITY"))
				{
					if (i + 1 < def.Count && def[i + 1].IsSym("(")) i = def.FindIndex(i, x => x.IsSym(")"));
					continue;
				}
				if (k.Is("CLUSTERED") || k.Is("NONCLUSTERED") || k.Is("ROWGUIDCOL") || k.Is("ASC") || k.Is("DESC")) continue;
				if (k.Is("CONSTRAINT") || k.Is("COLLATE") || k.Is("FOREIGN")) { i++; continue; }
				if (k.Is("NOT") && i + 2 < def.Count && def[i + 1].Is("FOR")) { i += 2; continue; }
				if (k.Is("PRIMARY"))
				{
					i++;
					if (!isIdentity) r.AddRange(identity != null ? new[] { W("UNIQUE") } : new[] { W("PRIMARY"), W("KEY") });
					continue;
				}
				if (k.Is("DEFAULT"))
				{
					int start = ++i;
					if (def[i].IsSym("(") || (i + 1 < def.Count && def[i + 1].IsSym("(")))
					{
						int d = 0;
						for (; i < def.Count; i++) { if (def[i].IsSym("(")) d++; if (def[i].IsSym(")") && --d == 0) break; }
					}
					else if (def[i].IsSym("-") || def[i].IsSym("+")) i++;
					if (isIdentity) continue;
					r.Add(W("DEFAULT"));
					r.Add(new Tok(K.Sym, "("));
					r.AddRange(Functions(def.GetRange(start, i - start + 1), SqlType.FromName(typeName)));
					r.Add(new Tok(K.Sym, ")"));
					continue;
				}
				r.Add(k);
			}
			return r;
		}

		/// <summary>GETDATE()/GETUTCDATE() in defaults as SQLite expressions, datetime literals as stored.</summary>
		static IEnumerable<Tok> Functions(List<Tok> e, SqlType type)
		{
			for (int i = 0; i < e.Count; i++)
			{
				if (e[i].K == K.Str && type != null && type.Ty == Ty.DateTime && DateTime.TryParse(e[i].T, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
				{
					yield return new Tok(K.Str, d.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture));
					continue;
				}
				if ((e[i].Is("GETDATE") || e[i].Is("GETUTCDATE") || e[i].Is("CURRENT_TIMESTAMP")) )
				{
					yield return Raw("strftime('%Y-%m-%d %H:%M:%f', 'now'" + (e[i].Is("GETUTCDATE") ? "" : ", 'localtime'") + ")");
					if (i + 2 < e.Count && e[i + 1].IsSym("(") && e[i + 2].IsSym(")")) i += 2;
				}
				else yield return e[i];
			}
		}

		public static List<Tok> CreateIndex(List<Tok> t)
		{
			int on = t.FindIndex(x => x.Is("ON"));
			int close = t.FindIndex(on, x => x.IsSym(")"));
			List<Tok> r = new List<Tok>();
			for (int i = 0; i <= close; i++)
			{
				if (t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")) continue;
				if (i == on - 1) r.Add(new Tok(K.QName, t[on + 1].T + "_" + t[i].T));	// SQLite index names are per database
				else r.Add(t[i]);
			}
			return r;
		}
	}
}
