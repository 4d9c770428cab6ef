// The typed DataSet of the UMS user store, in its plainest form: the table User with the 29 columns that
// DAL/User.cs maps (typed as the DAL's parameters, UMSUserID an auto-increment key) and the members the
// code calls on the set, the table and the row. Reading a DBNull column through a typed property throws
// StrongTypingException, as in a designer-generated DataSet.
namespace galneLin.Ums.Entities
{
	/// <summary>
	/// The attribute makes design tools open this class as plain code rather than in the component
	/// designer. It has no effect at run time.
	/// </summary>
	[global::System.ComponentModel.DesignerCategoryAttribute("code")]
	public class UmsDataSet : global::System.Data.DataSet
	{
		/// <summary>
		/// This is the set's one typed table, returned by User. It must be the same object as
		/// Tables["User"], which is why Clone re-points it.
		/// </summary>
		private UserDataTable tableUser;

		/// <summary>
		/// Registers the User table in Tables. That lets Clone find it again by the name "User" and
		/// lets DataSet operations such as merging or serialising see it.
		/// </summary>
		public UmsDataSet()
		{
			this.DataSetName = "UmsDataSet";
			this.tableUser = new UserDataTable();
			this.Tables.Add(this.tableUser);
		}

		public UserDataTable User
		{
			get { return this.tableUser; }
		}

		public override global::System.Data.DataSet Clone()
		{
			// base.Clone makes a new UmsDataSet and rebuilds its tables from this set's schema
			// through UserDataTable.CreateInstance. The copy's Tables therefore holds an empty
			// UserDataTable, so the cast below holds.
			UmsDataSet cln = (UmsDataSet)base.Clone();
			// The field set by the copy's constructor no longer names the table that base.Clone
			// left in Tables. Without this line, cln.User would return a table outside the copy.
			cln.tableUser = (UserDataTable)cln.Tables["User"];
			return cln;
		}

		/// <summary>
		/// Enumerating the table walks Rows, so foreach gives each row as object. Every one is a
		/// UserRow, because the table makes rows only through NewRowFromBuilder.
		/// </summary>
		public class UserDataTable : global::System.Data.DataTable, global::System.Collections.IEnumerable
		{
			public UserDataTable()
			{
				this.TableName = "User";
				// The table fills in the key: seed -1 and step -1 give the first new row -1, the
				// next -2, and so on. With Unique and PrimaryKey set, adding a row whose UMSUserID
				// is already present throws ConstraintException, and Rows.Find can look rows up by
				// this column.
				global::System.Data.DataColumn key = this.AddColumn("UMSUserID", typeof(int), -1);
				key.AutoIncrement = true;
				key.AutoIncrementSeed = -1;
				key.AutoIncrementStep = -1;
				key.AllowDBNull = false;
				key.Unique = true;
				this.PrimaryKey = new global::System.Data.DataColumn[] { key };
				// Every column from here on allows DBNull and has no DefaultValue. A new row
				// therefore holds DBNull in each of them until it is assigned.
				this.AddColumn("UniqueIdentifier", typeof(global::System.Guid), -1);
				this.AddColumn("EmployeeNumber", typeof(string), 16);
				this.AddColumn("FirstName", typeof(string), 128);
				this.AddColumn("LastName", typeof(string), 128);
				this.AddColumn("Address", typeof(string), 128);
				this.AddColumn("ZipCode", typeof(string), 16);
				this.AddColumn("City", typeof(string), 64);
				this.AddColumn("Email_Work", typeof(string), 128);
				this.AddColumn("Email_Private", typeof(string), 128);
				this.AddColumn("Birthday", typeof(global::System.DateTime), -1);
				this.AddColumn("Phone_Work", typeof(string), 16);
				this.AddColumn("Phone_Work_Cellular", typeof(string), 16);
				this.AddColumn("Phone_Work_Direct", typeof(string), 16);
				this.AddColumn("Phone_Private", typeof(string), 16);
				this.AddColumn("Phone_Private_Cellular", typeof(string), 16);
				this.AddColumn("UID", typeof(string), 64);
				this.AddColumn("PWD", typeof(string), 50);
				this.AddColumn("RegistrationDate", typeof(global::System.DateTime), -1);
				this.AddColumn("LastModified", typeof(global::System.DateTime), -1);
				this.AddColumn("LastLogin", typeof(global::System.DateTime), -1);
				this.AddColumn("LastPasswordChange", typeof(global::System.DateTime), -1);
				this.AddColumn("RegistratedByUMSUserID", typeof(int), -1);
				this.AddColumn("ActivatedDate", typeof(global::System.DateTime), -1);
				this.AddColumn("ResetCode", typeof(string), 50);
				this.AddColumn("IsPasswordHashed", typeof(bool), -1);
				this.AddColumn("FailedLogins", typeof(int), -1);
				this.AddColumn("Disabled", typeof(bool), -1);
				this.AddColumn("DisabledDate", typeof(global::System.DateTime), -1);
			}

