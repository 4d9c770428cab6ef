/*
 * Reads and writes user records in SQL Server through stored procedures, using UserRow datasets.
 * One adapter fills and saves whole user tables, a second loads a single user by id, and three
 * standalone commands look up a user id by work email or reset code and check a password. Before
 * each insert or update, the RowUpdating handler validates the row and hashes its password. After
 * an insert, the RowUpdated handler raises UserAdded. Parameter values are written into shared
 * command fields just before each call, so they persist on the instance between calls.
 */
#pragma warning disable 1591

namespace Bralenor.Ums.DAL {
    
    
    /// <summary>
    ///Represents the DataAccessLayer for User-entities.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.ComponentModel.ToolboxItem(true)]
    [global::System.ComponentModel.DataObjectAttribute(true)]
    [global::System.ComponentModel.Designer("Microsoft.VSDesigner.DataSource.Design.TableAdapterDesigner, Microsoft.VSDesigner" +
        ", Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [global::System.Diagnostics.DebuggerStepThrough()]
    internal sealed class User : global::System.ComponentModel.Component {

        /// <summary>
        /// Only GetUserIdFromEmailWork writes to this logger.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(User).FullName);
        
        /// <summary>
        /// Used by the three scalar commands; each method opens it before executing and closes it
        /// in a finally block.
        /// </summary>
        private global::System.Data.SqlClient.SqlConnection umsConnection;
        
        private global::System.Data.SqlClient.SqlDataAdapter userUpdateAdapter;
        
        private global::System.Data.SqlClient.SqlCommand deleteUserCommand;
        
        private global::System.Data.SqlClient.SqlCommand insertUserCommand;
        
        private global::System.Data.SqlClient.SqlCommand selectSingleUserCommand;

        private global::System.Data.SqlClient.SqlCommand updateUserCommand;
        
        private global::System.Data.SqlClient.SqlCommand getUserIdFromEmailWorkCommand;

        private global::System.Data.SqlClient.SqlCommand getUserIdFromResetCodeCommand;
        
        private global::System.Data.SqlClient.SqlCommand authenticateUserCommand;

        private global::System.Data.SqlClient.SqlCommand getUserByUmsUserIDCommand;

        /// <summary>
        /// Used by the adapter commands; Fill and Update open and close it themselves when it is
        /// closed.
        /// </summary>
        private global::System.Data.SqlClient.SqlConnection adapterConnection;

        private global::System.Data.SqlClient.SqlDataAdapter getUserByUmsUserIDAdapter;
        
        public event Bralenor.Ums.Common.UserAddedHandler UserAdded;
        /// <summary>
        /// Called from userUpdateAdapter_RowUpdated once per inserted row; when no handler is
        /// attached, nothing happens.
        /// </summary>
        public void OnUserAdded(galneLin.Ums.Entities.UmsDataSet.UserRow user)
        {
            if (UserAdded != null)
            {
                UserAdded(this, user);
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public User(global::System.ComponentModel.IContainer container) {
            // Adding the component to the container lets the container dispose it along with its
            // other components.
            container.Add(this);
            this.InitializeComponent();
            // Must follow InitializeComponent, which creates both connections and gives them
            // designer-time strings that this line replaces with the configured one.
            this.umsConnection.ConnectionString = Common.ConfigurationSettings.Instance.ConnectionString;
            this.adapterConnection.ConnectionString = Common.ConfigurationSettings.Instance.ConnectionString;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public User() {
            this.InitializeComponent();
            this.umsConnection.ConnectionString = Common.ConfigurationSettings.Instance.ConnectionString;
            this.adapterConnection.ConnectionString = Common.ConfigurationSettings.Instance.ConnectionString;
        }
        
        /// <summary>
        /// With MissingMappingAction.Error, Fill throws if a result column has no mapping in the
        /// "User" table mapping. The delete and update commands send each column's original value,
        /// and most send an IsNull_ flag (sourceColumnNullMapping true) that is 1 when that
        /// original was null. This lets the procedures match rows whose original values were null.
        /// The update command also sends the current UMSUserID. The select command takes no input
        /// parameters.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        private void InitializeComponent() {
            this.umsConnection = new global::System.Data.SqlClient.SqlConnection();
            this.userUpdateAdapter = new global::System.Data.SqlClient.SqlDataAdapter();
            this.deleteUserCommand = new global::System.Data.SqlClient.SqlCommand();
            this.adapterConnection = new global::System.Data.SqlClient.SqlConnection();
            this.insertUserCommand = new global::System.Data.SqlClient.SqlCommand();
            this.selectSingleUserCommand = new global::System.Data.SqlClient.SqlCommand();
            this.updateUserCommand = new global::System.Data.SqlClient.SqlCommand();
            this.getUserIdFromEmailWorkCommand = new global::System.Data.SqlClient.SqlCommand();
            this.getUserIdFromResetCodeCommand = new global::System.Data.SqlClient.SqlCommand();
            this.authenticateUserCommand = new global::System.Data.SqlClient.SqlCommand();
            this.getUserByUmsUserIDAdapter = new global::System.Data.SqlClient.SqlDataAdapter();
            this.getUserByUmsUserIDCommand = new global::System.Data.SqlClient.SqlCommand();
            // 
            // umsConnection
            // 
            this.umsConnection.ConnectionString = @"data source=dbserver.example;initial catalog=ums;password=<password>;persist security info=True;user id=ums;workstation id=workstation.example;packet size=4096";
            this.umsConnection.FireInfoMessageEventOnUserErrors = false;
            // 
            // userUpdateAdapter
            // 
            this.userUpdateAdapter.DeleteCommand = this.deleteUserCommand;
            this.userUpdateAdapter.InsertCommand = this.insertUserCommand;
            this.userUpdateAdapter.MissingMappingAction = global::System.Data.MissingMappingAction.Error;
            this.userUpdateAdapter.SelectCommand = this.selectSingleUserCommand;
            this.userUpdateAdapter.TableMappings.AddRange(new global::System.Data.Common.DataTableMapping[] {
                        new global::System.Data.Common.DataTableMapping("Table", "User", new global::System.Data.Common.DataColumnMapping[] {
                                new global::System.Data.Common.DataColumnMapping("UMSUserID", "UMSUserID"),
                                new global::System.Data.Common.DataColumnMapping("UniqueIdentifier", "UniqueIdentifier"),
                                new global::System.Data.Common.DataColumnMapping("EmployeeNumber", "EmployeeNumber"),
                                new global::System.Data.Common.DataColumnMapping("FirstName", "FirstName"),
                                new global::System.Data.Common.DataColumnMapping("LastName", "LastName"),
                                new global::System.Data.Common.DataColumnMapping("Address", "Address"),
                                new global::System.Data.Common.DataColumnMapping("ZipCode", "ZipCode"),
                                new global::System.Data.Common.DataColumnMapping("City", "City"),
                                new global::System.Data.Common.DataColumnMapping("Email_Work", "Email_Work"),
                                new global::System.Data.Common.DataColumnMapping("Email_Private", "Email_Private"),
                                new global::System.Data.Common.DataColumnMapping("Birthday", "Birthday"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Work", "Phone_Work"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Work_Cellular", "Phone_Work_Cellular"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Work_Direct", "Phone_Work_Direct"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Private", "Phone_Private"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Private_Cellular", "Phone_Private_Cellular"),
                                new global::System.Data.Common.DataColumnMapping("UID", "UID"),
                                new global::System.Data.Common.DataColumnMapping("PWD", "PWD"),
                                new global::System.Data.Common.DataColumnMapping("RegistrationDate", "RegistrationDate"),
                                new global::System.Data.Common.DataColumnMapping("LastModified", "LastModified"),
                                new global::System.Data.Common.DataColumnMapping("LastLogin", "LastLogin"),
                                new global::System.Data.Common.DataColumnMapping("LastPasswordChange", "LastPasswordChange"),
                                new global::System.Data.Common.DataColumnMapping("RegistratedByUMSUserID", "RegistratedByUMSUserID"),
                                new global::System.Data.Common.DataColumnMapping("ActivatedDate", "ActivatedDate"),
                                new global::System.Data.Common.DataColumnMapping("ResetCode", "ResetCode"),
                                new global::System.Data.Common.DataColumnMapping("IsPasswordHashed", "IsPasswordHashed"),
                                new global::System.Data.Common.DataColumnMapping("FailedLogins", "FailedLogins"),
                                new global::System.Data.Common.DataColumnMapping("Disabled", "Disabled"),
                                new global::System.Data.Common.DataColumnMapping("DisabledDate", "DisabledDate")})});
            this.userUpdateAdapter.UpdateCommand = this.updateUserCommand;
            this.userUpdateAdapter.RowUpdated += new global::System.Data.SqlClient.SqlRowUpdatedEventHandler(userUpdateAdapter_RowUpdated);
            this.userUpdateAdapter.RowUpdating += new global::System.Data.SqlClient.SqlRowUpdatingEventHandler(this.userUpdateAdapter_RowUpdating);
            // 
            // deleteUserCommand
            // 
            this.deleteUserCommand.CommandText = "dbo.User_Delete";
            this.deleteUserCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.deleteUserCommand.Connection = this.adapterConnection;
            this.deleteUserCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_UMSUserID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "UMSUserID", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_UniqueIdentifier", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "UniqueIdentifier", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_UniqueIdentifier", global::System.Data.SqlDbType.UniqueIdentifier, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "UniqueIdentifier", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_EmployeeNumber", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "EmployeeNumber", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_EmployeeNumber", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "EmployeeNumber", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_FirstName", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "FirstName", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_FirstName", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "FirstName", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastName", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastName", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastName", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastName", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Address", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Address", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Address", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "Address", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_ZipCode", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "ZipCode", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_ZipCode", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "ZipCode", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_City", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "City", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_City", global::System.Data.SqlDbType.VarChar, 64, global::System.Data.ParameterDirection.Input, false, 0, 0, "City", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Email_Work", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "Email_Work", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Email_Private", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Email_Private", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Email_Private", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "Email_Private", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Birthday", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Birthday", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Birthday", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "Birthday", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Work", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Work", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Work", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Work", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Work_Cellular", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Work_Cellular", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Work_Cellular", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Work_Cellular", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Work_Direct", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Work_Direct", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Work_Direct", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Work_Direct", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Private", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Private", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Private", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Private", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Private_Cellular", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Private_Cellular", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Private_Cellular", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Private_Cellular", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_UID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "UID", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_UID", global::System.Data.SqlDbType.VarChar, 64, global::System.Data.ParameterDirection.Input, false, 0, 0, "UID", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_PWD", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "PWD", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_PWD", global::System.Data.SqlDbType.VarChar, 50, global::System.Data.ParameterDirection.Input, false, 0, 0, "PWD", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_RegistrationDate", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "RegistrationDate", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_RegistrationDate", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "RegistrationDate", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastModified", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastModified", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastModified", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastModified", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastLogin", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastLogin", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastLogin", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastLogin", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastPasswordChange", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastPasswordChange", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastPasswordChange", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastPasswordChange", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_RegistratedByUMSUserID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "RegistratedByUMSUserID", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_RegistratedByUMSUserID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "RegistratedByUMSUserID", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_ActivatedDate", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "ActivatedDate", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_ActivatedDate", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "ActivatedDate", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_ResetCode", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "ResetCode", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_ResetCode", global::System.Data.SqlDbType.NVarChar, 50, global::System.Data.ParameterDirection.Input, false, 0, 0, "ResetCode", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_IsPasswordHashed", global::System.Data.SqlDbType.Bit, 1, global::System.Data.ParameterDirection.Input, false, 0, 0, "IsPasswordHashed", global::System.Data.DataRowVersion.Original, null)});
            // 
            // adapterConnection
            // 
            this.adapterConnection.ConnectionString = "Data Source=sqlhost.example\\SQLEXPRESS;Initial Catalog=Ums;Integrated Security=True";
            this.adapterConnection.FireInfoMessageEventOnUserErrors = false;
            // 
            // insertUserCommand
            // 
            this.insertUserCommand.CommandText = "dbo.User_Insert";
            this.insertUserCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.insertUserCommand.Connection = this.adapterConnection;
            this.insertUserCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@UniqueIdentifier", global::System.Data.SqlDbType.UniqueIdentifier, 16, "UniqueIdentifier"),
                        new global::System.Data.SqlClient.SqlParameter("@EmployeeNumber", global::System.Data.SqlDbType.VarChar, 16, "EmployeeNumber"),
                        new global::System.Data.SqlClient.SqlParameter("@FirstName", global::System.Data.SqlDbType.VarChar, 128, "FirstName"),
                        new global::System.Data.SqlClient.SqlParameter("@LastName", global::System.Data.SqlDbType.VarChar, 128, "LastName"),
                        new global::System.Data.SqlClient.SqlParameter("@Address", global::System.Data.SqlDbType.VarChar, 128, "Address"),
                        new global::System.Data.SqlClient.SqlParameter("@ZipCode", global::System.Data.SqlDbType.VarChar, 16, "ZipCode"),
                        new global::System.Data.SqlClient.SqlParameter("@City", global::System.Data.SqlDbType.VarChar, 64, "City"),
                        new global::System.Data.SqlClient.SqlParameter("@Email_Work", global::System.Data.SqlDbType.VarChar, 128, "Email_Work"),
                        new global::System.Data.SqlClient.SqlParameter("@Email_Private", global::System.Data.SqlDbType.VarChar, 128, "Email_Private"),
                        new global::System.Data.SqlClient.SqlParameter("@Birthday", global::System.Data.SqlDbType.SmallDateTime, 4, "Birthday"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Work", global::System.Data.SqlDbType.VarChar, 16, "Phone_Work"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Work_Cellular", global::System.Data.SqlDbType.VarChar, 16, "Phone_Work_Cellular"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Work_Direct", global::System.Data.SqlDbType.VarChar, 16, "Phone_Work_Direct"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Private", global::System.Data.SqlDbType.VarChar, 16, "Phone_Private"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Private_Cellular", global::System.Data.SqlDbType.VarChar, 16, "Phone_Private_Cellular"),
                        new global::System.Data.SqlClient.SqlParameter("@UID", global::System.Data.SqlDbType.VarChar, 64, "UID"),
                        new global::System.Data.SqlClient.SqlParameter("@PWD", global::System.Data.SqlDbType.VarChar, 50, "PWD"),
                        new global::System.Data.SqlClient.SqlParameter("@RegistrationDate", global::System.Data.SqlDbType.SmallDateTime, 4, "RegistrationDate"),
                        new global::System.Data.SqlClient.SqlParameter("@LastModified", global::System.Data.SqlDbType.SmallDateTime, 4, "LastModified"),
                        new global::System.Data.SqlClient.SqlParameter("@LastLogin", global::System.Data.SqlDbType.SmallDateTime, 4, "LastLogin"),
                        new global::System.Data.SqlClient.SqlParameter("@LastPasswordChange", global::System.Data.SqlDbType.SmallDateTime, 4, "LastPasswordChange"),
                        new global::System.Data.SqlClient.SqlParameter("@RegistratedByUMSUserID", global::System.Data.SqlDbType.Int, 4, "RegistratedByUMSUserID"),
                        new global::System.Data.SqlClient.SqlParameter("@ActivatedDate", global::System.Data.SqlDbType.SmallDateTime, 4, "ActivatedDate"),
                        new global::System.Data.SqlClient.SqlParameter("@ResetCode", global::System.Data.SqlDbType.NVarChar, 50, "ResetCode"),
                        new global::System.Data.SqlClient.SqlParameter("@IsPasswordHashed", global::System.Data.SqlDbType.Bit, 1, "IsPasswordHashed"),
                        new global::System.Data.SqlClient.SqlParameter("@FailedLogins", global::System.Data.SqlDbType.Int, 4, "FailedLogins"),
                        new global::System.Data.SqlClient.SqlParameter("@Disabled", global::System.Data.SqlDbType.Bit, 1, "Disabled"),
                        new global::System.Data.SqlClient.SqlParameter("@DisabledDate", global::System.Data.SqlDbType.SmallDateTime, 4, "DisabledDate")});
            // 
            // selectSingleUserCommand
            // 
            this.selectSingleUserCommand.CommandText = "dbo.User_Select";
            this.selectSingleUserCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.selectSingleUserCommand.Connection = this.adapterConnection;
            this.selectSingleUserCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null)});
            // 
            // updateUserCommand
            // 
            this.updateUserCommand.CommandText = "dbo.User_Update";
            this.updateUserCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.updateUserCommand.Connection = this.adapterConnection;
            this.updateUserCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@UniqueIdentifier", global::System.Data.SqlDbType.UniqueIdentifier, 16, "UniqueIdentifier"),
                        new global::System.Data.SqlClient.SqlParameter("@EmployeeNumber", global::System.Data.SqlDbType.VarChar, 16, "EmployeeNumber"),
                        new global::System.Data.SqlClient.SqlParameter("@FirstName", global::System.Data.SqlDbType.VarChar, 128, "FirstName"),
                        new global::System.Data.SqlClient.SqlParameter("@LastName", global::System.Data.SqlDbType.VarChar, 128, "LastName"),
                        new global::System.Data.SqlClient.SqlParameter("@Address", global::System.Data.SqlDbType.VarChar, 128, "Address"),
                        new global::System.Data.SqlClient.SqlParameter("@ZipCode", global::System.Data.SqlDbType.VarChar, 16, "ZipCode"),
                        new global::System.Data.SqlClient.SqlParameter("@City", global::System.Data.SqlDbType.VarChar, 64, "City"),
                        new global::System.Data.SqlClient.SqlParameter("@Email_Work", global::System.Data.SqlDbType.VarChar, 128, "Email_Work"),
                        new global::System.Data.SqlClient.SqlParameter("@Email_Private", global::System.Data.SqlDbType.VarChar, 128, "Email_Private"),
                        new global::System.Data.SqlClient.SqlParameter("@Birthday", global::System.Data.SqlDbType.SmallDateTime, 4, "Birthday"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Work", global::System.Data.SqlDbType.VarChar, 16, "Phone_Work"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Work_Cellular", global::System.Data.SqlDbType.VarChar, 16, "Phone_Work_Cellular"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Work_Direct", global::System.Data.SqlDbType.VarChar, 16, "Phone_Work_Direct"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Private", global::System.Data.SqlDbType.VarChar, 16, "Phone_Private"),
                        new global::System.Data.SqlClient.SqlParameter("@Phone_Private_Cellular", global::System.Data.SqlDbType.VarChar, 16, "Phone_Private_Cellular"),
                        new global::System.Data.SqlClient.SqlParameter("@UID", global::System.Data.SqlDbType.VarChar, 64, "UID"),
                        new global::System.Data.SqlClient.SqlParameter("@PWD", global::System.Data.SqlDbType.VarChar, 50, "PWD"),
                        new global::System.Data.SqlClient.SqlParameter("@RegistrationDate", global::System.Data.SqlDbType.SmallDateTime, 4, "RegistrationDate"),
                        new global::System.Data.SqlClient.SqlParameter("@LastModified", global::System.Data.SqlDbType.SmallDateTime, 4, "LastModified"),
                        new global::System.Data.SqlClient.SqlParameter("@LastLogin", global::System.Data.SqlDbType.SmallDateTime, 4, "LastLogin"),
                        new global::System.Data.SqlClient.SqlParameter("@LastPasswordChange", global::System.Data.SqlDbType.SmallDateTime, 4, "LastPasswordChange"),
                        new global::System.Data.SqlClient.SqlParameter("@RegistratedByUMSUserID", global::System.Data.SqlDbType.Int, 4, "RegistratedByUMSUserID"),
                        new global::System.Data.SqlClient.SqlParameter("@ActivatedDate", global::System.Data.SqlDbType.SmallDateTime, 4, "ActivatedDate"),
                        new global::System.Data.SqlClient.SqlParameter("@ResetCode", global::System.Data.SqlDbType.NVarChar, 50, "ResetCode"),
                        new global::System.Data.SqlClient.SqlParameter("@IsPasswordHashed", global::System.Data.SqlDbType.Bit, 1, "IsPasswordHashed"),
                        new global::System.Data.SqlClient.SqlParameter("@FailedLogins", global::System.Data.SqlDbType.Int, 4, "FailedLogins"),
                        new global::System.Data.SqlClient.SqlParameter("@Disabled", global::System.Data.SqlDbType.Bit, 1, "Disabled"),
                        new global::System.Data.SqlClient.SqlParameter("@DisabledDate", global::System.Data.SqlDbType.SmallDateTime, 4, "DisabledDate"),
                        new global::System.Data.SqlClient.SqlParameter("@Original_UMSUserID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "UMSUserID", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_UniqueIdentifier", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "UniqueIdentifier", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_UniqueIdentifier", global::System.Data.SqlDbType.UniqueIdentifier, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "UniqueIdentifier", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_EmployeeNumber", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "EmployeeNumber", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_EmployeeNumber", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "EmployeeNumber", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_FirstName", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "FirstName", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_FirstName", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "FirstName", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastName", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastName", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastName", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastName", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Address", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Address", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Address", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "Address", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_ZipCode", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "ZipCode", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_ZipCode", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "ZipCode", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_City", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "City", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_City", global::System.Data.SqlDbType.VarChar, 64, global::System.Data.ParameterDirection.Input, false, 0, 0, "City", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Email_Work", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "Email_Work", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Email_Private", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Email_Private", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Email_Private", global::System.Data.SqlDbType.VarChar, 128, global::System.Data.ParameterDirection.Input, false, 0, 0, "Email_Private", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Birthday", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Birthday", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Birthday", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "Birthday", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Work", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Work", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Work", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Work", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Work_Cellular", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Work_Cellular", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Work_Cellular", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Work_Cellular", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Work_Direct", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Work_Direct", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Work_Direct", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Work_Direct", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Private", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Private", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Private", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Private", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_Phone_Private_Cellular", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "Phone_Private_Cellular", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Phone_Private_Cellular", global::System.Data.SqlDbType.VarChar, 16, global::System.Data.ParameterDirection.Input, false, 0, 0, "Phone_Private_Cellular", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_UID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "UID", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_UID", global::System.Data.SqlDbType.VarChar, 64, global::System.Data.ParameterDirection.Input, false, 0, 0, "UID", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_PWD", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "PWD", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_PWD", global::System.Data.SqlDbType.VarChar, 50, global::System.Data.ParameterDirection.Input, false, 0, 0, "PWD", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_RegistrationDate", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "RegistrationDate", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_RegistrationDate", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "RegistrationDate", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastModified", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastModified", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastModified", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastModified", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastLogin", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastLogin", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastLogin", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastLogin", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_LastPasswordChange", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "LastPasswordChange", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_LastPasswordChange", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "LastPasswordChange", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_RegistratedByUMSUserID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "RegistratedByUMSUserID", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_RegistratedByUMSUserID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "RegistratedByUMSUserID", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_ActivatedDate", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "ActivatedDate", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_ActivatedDate", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "ActivatedDate", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_ResetCode", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "ResetCode", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_ResetCode", global::System.Data.SqlDbType.NVarChar, 50, global::System.Data.ParameterDirection.Input, false, 0, 0, "ResetCode", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_IsPasswordHashed", global::System.Data.SqlDbType.Bit, 1, global::System.Data.ParameterDirection.Input, false, 0, 0, "IsPasswordHashed", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_FailedLogins", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "FailedLogins", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@Original_Disabled", global::System.Data.SqlDbType.Bit, 1, global::System.Data.ParameterDirection.Input, false, 0, 0, "Disabled", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@IsNull_DisabledDate", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, 0, 0, "DisabledDate", global::System.Data.DataRowVersion.Original, true, null, "", "", ""),
                        new global::System.Data.SqlClient.SqlParameter("@Original_DisabledDate", global::System.Data.SqlDbType.SmallDateTime, 4, global::System.Data.ParameterDirection.Input, false, 0, 0, "DisabledDate", global::System.Data.DataRowVersion.Original, null),
                        new global::System.Data.SqlClient.SqlParameter("@UMSUserID", global::System.Data.SqlDbType.Int, 4, "UMSUserID")});
            // 
            // getUserIdFromEmailWorkCommand
            // 
            this.getUserIdFromEmailWorkCommand.CommandText = "dbo.[GetUserIdFromEmailWork]";
            this.getUserIdFromEmailWorkCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.getUserIdFromEmailWorkCommand.Connection = this.umsConnection;
            this.getUserIdFromEmailWorkCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 10, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@emailWork", global::System.Data.SqlDbType.VarChar, 128),
                        new global::System.Data.SqlClient.SqlParameter("@userID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Output, false, 10, 0, "", global::System.Data.DataRowVersion.Current, null)});
            // 
            // getUserIdFromResetCodeCommand
            // 
            this.getUserIdFromResetCodeCommand.CommandText = "dbo.[GetUserIdFromResetCode]";
            this.getUserIdFromResetCodeCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.getUserIdFromResetCodeCommand.Connection = this.umsConnection;
            this.getUserIdFromResetCodeCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 10, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@resetCode", global::System.Data.SqlDbType.VarChar, 128),
                        new global::System.Data.SqlClient.SqlParameter("@userID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Output, false, 10, 0, "", global::System.Data.DataRowVersion.Current, null)});
            // 
            // authenticateUserCommand
            // 
            this.authenticateUserCommand.CommandText = "dbo.[AutheticateUser]";
            this.authenticateUserCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.authenticateUserCommand.Connection = this.umsConnection;
            this.authenticateUserCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 10, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@userID", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.Input, false, 10, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@password", global::System.Data.SqlDbType.VarChar, 40),
                        new global::System.Data.SqlClient.SqlParameter("@uniqueidentifier", global::System.Data.SqlDbType.UniqueIdentifier, 16, global::System.Data.ParameterDirection.Output, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@disabled", global::System.Data.SqlDbType.Bit, 0, global::System.Data.ParameterDirection.Output, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null)
                    });
            // 
            // getUserByUmsUserIDAdapter
            // 
            this.getUserByUmsUserIDAdapter.SelectCommand = this.getUserByUmsUserIDCommand;
            this.getUserByUmsUserIDAdapter.TableMappings.AddRange(new global::System.Data.Common.DataTableMapping[] {
                        new global::System.Data.Common.DataTableMapping("Table", "User", new global::System.Data.Common.DataColumnMapping[] {
                                new global::System.Data.Common.DataColumnMapping("UMSUserID", "UMSUserID"),
                                new global::System.Data.Common.DataColumnMapping("UniqueIdentifier", "UniqueIdentifier"),
                                new global::System.Data.Common.DataColumnMapping("EmployeeNumber", "EmployeeNumber"),
                                new global::System.Data.Common.DataColumnMapping("FirstName", "FirstName"),
                                new global::System.Data.Common.DataColumnMapping("LastName", "LastName"),
                                new global::System.Data.Common.DataColumnMapping("Address", "Address"),
                                new global::System.Data.Common.DataColumnMapping("ZipCode", "ZipCode"),
                                new global::System.Data.Common.DataColumnMapping("City", "City"),
                                new global::System.Data.Common.DataColumnMapping("Email_Work", "Email_Work"),
                                new global::System.Data.Common.DataColumnMapping("Email_Private", "Email_Private"),
                                new global::System.Data.Common.DataColumnMapping("Birthday", "Birthday"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Work", "Phone_Work"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Work_Cellular", "Phone_Work_Cellular"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Work_Direct", "Phone_Work_Direct"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Private", "Phone_Private"),
                                new global::System.Data.Common.DataColumnMapping("Phone_Private_Cellular", "Phone_Private_Cellular"),
                                new global::System.Data.Common.DataColumnMapping("UID", "UID"),
                                new global::System.Data.Common.DataColumnMapping("PWD", "PWD"),
                                new global::System.Data.Common.DataColumnMapping("RegistrationDate", "RegistrationDate"),
                                new global::System.Data.Common.DataColumnMapping("LastModified", "LastModified"),
                                new global::System.Data.Common.DataColumnMapping("LastLogin", "LastLogin"),
                                new global::System.Data.Common.DataColumnMapping("LastPasswordChange", "LastPasswordChange"),
                                new global::System.Data.Common.DataColumnMapping("RegistratedByUMSUserID", "RegistratedByUMSUserID"),
                                new global::System.Data.Common.DataColumnMapping("ActivatedDate", "ActivatedDate"),
                                new global::System.Data.Common.DataColumnMapping("ResetCode", "ResetCode"),
                                new global::System.Data.Common.DataColumnMapping("IsPasswordHashed", "IsPasswordHashed"),
                                new global::System.Data.Common.DataColumnMapping("FailedLogins", "FailedLogins"),
                                new global::System.Data.Common.DataColumnMapping("Disabled", "Disabled"),
                                new global::System.Data.Common.DataColumnMapping("DisabledDate", "DisabledDate")})});
            // 
            // getUserByUmsUserIDCommand
            // 
            this.getUserByUmsUserIDCommand.CommandText = "dbo.User_GetByUmsUserID";
            this.getUserByUmsUserIDCommand.CommandType = global::System.Data.CommandType.StoredProcedure;
            this.getUserByUmsUserIDCommand.Connection = this.adapterConnection;
            this.getUserByUmsUserIDCommand.Parameters.AddRange(new global::System.Data.SqlClient.SqlParameter[] {
                        new global::System.Data.SqlClient.SqlParameter("@RETURN_VALUE", global::System.Data.SqlDbType.Int, 4, global::System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", global::System.Data.DataRowVersion.Current, null),
                        new global::System.Data.SqlClient.SqlParameter("@umsUserID", global::System.Data.SqlDbType.Int, 4)});
        }
        
        /// <summary>
        /// EnforceConstraints is turned off so rows returned by User_Select load even if they break
        /// dataset constraints.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public galneLin.Ums.Entities.UmsDataSet GetUsers() {
            galneLin.Ums.Entities.UmsDataSet umsDataSet = new galneLin.Ums.Entities.UmsDataSet();
            umsDataSet.EnforceConstraints = false;
            this.userUpdateAdapter.Fill(umsDataSet);
            return umsDataSet;
        }

        /// <summary>
        /// Every added or modified row passes through userUpdateAdapter_RowUpdating first, so
        /// validation and password hashing apply to each insert and update in the set.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Update(global::System.Data.DataSet umsDataSet) {
            this.userUpdateAdapter.Update(umsDataSet);
        }
        
        /// <summary>
        /// Returns the first row the procedure returns, or null when it returns none, for example
        /// for an id that does not exist.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public galneLin.Ums.Entities.UmsDataSet.UserRow GetUser(int userID) {
            galneLin.Ums.Entities.UmsDataSet umsDataSet = new galneLin.Ums.Entities.UmsDataSet();
            umsDataSet.EnforceConstraints = false;
            galneLin.Ums.Entities.UmsDataSet.UserRow user = null;
            this.getUserByUmsUserIDAdapter.SelectCommand.Parameters["@umsUserID"].Value = userID;
            this.getUserByUmsUserIDAdapter.Fill(umsDataSet);
            if (umsDataSet.User.Count > 0)
                user = umsDataSet.User[0];

            return user;
        }

        /// <summary>
        /// The password is hashed with SHA1 in the same way RowUpdating hashes it on insert, so the
        /// procedure receives a hash rather than plaintext.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public BLL.AuthenticateValues Authenticate(int userID, string password) {
            BLL.AuthenticateValues authenticate = BLL.AuthenticateValues.NotAuthenticated;

            string passwordHashed = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(password, "SHA1");
            this.authenticateUserCommand.Parameters["@userID"].Value = userID;
            this.authenticateUserCommand.Parameters["@password"].Value = passwordHashed;

            try
            {
                this.umsConnection.Open();
                this.authenticateUserCommand.ExecuteNonQuery();

                object uniqueidentifier =
                    this.authenticateUserCommand.Parameters["@uniqueidentifier"].Value;
                object disabled =
                    this.authenticateUserCommand.Parameters["@disabled"].Value;

                // The disabled flag is checked first, so a user whose output shows disabled = true
                // gets UserDisabled even when a unique identifier also comes back. A DBNull test
                // guards each output before it is cast.
                if (disabled != System.DBNull.Value &&
                    (bool)disabled == true)
                {
                    authenticate = BLL.AuthenticateValues.UserDisabled;
                }
                else if (uniqueidentifier != System.DBNull.Value)
                {
                    authenticate = BLL.AuthenticateValues.Authenticated;
                }
                else
                {
                    authenticate = BLL.AuthenticateValues.NotAuthenticated;
                }
            }
            catch (System.Exception ex)
            {
                // After writing to debug output, the exception is rethrown unchanged; the finally
                // block still closes the connection.
                System.Diagnostics.Debug.WriteLine(ex.Message);
                throw;
            }
            finally
            {
                this.umsConnection.Close();
            }

            return authenticate;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int GetUserIdFromEmailWork(string emailWork) {
            int userID = 0;

            this.getUserIdFromEmailWorkCommand.Parameters ["@emailWork"].Value = emailWork;

            try
            {
                this.umsConnection.Open();
                this.getUserIdFromEmailWorkCommand.ExecuteNonQuery();

                object value = this.getUserIdFromEmailWorkCommand.Parameters["@userID"].Value;

                try
                {
                    if (value != System.DBNull.Value)
                        userID = System.Convert.ToInt32(value);
                }
                catch (System.Exception ex)
                {
                    log.ErrorFormat("Exception GetUserIdFromEmailWork FØRSTE catch: {0}", ex);
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("Exception GetUserIdFromEmailWork ANDRE catch: {0}", ex);

                throw ex;
            }
            finally
            {
                this.umsConnection.Close();
            }

            return userID;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int GetUserIdFromResetCode(System.Guid resetCode) {
            int userID = 0;

            this.getUserIdFromResetCodeCommand.Parameters["@resetCode"].Value = resetCode.ToString();

            try
            {
                this.umsConnection.Open();
                this.getUserIdFromResetCodeCommand.ExecuteNonQuery();

                object value = this.getUserIdFromResetCodeCommand.Parameters["@userID"].Value;

                try
                {
                    if (value != System.DBNull.Value)
                        userID = System.Convert.ToInt32(value);
                }
                catch
                {
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                this.umsConnection.Close();
            }

            return userID;
        }
        
        /// <summary>
        /// Runs before each row's command is executed. Throwing UmsException here stops that row
        /// from being sent.
        /// </summary>
        private void userUpdateAdapter_RowUpdating(System.Object sender, global::System.Data.SqlClient.SqlRowUpdatingEventArgs e) 
        {
            galneLin.Ums.Entities.UmsDataSet.UserRow user = (galneLin.Ums.Entities.UmsDataSet.UserRow)e.Row;

            if (e.StatementType == System.Data.StatementType.Insert ||
                e.StatementType == System.Data.StatementType.Update)
            {
                if (string.IsNullOrEmpty(user.Email_Work))
                {
                    throw new Common.UmsException("Failed to " + e.StatementType.ToString() + " user : User's work email cannot be null or empty.");
                }
                bool isEmail = System.Text.RegularExpressions.Regex.IsMatch(user.Email_Work,
                    @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
                if (!isEmail)
                {
                    throw new Common.UmsException("Failed to " + e.StatementType.ToString() + " user : User's work email (" + user.Email_Work + ") is not valid.");
                }

                if (user.UniqueIdentifier == System.Guid.Empty)
                {
                    throw new Common.UmsException("Failed to " + e.StatementType.ToString() + " user : User's Uniqueidentifier cannot be empty.");
                }
            }

            // On insert the row's PWD is always treated as plaintext and replaced in the command
            // with its SHA1 hash, and IsPasswordHashed is set to true.
            if (e.StatementType == System.Data.StatementType.Insert)
            {
                e.Command.Parameters["@PWD"].Value = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(user.PWD, "SHA1");
                e.Command.Parameters["@IsPasswordHashed"].Value = true;
            }
            else if (e.StatementType == global::System.Data.StatementType.Update)
            {
                // On update, the password is rehashed only when the current value differs from the
                // original and the original is not already the hash of the current value. When the
                // password is unchanged, @PWD keeps the current value from its source column.
                string originalPWD = e.Row["PWD", System.Data.DataRowVersion.Original].ToString();
                string hashedUserPWD = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(user.PWD, "SHA1");

                if ((originalPWD != user.PWD) && (originalPWD != hashedUserPWD))
                {
                    e.Command.Parameters["@PWD"].Value = hashedUserPWD;
                    e.Command.Parameters["@IsPasswordHashed"].Value = true;
                }
            }
        }

        /// <summary>
        /// Only inserts raise UserAdded; updates and deletes pass through without further action.
        /// </summary>
        private void userUpdateAdapter_RowUpdated(object sender, global::System.Data.SqlClient.SqlRowUpdatedEventArgs e)
        {
            if (e.StatementType == System.Data.StatementType.Insert)
            {
                var user = (galneLin.Ums.Entities.UmsDataSet.UserRow)e.Row;
                OnUserAdded(user);

            }

        }
        
    }
}

#pragma warning restore 1591
