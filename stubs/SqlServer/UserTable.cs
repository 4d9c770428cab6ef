// Stand-in for SQL Server: the Ums database's table dbo.[User] (UMSUserID an identity column), kept in a
// tab-separated text file so that the users survive restarts. Each change is written to the file at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	enum SqlType { Int, VarChar, NVarChar, UniqueIdentifier, Bit, SmallDateTime }

	sealed class Column
	{
		public string Name;
		public SqlType Type;
		public int Size;        // characters for strings
		public bool Nullable;

		public Column(string name, SqlType type, int size, bool nullable)
		{
			Name = name; Type = type; Size = size; Nullable = nullable;
		}
	}

	sealed class UserTable
	{
		public static readonly Column[] Columns =
		{
			new Column("UMSUserID", SqlType.Int, 4, false),
			new Column("UniqueIdentifier", SqlType.UniqueIdentifier, 16, true),
			new Column("EmployeeNumber", SqlType.VarChar, 16, true),
			new Column("FirstName", SqlType.VarChar, 128, true),
			new Column("LastName", SqlType.VarChar, 128, true),
			new Column("Address", SqlType.VarChar, 128, true),
			new Column("ZipCode", SqlType.VarChar, 16, true),
			new Column("City", SqlType.VarChar, 64, true),
			new Column("Email_Work", SqlType.VarChar, 128, false),
			new Column("Email_Private", SqlType.VarChar, 128, true),
			new Column("Birthday", SqlType.SmallDateTime, 4, true),
			new Column("Phone_Work", SqlType.VarChar, 16, true),
			new Column("Phone_Work_Cellular", SqlType.VarChar, 16, true),
			new Column("Phone_Work_Direct", SqlType.VarChar, 16, true),
			new Column("Phone_Private", SqlType.VarChar, 16, true),
			new Column("Phone_Private_Cellular", SqlType.VarChar, 16, true),
			new Column("UID", SqlType.VarChar, 64, true),
			new Column("PWD", SqlType.VarChar, 50, true),
			new Column("RegistrationDate", SqlType.SmallDateTime, 4, true),
			new Column("LastModified", SqlType.SmallDateTime, 4, true),
			new Column("LastLogin", SqlType.SmallDateTime, 4, true),
			new Column("LastPasswordChange", SqlType.SmallDateTime, 4, true),
			new Column("RegistratedByUMSUserID", SqlType.Int, 4, true),
			new Column("ActivatedDate", SqlType.SmallDateTime, 4, true),
			new Column("ResetCode", SqlType.NVarChar, 50, true),
			new Column("IsPasswordHashed", SqlType.Bit, 1, false),
			new Column("FailedLogins", SqlType.Int, 4, false),
			new Column("Disabled", SqlType.Bit, 1, false),
			new Column("DisabledDate", SqlType.SmallDateTime, 4, true),
		};

		public readonly List<object[]> Rows = new List<object[]>();
		public readonly object Lock = new object();
		private readonly string path;
		private int nextId = 1;

		public UserTable(string path)
		{
			this.path = Path.GetFullPath(path);
			if (!File.Exists(this.path))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(this.path));
				Save();
				return;
			}
			string[] lines = File.ReadAllLines(this.path, Encoding.UTF8);
			nextId = int.Parse(lines[0].Split('\t')[1], CultureInfo.InvariantCulture);
			string[] names = lines[1].Split('\t');
			foreach (string line in lines.Skip(2).Where(l => l.Length > 0))
			{
				string[] fields = line.Split('\t');
				object[] row = new object[Columns.Length];
				for (int i = 0; i < names.Length; i++)
				{
					int c = Ordinal(names[i]);
					row[c] = Parse(Columns[c].Type, Unescape(fields[i]));
				}
				Rows.Add(row);
			}
		}

		public static int Ordinal(string name)
		{
			for (int i = 0; i < Columns.Length; i++)
				if (string.Equals(Columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
					return i;
			return -1;
		}

		/// <summary>
		/// SQL Server assigns an identity value itself during the insert, but here the caller takes
		/// it from this counter, and the counter reaches the file only when Save runs next.
		/// </summary>
		public int NextIdentity()
		{
			return nextId++;
		}

		public void Save()
		{
			var sb = new StringBuilder();
			sb.Append("#next UMSUserID\t").Append(nextId.ToString(CultureInfo.InvariantCulture)).Append('\n');
			sb.Append(string.Join("\t", Columns.Select(c => c.Name))).Append('\n');
			foreach (object[] row in Rows)
				sb.Append(string.Join("\t", row.Select(v => Escape(Format(v))))).Append('\n');
			string temp = path + ".tmp";
			File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
			if (File.Exists(path))
				File.Delete(path);
			File.Move(temp, path);
		}

		private static string Format(object v)
		{
			if (v == null) return null;
			// SQL Server rounds a smalldatetime to the nearest minute and rejects dates outside
			// its range, but this stub cuts the seconds off when it writes the file and checks no
			// range; the rows in memory keep the full DateTime until the file is read again.
			if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
			if (v is bool) return (bool)v ? "1" : "0";
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		private static object Parse(SqlType type, string s)
		{
			if (s == null) return null;
			switch (type)
			{
				case SqlType.Int: return int.Parse(s, CultureInfo.InvariantCulture);
				case SqlType.Bit: return s == "1";
				case SqlType.UniqueIdentifier: return new Guid(s);
				case SqlType.SmallDateTime: return DateTime.ParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
				default: return s;
			}
		}

		private static string Escape(string s)
		{
			if (s == null) return "\\N";
			return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		private static string Unescape(string s)
		{
			if (s == "\\N") return null;
			var sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
				char e = s[++i];
				sb.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e == 'r' ? '\r' : e);
			}
			return sb.ToString();
		}
	}
}