			/// <summary>
			/// A positive maxLength becomes the column's MaxLength, and a longer string is refused
			/// when assigned: EmployeeNumber allows 16 characters, so a 17-character value throws.
			/// -1, passed for the non-string columns, leaves MaxLength at its default of no limit.
			/// </summary>
			private global::System.Data.DataColumn AddColumn(string name, global::System.Type type, int maxLength)
			{
				global::System.Data.DataColumn column = new global::System.Data.DataColumn(name, type);
				if (maxLength > 0)
				{
					column.MaxLength = maxLength;
				}
				this.Columns.Add(column);
				return column;
			}

			public int Count
			{
				get { return this.Rows.Count; }
			}

			/// <summary>
			/// Gives positional access to Rows in their current order. An index outside 0..Count-1
			/// throws from the underlying row collection.
			/// </summary>
			public UserRow this[int index]
			{
				get { return (UserRow)this.Rows[index]; }
			}

			/// <summary>
			/// NewRow goes through NewRowFromBuilder, so the cast always holds. The row stays
			/// detached, counted neither in Rows nor in Count, until AddUserRow is called.
			/// </summary>
			public UserRow NewUserRow()
			{
				return (UserRow)this.NewRow();
			}

			/// <summary>
			/// Rows.Add checks the primary key when the row joins the table. A row already in a
			/// table, or one made by another table, is refused.
			/// </summary>
			public void AddUserRow(UserRow row)
			{
				this.Rows.Add(row);
			}

			public global::System.Collections.IEnumerator GetEnumerator()
			{
				return this.Rows.GetEnumerator();
			}

			/// <summary>
			/// DataTable.Clone and Copy create the new table through this method. Copies, including
			/// those made by UmsDataSet.Clone, thus stay UserDataTable, and the cast there holds.
			/// </summary>
			protected override global::System.Data.DataTable CreateInstance()
			{
				return new UserDataTable();
			}

			protected override global::System.Type GetRowType()
			{
				return typeof(UserRow);
			}

			/// <summary>
			/// Every row the table creates, whether by NewRow or while loading or merging data, is
			/// built here, so casting any of its rows to UserRow is valid. GetRowType above reports
			/// the same type.
			/// </summary>
			protected override global::System.Data.DataRow NewRowFromBuilder(global::System.Data.DataRowBuilder builder)
			{
				return new UserRow(builder);
			}
		}

		/// <summary>
		/// Each property reads through Get and writes through the row indexer, so the column types
		/// and MaxLength still apply on assignment. Only ResetCode and DisabledDate can be set back
		/// to DBNull through this class; for any column, IsNull(name) tests for DBNull without
		/// throwing.
		/// </summary>
		public class UserRow : global::System.Data.DataRow
		{
			internal UserRow(global::System.Data.DataRowBuilder rb) : base(rb)
			{
			}

			/// <summary>
			/// Once the row is in the table this is never DBNull, since the key column disallows
			/// null, so this getter does not throw for added rows.
			/// </summary>
			public int UMSUserID
			{
				get { return this.Get<int>("UMSUserID"); }
				set { this["UMSUserID"] = value; }
			}

			public global::System.Guid UniqueIdentifier
			{
				get { return this.Get<global::System.Guid>("UniqueIdentifier"); }
				set { this["UniqueIdentifier"] = value; }
			}

			public string EmployeeNumber
			{
				get { return this.Get<string>("EmployeeNumber"); }
				set { this["EmployeeNumber"] = value; }
			}

			public string FirstName
			{
				get { return this.Get<string>("FirstName"); }
				set { this["FirstName"] = value; }
			}

			public string LastName
			{
				get { return this.Get<string>("LastName"); }
				set { this["LastName"] = value; }
			}

			public string Address
			{
				get { return this.Get<string>("Address"); }
				set { this["Address"] = value; }
			}

			public string ZipCode
			{
				get { return this.Get<string>("ZipCode"); }
				set { this["ZipCode"] = value; }
			}

			public string City
			{
				get { return this.Get<string>("City"); }
				set { this["City"] = value; }
			}

			public string Email_Work
			{
				get { return this.Get<string>("Email_Work"); }
				set { this["Email_Work"] = value; }
			}

