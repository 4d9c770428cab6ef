// Stand-in for SQL Server: the Ums stored procedures that 001_BralenorUms/src/DAL/User.cs calls, worked out
// from the parameters the DAL sends and from its callers, over the table in UserTable.cs:
//   dbo.User_Select                 all users
//   dbo.User_GetByUmsUserID         @umsUserID -> that user
//   dbo.User_Insert                 @<column>... -> inserts, returns the inserted row (new UMSUserID)
//   dbo.User_Update                 @<column>..., @Original_*/@IsNull_* (optimistic), @UMSUserID -> updates
//                                   when the original values still match, returns the row; a password saved
//                                   with IsPasswordHashed = 0 is stored as its SHA1 hash and marked hashed
//   dbo.User_Delete                 @Original_*/@IsNull_* -> deletes only when the original values match
//   dbo.GetUserIdFromEmailWork      @emailWork -> @userID output (NULL if none)
//   dbo.GetUserIdFromResetCode      @resetCode -> @userID output (NULL if none)
//   dbo.AutheticateUser             @userID, @password (SHA1 hex) -> @uniqueidentifier output when the
//                                   password matches (NULL otherwise), @disabled output; sets LastLogin
// Every procedure returns status 0; row counts go in DONEINPROC tokens as SQL Server sends them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn
{
	sealed class Procedures
	{
		static readonly int Id = UserTable.Ordinal("UMSUserID"), Pwd = UserTable.Ordinal("PWD"),
			Hashed = UserTable.Ordinal("IsPasswordHashed"), Email = UserTable.Ordinal("Email_Work"),
			ResetCode = UserTable.Ordinal("ResetCode"), Disabled = UserTable.Ordinal("Disabled"),
			Unique = UserTable.Ordinal("UniqueIdentifier"), LastLogin = UserTable.Ordinal("LastLogin");

		readonly UserTable table;

		public Procedures(UserTable table)
		{
			this.table = table;
		}

		public int Execute(string name, List<Param> ps, TokenWriter tokens)
		{
			string proc = name.Replace("[", "").Replace("]", "");
			proc = proc.Substring(proc.LastIndexOf('.') + 1).ToLowerInvariant();
			lock (table.Lock)
			{
				switch (proc)
				{
					case "user_select":
						Select(tokens, row => true);
						break;
					case "user_getbyumsuserid":
						object id = Arg(ps, "@umsUserID");
						Select(tokens, row => id != null && (int)row[Id] == Convert.ToInt32(id));
						break;
					case "user_insert":
						Insert(ps, tokens);
						break;
					case "user_update":
						Update(ps, tokens);
						break;
					case "user_delete":
						int deleted = table.Rows.RemoveAll(row => Matches(row, ps));
						if (deleted > 0) table.Save();
						tokens.Done(0xFF, Tds.DoneMore | Tds.DoneCount, Tds.CmdDelete, deleted);
						break;
					case "getuseridfromemailwork":
						string email = (string)Arg(ps, "@emailWork");
						SetOutput(ps, "@userID", FindId(row => SqlEquals(row[Email], email)));
						break;
					case "getuseridfromresetcode":
						string code = (string)Arg(ps, "@resetCode");
						SetOutput(ps, "@userID", FindId(row => SqlEquals(row[ResetCode], code)));
						break;
					case "autheticateuser":
						Authenticate(ps);
						break;
					default:
						throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
				}
			}
			return 0;
		}

		static Param Find(List<Param> ps, string name)
		{
			return ps.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		static object Arg(List<Param> ps, string name)
		{
			Param p = Find(ps, name);
			return p == null ? null : p.Value;
		}

		static void SetOutput(List<Param> ps, string name, object value)
		{
			Param p = Find(ps, name);
			if (p != null) p.Value = value;
		}

		object FindId(Func<object[], bool> where)
		{
			object[] row = table.Rows.FirstOrDefault(where);
			return row == null ? null : row[Id];
		}

		void Select(TokenWriter tokens, Func<object[], bool> where)
		{
			List<object[]> rows = table.Rows.Where(where).OrderBy(r => (int)r[Id]).ToList();
			tokens.ColMetadata(UserTable.Columns);
			foreach (object[] row in rows)
				tokens.Row(row);
			tokens.Done(0xFF, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, rows.Count);
		}

		void Insert(List<Param> ps, TokenWriter tokens)
		{
			object[] row = new object[UserTable.Columns.Length];
			Assign(row, ps);
			row[Id] = table.NextIdentity();
			table.Rows.Add(row);
			table.Save();
			tokens.Done(0xFF, Tds.DoneMore | Tds.DoneCount, Tds.CmdInsert, 1);
			Select(tokens, r => r == row);
		}

		void Update(List<Param> ps, TokenWriter tokens)
		{
			object[] row = table.Rows.FirstOrDefault(r => Matches(r, ps));
			if (row != null)
			{
				object[] changed = (object[])row.Clone();
				Assign(changed, ps);
				if (!(bool)changed[Hashed] && changed[Pwd] != null)
				{
					changed[Pwd] = Sha1((string)changed[Pwd]);
					changed[Hashed] = true;
				}
				changed.CopyTo(row, 0);
				table.Save();
			}
			tokens.Done(0xFF, Tds.DoneMore | Tds.DoneCount, Tds.CmdUpdate, row == null ? 0 : 1);
			object id = Arg(ps, "@UMSUserID") ?? Arg(ps, "@Original_UMSUserID");
			Select(tokens, r => id != null && (int)r[Id] == Convert.ToInt32(id));
		}

		void Authenticate(List<Param> ps)
		{
			object id = Arg(ps, "@userID");
			string password = (string)Arg(ps, "@password");
			object[] row = id == null ? null : table.Rows.FirstOrDefault(r => (int)r[Id] == Convert.ToInt32(id));
			object unique = null;
			if (row != null && row[Pwd] != null && password != null)
			{
				string stored = (bool)row[Hashed] ? (string)row[Pwd] : Sha1((string)row[Pwd]);
				if (string.Equals(stored, password, StringComparison.OrdinalIgnoreCase))
				{
					unique = row[Unique];
					if (!(bool)row[Disabled])
					{
						row[LastLogin] = Tds.RoundToMinute(DateTime.Now);
						table.Save();
					}
				}
			}
			SetOutput(ps, "@uniqueidentifier", unique);
			SetOutput(ps, "@disabled", row == null ? null : row[Disabled]);
		}

		/// <summary>Sets every column but the identity from its @column parameter.</summary>
		static void Assign(object[] row, List<Param> ps)
		{
			for (int i = 0; i < UserTable.Columns.Length; i++)
			{
				Column c = UserTable.Columns[i];
				if (i == Id) continue;
				object v = Coerce(c, Arg(ps, "@" + c.Name));
				if (v == null && !c.Nullable)
				{
					if (c.Type != SqlType.Bit && c.Type != SqlType.Int)
						throw new SqlError(515, 16, "Cannot insert the value NULL into column '" + c.Name + "', table 'Ums.dbo.User'; column does not allow nulls.");
					v = c.Type == SqlType.Bit ? (object)false : 0;   // column default
				}
				row[i] = v;
			}
		}

		/// <summary>WHERE UMSUserID = @Original_UMSUserID AND ((@IsNull_X = 1 AND X IS NULL) OR X = @Original_X)...</summary>
		static bool Matches(object[] row, List<Param> ps)
		{
			if (Find(ps, "@Original_UMSUserID") == null) return false;
			for (int i = 0; i < UserTable.Columns.Length; i++)
			{
				Column c = UserTable.Columns[i];
				Param original = Find(ps, "@Original_" + c.Name);
				if (original == null) continue;
				object isNull = Arg(ps, "@IsNull_" + c.Name);
				if (isNull != null && Convert.ToInt32(isNull) == 1)
				{
					if (row[i] != null) return false;
				}
				else if (!SqlEquals(row[i], Coerce(c, original.Value)))
					return false;
			}
			return true;
		}

		/// <summary>SQL equality: NULL equals nothing; strings case-insensitive, trailing blanks ignored.</summary>
		static bool SqlEquals(object a, object b)
		{
			if (a == null || b == null) return false;
			if (a is string)
				return string.Equals(((string)a).TrimEnd(' '), ((string)b).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
			return a.Equals(b);
		}

		static object Coerce(Column c, object v)
		{
			if (v == null) return null;
			switch (c.Type)
			{
				case SqlType.Int: return Convert.ToInt32(v);
				case SqlType.Bit: return Convert.ToBoolean(v);
				case SqlType.UniqueIdentifier: return v is Guid ? v : new Guid(v.ToString());
				case SqlType.SmallDateTime: return Tds.RoundToMinute(Convert.ToDateTime(v));
				default:
					string s = Convert.ToString(v);
					if (s.Length > c.Size)
						throw new SqlError(8152, 16, "String or binary data would be truncated (column '" + c.Name + "').");
					return s;
			}
		}

		/// <summary>The password hash the DAL sends: SHA1 of the UTF-8 bytes, upper-case hex.</summary>
		static string Sha1(string password)
		{
			using (SHA1 sha = SHA1.Create())
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("X2")));
		}
	}
}
