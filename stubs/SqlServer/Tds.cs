// Stand-in for SQL Server: the TDS 7.4 encoding it needs ([MS-TDS]): packets, the token stream the server
// writes (LOGINACK, ENVCHANGE, COLMETADATA, ROW, RETURNSTATUS, RETURNVALUE, ERROR, DONE...) and the typed
// values in RPC parameters. Integers are little-endian except in packet headers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>One RPC parameter as the client sent it.</summary>
	sealed class Param
	{
		public string Name;
		public bool Output;
		public SqlType Type;
		public int Size;       // characters for strings
		public object Value;   // null for NULL
	}

	sealed class SqlError : Exception
	{
		public readonly int Number;
		public readonly byte Class;

		public SqlError(int number, byte @class, string message) : base(message)
		{
			Number = number; Class = @class;
		}
	}

	static class Tds
	{
		// SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags, sort id 52 (code page 1252).
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		public static readonly Encoding Ansi = GetAnsi();
		static readonly DateTime Epoch = new DateTime(1900, 1, 1);

		public const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
		public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;

		static Encoding GetAnsi()
		{
			try { return Encoding.GetEncoding(1252); }
			catch (Exception) { return Encoding.GetEncoding(28591); }
		}

		public static DateTime RoundToMinute(DateTime d)
		{
			return new DateTime((d.Ticks + TimeSpan.TicksPerMinute / 2) / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute);
		}

		public static string ReadBVarChar(BinaryReader r)
		{
			int chars = r.ReadByte();
			return Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
		}

		/// <summary>Reads TYPE_INFO and the value of one RPC parameter.</summary>
		public static void ReadTypedValue(BinaryReader r, Param p)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26: case 0x68: case 0x24: case 0x6F:   // INTN, BITN, GUID, DATETIMN: byte length
					p.Size = r.ReadByte();
					int len = r.ReadByte();
					byte[] b = r.ReadBytes(len);
					if (type == 0x26)
					{
						p.Type = SqlType.Int;
						p.Value = len == 0 ? null : len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0)
							: len == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
					}
					else if (type == 0x68) { p.Type = SqlType.Bit; p.Value = len == 0 ? null : (object)(b[0] != 0); }
					else if (type == 0x24) { p.Type = SqlType.UniqueIdentifier; p.Value = len == 0 ? null : (object)new Guid(b); }
					else
					{
						p.Type = SqlType.SmallDateTime;
						if (len == 4)
							p.Value = Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
						else if (len == 8)   // datetime: days and 1/300 seconds
							p.Value = RoundToMinute(Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
					}
					break;
				case 0xA7: case 0xAF: case 0xE7: case 0xEF:   // BIGVARCHAR, BIGCHAR, NVARCHAR, NCHAR
					bool unicode = type >= 0xE7;
					int max = r.ReadUInt16();
					r.ReadBytes(5);   // collation
					byte[] data;
					if (max == 0xFFFF)
						data = ReadPlp(r);
					else
					{
						int n = r.ReadUInt16();
						data = n == 0xFFFF ? null : r.ReadBytes(n);
					}
					p.Type = unicode ? SqlType.NVarChar : SqlType.VarChar;
					p.Size = max == 0xFFFF ? int.MaxValue : unicode ? max / 2 : max;
					p.Value = data == null ? null : (unicode ? Encoding.Unicode : Ansi).GetString(data);
					break;
				default:
					// Only the integer, bit, GUID, date-time and character types above are read.
					// Any other parameter type, which SQL Server would accept, ends the call with
					// error 8016.
					throw new SqlError(8016, 16, string.Format("Parameter {0}: data type 0x{1:X2} is not supported by the stand-in.", p.Name, type));
			}
		}

		static byte[] ReadPlp(BinaryReader r)
		{
			ulong total = r.ReadUInt64();
			if (total == ulong.MaxValue) return null;
			var ms = new MemoryStream();
			for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
				ms.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
			return ms.ToArray();
		}
	}

	/// <summary>Builds the token stream of one server response.</summary>
	sealed class TokenWriter
	{
		readonly MemoryStream ms = new MemoryStream();
		readonly BinaryWriter w;

		public TokenWriter()
		{
			w = new BinaryWriter(ms, Encoding.Unicode);
		}

		public byte[] ToArray()
		{
			w.Flush();
			return ms.ToArray();
		}

		void BVarChar(string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		void UsVarChar(string s)
		{
			w.Write((ushort)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		/// <summary>A token with a USHORT length: the body is written by the action.</summary>
		void Sized(byte token, Action<BinaryWriter> body)
		{
			var inner = new MemoryStream();
			var bw = new BinaryWriter(inner);
			body(bw);
			bw.Flush();
			w.Write(token);
			w.Write((ushort)inner.Length);
			w.Write(inner.ToArray());
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			Sized(0xE3, b =>
			{
				b.Write(type);
				b.Write((byte)newValue.Length); b.Write(Encoding.Unicode.GetBytes(newValue));
				b.Write((byte)oldValue.Length); b.Write(Encoding.Unicode.GetBytes(oldValue));
			});
		}

		public void EnvChangeCollation()
		{
			Sized(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Tds.Collation); b.Write((byte)0); });
		}

		public void LoginAck()
		{
			// The login acknowledgement always reports the same product name and version, whatever
			// the client asked for.
			Sized(0xAD, b =>
			{
				b.Write((byte)1);                                    // interface: T-SQL
				b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });      // TDS 7.4, high byte first
				string name = "Microsoft SQL Server";
				b.Write((byte)name.Length); b.Write(Encoding.Unicode.GetBytes(name));
				b.Write(new byte[] { 14, 0, 0, 1 });                 // server version 14.0.1
			});
		}

		public void Error(int number, byte @class, string message, string procName)
		{
			Sized(0xAA, b =>
			{
				b.Write(number);
				b.Write((byte)1);          // state
				b.Write(@class);
				b.Write((ushort)message.Length); b.Write(Encoding.Unicode.GetBytes(message));
				string server = "127.0.0.1";
				b.Write((byte)server.Length); b.Write(Encoding.Unicode.GetBytes(server));
				b.Write((byte)procName.Length); b.Write(Encoding.Unicode.GetBytes(procName));
				b.Write(1);                // line number
			});
		}

		public void Done(byte token, ushort status, ushort curCmd, long rowCount)
		{
			w.Write(token);
			w.Write(status);
			w.Write(curCmd);
			w.Write(rowCount);
		}

		public void ColMetadata(IList<Column> columns)
		{
			w.Write((byte)0x81);
			w.Write((ushort)columns.Count);
			foreach (Column c in columns)
			{
				w.Write(0u);                                                 // user type
				w.Write((ushort)0x0009);   // nullable, updateable: the client then reads the N types written here
				TypeInfo(c.Type, c.Size);
				BVarChar(c.Name);
			}
		}

		public void Row(object[] values)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < values.Length; i++)
				Value(UserTable.Columns[i].Type, values[i]);
		}

		public void ReturnStatus(int value)
		{
			w.Write((byte)0x79);
			w.Write(value);
		}

		public void ReturnValue(int ordinal, Param p)
		{
			w.Write((byte)0xAC);
			w.Write((ushort)ordinal);
			BVarChar(p.Name);
			w.Write((byte)0x01);      // output parameter
			w.Write(0u);              // user type
			w.Write((ushort)0x0009);  // nullable, updateable
			TypeInfo(p.Type, p.Size);
			Value(p.Type, p.Value);
		}

		void TypeInfo(SqlType type, int size)
		{
			switch (type)
			{
				case SqlType.Int: w.Write((byte)0x26); w.Write((byte)4); break;
				case SqlType.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
				case SqlType.UniqueIdentifier: w.Write((byte)0x24); w.Write((byte)16); break;
				case SqlType.SmallDateTime: w.Write((byte)0x6F); w.Write((byte)4); break;
				case SqlType.VarChar: w.Write((byte)0xA7); w.Write((ushort)Math.Min(size, 8000)); w.Write(Tds.Collation); break;
				case SqlType.NVarChar: w.Write((byte)0xE7); w.Write((ushort)Math.Min(size * 2, 8000)); w.Write(Tds.Collation); break;
			}
		}

		void Value(SqlType type, object v)
		{
			if (v == null)
			{
				if (type == SqlType.VarChar || type == SqlType.NVarChar) w.Write((ushort)0xFFFF);
				else w.Write((byte)0);
				return;
			}
			switch (type)
			{
				case SqlType.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
				case SqlType.Bit: w.Write((byte)1); w.Write((byte)((bool)v ? 1 : 0)); break;
				case SqlType.UniqueIdentifier: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
				case SqlType.SmallDateTime:
					DateTime d = (DateTime)v;
					w.Write((byte)4);
					w.Write((ushort)(d.Date - new DateTime(1900, 1, 1)).Days);
					w.Write((ushort)d.TimeOfDay.TotalMinutes);
					break;
				default:
					byte[] bytes = (type == SqlType.NVarChar ? Encoding.Unicode : Tds.Ansi).GetBytes((string)v);
					w.Write((ushort)bytes.Length);
					w.Write(bytes);
					break;
			}
		}
	}
}