			public string Email_Private
			{
				get { return this.Get<string>("Email_Private"); }
				set { this["Email_Private"] = value; }
			}

			public global::System.DateTime Birthday
			{
				get { return this.Get<global::System.DateTime>("Birthday"); }
				set { this["Birthday"] = value; }
			}

			public string Phone_Work
			{
				get { return this.Get<string>("Phone_Work"); }
				set { this["Phone_Work"] = value; }
			}

			public string Phone_Work_Cellular
			{
				get { return this.Get<string>("Phone_Work_Cellular"); }
				set { this["Phone_Work_Cellular"] = value; }
			}

			public string Phone_Work_Direct
			{
				get { return this.Get<string>("Phone_Work_Direct"); }
				set { this["Phone_Work_Direct"] = value; }
			}

			public string Phone_Private
			{
				get { return this.Get<string>("Phone_Private"); }
				set { this["Phone_Private"] = value; }
			}

			public string Phone_Private_Cellular
			{
				get { return this.Get<string>("Phone_Private_Cellular"); }
				set { this["Phone_Private_Cellular"] = value; }
			}

			public string UID
			{
				get { return this.Get<string>("UID"); }
				set { this["UID"] = value; }
			}

			public string PWD
			{
				get { return this.Get<string>("PWD"); }
				set { this["PWD"] = value; }
			}

			public global::System.DateTime RegistrationDate
			{
				get { return this.Get<global::System.DateTime>("RegistrationDate"); }
				set { this["RegistrationDate"] = value; }
			}

			public global::System.DateTime LastModified
			{
				get { return this.Get<global::System.DateTime>("LastModified"); }
				set { this["LastModified"] = value; }
			}

			public global::System.DateTime LastLogin
			{
				get { return this.Get<global::System.DateTime>("LastLogin"); }
				set { this["LastLogin"] = value; }
			}

			public global::System.DateTime LastPasswordChange
			{
				get { return this.Get<global::System.DateTime>("LastPasswordChange"); }
				set { this["LastPasswordChange"] = value; }
			}

			public int RegistratedByUMSUserID
			{
				get { return this.Get<int>("RegistratedByUMSUserID"); }
				set { this["RegistratedByUMSUserID"] = value; }
			}

			public global::System.DateTime ActivatedDate
			{
				get { return this.Get<global::System.DateTime>("ActivatedDate"); }
				set { this["ActivatedDate"] = value; }
			}

			public string ResetCode
			{
				get { return this.Get<string>("ResetCode"); }
				set { this["ResetCode"] = value; }
			}

			public bool IsPasswordHashed
			{
				get { return this.Get<bool>("IsPasswordHashed"); }
				set { this["IsPasswordHashed"] = value; }
			}

			/// <summary>
			/// An unset count is DBNull, not 0. On a new row, FailedLogins = FailedLogins + 1
			/// throws in the getter, so the column must be given a value first.
			/// </summary>
			public int FailedLogins
			{
				get { return this.Get<int>("FailedLogins"); }
				set { this["FailedLogins"] = value; }
			}

			public bool Disabled
			{
				get { return this.Get<bool>("Disabled"); }
				set { this["Disabled"] = value; }
			}

			public global::System.DateTime DisabledDate
			{
				get { return this.Get<global::System.DateTime>("DisabledDate"); }
				set { this["DisabledDate"] = value; }
			}

			/// <summary>
			/// After this call the DisabledDate getter throws again. Code reading a row whose date
			/// may be cleared should test IsNull("DisabledDate") first.
			/// </summary>
			public void SetDisabledDateNull()
			{
				this["DisabledDate"] = global::System.Convert.DBNull;
			}

			/// <summary>
			/// Same as SetDisabledDateNull, for ResetCode: afterwards the string getter throws
			/// instead of returning null.
			/// </summary>
			public void SetResetCodeNull()
			{
				this["ResetCode"] = global::System.Convert.DBNull;
			}

			/// <summary>
			/// The indexer yields DBNull.Value, not null, for an empty column, so that is what the
			/// check compares against. Otherwise the value is unboxed, which works because each
			/// column's DataType is exactly the property's type, such as int for FailedLogins.
			/// Get&lt;long&gt; on that column would throw InvalidCastException.
			/// </summary>
			private T Get<T>(string column)
			{
				object value = this[column];
				if (value == global::System.DBNull.Value)
				{
					throw new global::System.Data.StrongTypingException("The value for column '" + column + "' in table 'User' is DBNull.", null);
				}
				return (T)value;
			}
		}
	}
}
