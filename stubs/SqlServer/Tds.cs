// Stand-in for Microsoft SQL Server (a test/run replacement, not product code): the TDS 7.2 wire format as
// System.Data.SqlClient speaks it - packets, tokens, types and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>SQL Server types the stand-in sends and receives.</summary>
	public enum Ty { Int1, Int2, Int4, Int8, Bit, Float, DateTime, Guid, Decimal, NVarChar, VarBinary }

	/// <summary>A SQL Server type: kind, decimal scale, and whether it is a (max) type.</summary>
	public sealed class SqlType
	{
		public Ty Ty;
		public int Scale;
		public bool Max;

		public SqlType(Ty ty, int scale = 0, bool max = false) { Ty = ty; Scale = scale; Max = max; }

		/// <summary>Type from a SQL Server type name ("int", "nvarchar(256)", "decimal(10,2)"); null when unknown.</summary>
		public static SqlType FromName(string name)
		{
			if (name == null) return null;
			string n = name.Trim().ToLowerInvariant(), args = "";
			int p = n.IndexOf('(');
			if (p >= 0) { args = n.Substring(p + 1).TrimEnd(')', ' '); n = n.Substring(0, p).Trim(); }
			switch (n)
			{
				case "int": case "integer": return new SqlType(Ty.Int4);
				case "bigint": return new SqlType(Ty.Int8);
				case "smallint": return new SqlType(Ty.Int2);
				case "tinyint": return new SqlType(Ty.Int1);
				case "bit": return new SqlType(Ty.Bit);
				case "float": case "real": case "double": return new SqlType(Ty.Float);
				// The date, datetime2 and smalldatetime names all become the one datetime type
				// here, sent as the 8-byte datetime form, unlike SQL Server, which keeps each as
				// its own type with its own range and precision.
				case "datetime": case "smalldatetime": case "date": case "datetime2": return new SqlType(Ty.DateTime);
				case "uniqueidentifier": return new SqlType(Ty.Guid);
				case "decimal": case "numeric":
					string[] a = args.Split(',');
					return new SqlType(Ty.Decimal, a.Length > 1 ? int.Parse(a[1].Trim(), CultureInfo.InvariantCulture) : 0);
				case "money": case "smallmoney": return new SqlType(Ty.Decimal, 4);
				// Char, varchar, text and xml columns all become Unicode nvarchar in this stub,
				// unlike SQL Server, which sends the non-Unicode types with their collation's code
				// page and xml as its own type.
				case "char": case "nchar": case "varchar": case "nvarchar": case "text": case "ntext": case "sysname": case "xml":
					return new SqlType(Ty.NVarChar, 0, n == "text" || n == "ntext" || n == "xml" || args == "max" || args == "-1");
				case "binary": case "varbinary": case "image": case "blob": case "timestamp": case "rowversion":
					return new SqlType(Ty.VarBinary, 0, n == "image" || args == "max" || args == "-1");
			}
			return null;
		}

		public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

		/// <summary>A value as SQLite stores it for this type (long, double, text, blob or null).</summary>
		public object ToStore(object v)
		{
			if (v == null || v is DBNull) return null;
			CultureInfo ic = CultureInfo.InvariantCulture;
			switch (Ty)
			{
				case Ty.Int1: case Ty.Int2: case Ty.Int4: case Ty.Int8:
					if (v is string s) return (long)double.Parse(s.Trim(), ic);
					return Convert.ToInt64(v is double d ? Math.Truncate(d) : v, ic);
				case Ty.Bit:
					if (v is string sb) return sb.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || (double.TryParse(sb, NumberStyles.Float, ic, out double db) && db != 0) ? 1L : 0L;
					return Convert.ToDouble(v, ic) != 0 ? 1L : 0L;
				case Ty.Float: case Ty.Decimal:
					return Convert.ToDouble(v, ic);
				case Ty.DateTime:
					return ToDateTime(v).ToString(DateFormat, ic);
				case Ty.Guid:
					if (v is byte[] gb && gb.Length == 16) return new Guid(gb).ToString("D").ToUpperInvariant();
					return (v is Guid g ? g : Guid.Parse(Convert.ToString(v, ic).Trim())).ToString("D").ToUpperInvariant();
				case Ty.NVarChar:
					if (v is double dd) return dd.ToString("R", ic);
					if (v is byte[] sbytes) return Encoding.Unicode.GetString(sbytes);
					return Convert.ToString(v, ic);
				default:
					return v is string bs ? Encoding.Unicode.GetBytes(bs) : v;
			}
		}

		/// <summary>A stored value as the client gets it for this type.</summary>
		public object ToClr(object v)
		{
			if (v == null || v is DBNull) return null;
			object s = ToStore(v);
			switch (Ty)
			{
				case Ty.Int1: return (byte)(long)s;
				case Ty.Int2: return (short)(long)s;
				case Ty.Int4: return (int)(long)s;
				case Ty.Int8: return (long)s;
				case Ty.Bit: return (long)s != 0;
				case Ty.Float: return (double)s;
				case Ty.Decimal: return Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), Scale);
				case Ty.DateTime: return ToDateTime(v);
				case Ty.Guid: return Guid.Parse((string)s);
				default: return s;
			}
		}

		static DateTime ToDateTime(object v)
		{
			if (v is DateTime dt) return dt;
			if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, CultureInfo.InvariantCulture));
			return DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
		}
	}

	/// <summary>Reads a TDS message payload.</summary>
	public sealed class TdsReader
	{
		public readonly byte[] B;
		public int Pos;

		public TdsReader(byte[] b, int pos = 0) { B = b; Pos = pos; }

		public bool More { get { return Pos < B.Length; } }
		public byte Byte() { return B[Pos++]; }
		public ushort UShort() { ushort v = BitConverter.ToUInt16(B, Pos); Pos += 2; return v; }
		public int Int() { int v = BitConverter.ToInt32(B, Pos); Pos += 4; return v; }
		public long Long() { long v = BitConverter.ToInt64(B, Pos); Pos += 8; return v; }
		public byte[] Bytes(int n) { byte[] r = new byte[n]; Buffer.BlockCopy(B, Pos, r, 0, n); Pos += n; return r; }
		public string Chars(int n) { string s = Encoding.Unicode.GetString(B, Pos, n * 2); Pos += n * 2; return s; }
		public string BVarChar() { return Chars(Byte()); }

		/// <summary>Skips ALL_HEADERS (TDS 7.2+).</summary>
		public void SkipAllHeaders() { int start = Pos; Pos = start + Int(); }

		/// <summary>Reads a TYPE_INFO and the value after it (an RPC parameter); returns the value as SQLite stores it.</summary>
		public object TypedValue()
		{
			byte t = Byte();
			switch (t)
			{
				case 0x30: return (long)Byte();
				case 0x34: return (long)BitConverter.ToInt16(Bytes(2), 0);
				case 0x38: return (long)Int();
				case 0x7F: return Long();
				case 0x32: return Byte() != 0 ? 1L : 0L;
				case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);
				case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
				case 0x3D: return DateTimeValue(8);
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
				{
					Byte();
					int len = Byte();
					if (len == 0) return null;
					switch (t)
					{
						case 0x26: return len == 1 ? Byte() : len == 2 ? BitConverter.ToInt16(Bytes(2), 0) : len == 4 ? (long)Int() : Long();
						case 0x68: return Byte() != 0 ? 1L : 0L;
						case 0x6D: return len == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
						case 0x6F: return DateTimeValue(len);
						case 0x24: return new Guid(Bytes(16)).ToString("D").ToUpperInvariant();
						default: return len == 4 ? Int() / 10000.0 : (((long)Int() << 32) | (uint)Int()) / 10000.0;
					}
				}
				case 0x6A: case 0x6C:
				{
					Byte(); Byte();
					int scale = Byte(), len = Byte();
					if (len == 0) return null;
					bool positive = Byte() == 1;
					BigInteger m = new BigInteger(Bytes(len - 1), true);
					// Decimal and numeric parameters end up as a double here, so large or
					// long-scale values lose digits, unlike SQL Server, which keeps them exact.
					return (double)(positive ? m : -m) / Math.Pow(10, scale);
				}
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
				{
					bool text = t != 0xA5 && t != 0xAD, unicode = t == 0xE7 || t == 0xEF;
					ushort max = UShort();
					if (text) Bytes(5);
					byte[] data;
					if (max == 0xFFFF) data = Plp();
					else { ushort len = UShort(); data = len == 0xFFFF ? null : Bytes(len); }
					if (data == null || !text) return data;
					return unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
				}
				case 0x63: case 0x23: case 0x22:
				{
					Int();
					if (t != 0x22) Bytes(5);
					int len = Int();
					if (len == -1) return null;
					byte[] data = Bytes(len);
					return t == 0x22 ? data : t == 0x63 ? Encoding.Unicode.GetString(data) : (object)Encoding.Latin1.GetString(data);
				}
			}
			throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Type 0x" + t.ToString("X2") + " is not supported.");
		}

		object DateTimeValue(int len)
		{
			DateTime d = len == 4
				? new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort())
				: new DateTime(1900, 1, 1).AddDays(Int()).AddTicks((long)Math.Round((uint)Int() * 10000000.0 / 300));
			return d.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture);
		}

		byte[] Plp()
		{
			if ((ulong)Long() == ulong.MaxValue) return null;
			MemoryStream m = new MemoryStream();
			for (int n = Int(); n != 0; n = Int()) { m.Write(B, Pos, n); Pos += n; }
			return m.ToArray();
		}
	}

	/// <summary>Builds a TDS reply and sends it in packets.</summary>
	public sealed class TdsWriter
	{
		readonly MemoryStream m = new MemoryStream();
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// SQL_Latin1_General_CP1_CI_AS

		public int Length { get { return (int)m.Length; } }
		public void Byte(int b) { m.WriteByte((byte)b); }
		public void Raw(byte[] b) { m.Write(b, 0, b.Length); }
		public void UShort(int v) { Raw(BitConverter.GetBytes((ushort)v)); }
		public void Int(int v) { Raw(BitConverter.GetBytes(v)); }
		public void Long(long v) { Raw(BitConverter.GetBytes(v)); }
		public void BVarChar(string s) { Byte(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
		public void USVarChar(string s) { UShort(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

		/// <summary>Sends what was written as one message (type 4, tabular result) in packets of the given size.</summary>
		public void Send(Stream s, int packetSize, int spid)
		{
			byte[] data = m.ToArray();
			int off = 0, id = 1, chunk = packetSize - 8;
			do
			{
				int n = Math.Min(chunk, data.Length - off);
				byte[] p = new byte[n + 8];
				p[0] = 4;
				p[1] = (byte)(off + n >= data.Length ? 1 : 0);
				p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
				p[4] = (byte)(spid >> 8); p[5] = (byte)spid;
				p[6] = (byte)id++;
				Buffer.BlockCopy(data, off, p, 8, n);
				s.Write(p, 0, p.Length);
				off += n;
			} while (off < data.Length);
			s.Flush();
			m.SetLength(0);
		}

		public void EnvChange(int type, byte[] newValue, byte[] oldValue)
		{
			Byte(0xE3); UShort(3 + newValue.Length + oldValue.Length);
			Byte(type); Byte(newValue.Length); Raw(newValue); Byte(oldValue.Length); Raw(oldValue);
		}

		public void EnvChange(int type, string newValue, string oldValue)
		{
			Byte(0xE3); UShort(3 + 2 * (newValue.Length + oldValue.Length));
			Byte(type); BVarChar(newValue); BVarChar(oldValue);
		}

		public void Collations() { EnvChange(7, Collation, new byte[0]); }

		public void Message(bool error, int number, int cls, string text, string server)
		{
			Byte(error ? 0xAA : 0xAB);
			UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
			// State and line number are always 1 and the procedure name is always empty, unlike
			// SQL Server, which reports the real state, line and procedure of the error.
			Int(number); Byte(1); Byte(cls); USVarChar(text); BVarChar(server); BVarChar(""); Int(1);
		}

		public void LoginAck(string progName)
		{
			Byte(0xAD); UShort(1 + 4 + 1 + progName.Length * 2 + 4);
			// The login acknowledgement always names TDS 7.2 and a fixed server version, whatever
			// the client asked for, unlike SQL Server, which agrees a version with the client.
			Byte(1); Raw(new byte[] { 0x72, 0x09, 0x00, 0x02 });	// TDS 7.2
			BVarChar(progName); Raw(new byte[] { 9, 0, 0x13, 0x88 });
		}

		public const int DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;

		public void Done(int token, int status, long count)
		{
			// The current-command field is the same fixed value for every statement, unlike SQL
			// Server, which sets it to the kind of statement that just ran.
			Byte(token); UShort(status); UShort(0xC1); Long(count);
		}

		public void TypeInfo(SqlType t)
		{
			switch (t.Ty)
			{
				case Ty.Int1: Byte(0x26); Byte(1); break;
				case Ty.Int2: Byte(0x26); Byte(2); break;
				case Ty.Int4: Byte(0x26); Byte(4); break;
				case Ty.Int8: Byte(0x26); Byte(8); break;
				case Ty.Bit: Byte(0x68); Byte(1); break;
				case Ty.Float: Byte(0x6D); Byte(8); break;
				case Ty.DateTime: Byte(0x6F); Byte(8); break;
				case Ty.Guid: Byte(0x24); Byte(16); break;
				// Every decimal column is announced with precision 38, unlike SQL Server, which
				// sends the column's declared precision.
				case Ty.Decimal: Byte(0x6C); Byte(17); Byte(38); Byte(t.Scale); break;
				// Every non-max string or binary column is announced as 8000 bytes long, unlike
				// SQL Server, which sends the column's declared length.
				case Ty.NVarChar: Byte(0xE7); UShort(t.Max ? 0xFFFF : 8000); Raw(Collation); break;
				default: Byte(0xA5); UShort(t.Max ? 0xFFFF : 8000); break;
			}
		}

		/// <summary>Writes a value (as <see cref="SqlType.ToClr"/> gives it) in the form TypeInfo announced.</summary>
		public void Value(SqlType t, object v)
		{
			if (t.Ty == Ty.NVarChar || t.Ty == Ty.VarBinary)
			{
				byte[] b = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
				if (t.Max)
				{
					if (b == null) { Long(-1); return; }
					Long(b.Length);
					if (b.Length > 0) { Int(b.Length); Raw(b); }
					Int(0);
				}
				else if (b == null) UShort(0xFFFF);
				else { UShort(b.Length); Raw(b); }
				return;
			}
			if (v == null) { Byte(0); return; }
			switch (t.Ty)
			{
				case Ty.Int1: Byte(1); Byte((byte)v); break;
				case Ty.Int2: Byte(2); Raw(BitConverter.GetBytes((short)v)); break;
				case Ty.Int4: Byte(4); Int((int)v); break;
				case Ty.Int8: Byte(8); Long((long)v); break;
				case Ty.Bit: Byte(1); Byte((bool)v ? 1 : 0); break;
				case Ty.Float: Byte(8); Raw(BitConverter.GetBytes((double)v)); break;
				case Ty.Guid: Byte(16); Raw(((Guid)v).ToByteArray()); break;
				case Ty.DateTime:
				{
					DateTime d = (DateTime)v;
					int days = (d.Date - new DateTime(1900, 1, 1)).Days;
					long t300 = (long)Math.Round(d.TimeOfDay.Ticks / (10000000.0 / 300));
					if (t300 >= 300L * 86400) { days++; t300 = 0; }
					Byte(8); Int(days); Int((int)(uint)t300);
					break;
				}
				case Ty.Decimal:
				{
					decimal d = (decimal)v;
					BigInteger u = new BigInteger(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, t.Scale)));
					byte[] mag = new byte[16];
					byte[] ub = u.ToByteArray(true);
					Buffer.BlockCopy(ub, 0, mag, 0, Math.Min(16, ub.Length));
					Byte(17); Byte(d < 0 ? 0 : 1); Raw(mag);
					break;
				}
			}
		}
	}

	/// <summary>An error the client gets as a TDS ERROR token (SqlException.Number).</summary>
	public sealed class SqlError : Exception
	{
		public readonly int Number;
		public readonly int Class;
		public SqlError(int number, string message, int cls = 16) : base(message) { Number = number; Class = cls; }
	}
}
