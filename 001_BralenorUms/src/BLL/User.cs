/*
 * Business logic for user accounts: creating and activating users, logging in with a lockout after
 * repeated failures, deleting users, resetting passwords and sending the related mails. Each
 * method creates its own data-layer User object, works on typed UmsDataSet rows and saves them
 * back through Update. Update(dataSet, true) subscribes to the data layer's UserAdded event for
 * that one save, and the handler sends the activation mail; passing false saves without it. Mail
 * bodies come from ActivationMail, PasswordMail and UserDeletedMail, and are sent through
 * Common.Mail using values from ConfigurationSettings.
 */
using System;
using System.Web;
using log4net;
using Bralenor.Ums.DAL;
using Bralenor.Ums.Common;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using galneLin.Ums.Entities;

namespace Bralenor.Ums.BLL
{
	/// <summary>
	/// The outcome of a login attempt. LogIn starts from NotAuthenticated and otherwise returns
	/// whatever the data layer's Authenticate gives.
	/// </summary>
	public enum AuthenticateValues
	{
		Authenticated = 1,
		NotAuthenticated = 2,
		UserDisabled = 3

	}

	internal sealed class User
	{
		/// <summary>
		/// A logger shared by all instances: LogIn writes debug traces to it and DeleteUser writes
		/// save failures.
		/// </summary>
		private static ILog log = LogManager.GetLogger(typeof(User).FullName);


		public User()
		{
		}


		
		/// <summary>
		/// Will enter a new user and activate it. 
		/// Allows a user to be create immediately, so only should be used when this type of process is needed.
		/// </summary>
		/// <param name="username">Username of the user</param>
		/// <param name="fullname">Full name of the user</param>
		/// <param name="password">Password of the user</param>
		/// <returns>Id of the new user</returns>
		public int CreateAndActivateUser(string username, string password, string fullname)
		{ 
			// The -1 is never returned: the try either returns the saved id or the catch throws.
			int userID = -1;

			DateTime now = DateTime.Now;

			UmsDataSet dataSet = new UmsDataSet();
			// With constraints off, adding a row that leaves some columns unset does not raise a
			// constraint error here.
			dataSet.EnforceConstraints = false;
			UmsDataSet.UserRow insertRow = dataSet.User.NewUserRow();

			// The username is stored as the work email, which is the value LogIn and
			// GetUserIdFromEmailWork later search on. The full name goes into FirstName only.
			insertRow.Email_Work = username;
			insertRow.FirstName = fullname;
			insertRow.LastName = "";

			insertRow.UniqueIdentifier = Guid.NewGuid();
			insertRow.PWD = password;

			//new User is ready
			insertRow.ActivatedDate = now;
			// All four dates use the one captured value of now, so they are exactly equal for an
			// account created this way.
			insertRow.RegistrationDate = now;
			insertRow.LastModified = now;
			insertRow.LastPasswordChange = now;
			dataSet.User.AddUserRow(insertRow);

			try
			{
				Bralenor.Ums.DAL.User userDAL = new Bralenor.Ums.DAL.User();
				// This saves through the data-layer User directly rather than through Update, so
				// no UserAdded handler is attached and no activation mail is sent.
				userDAL.Update(dataSet);
				userID = insertRow.UMSUserID;
				return userID;
			}
			catch(Exception e)
			{
				// Any failure is wrapped in UmsException, with the original kept as the inner
				// exception.
				throw new Common.UmsException("Failed to create and activate user: " + e.Message, e);
			}

		}
			



		/// <summary>
		/// Looks the user up by work email. An id of 0 means no match and leaves the result
		/// NotAuthenticated without touching any counters. For a known user, success clears the
		/// failed-login state and stores the id in the session, while a wrong password on an
		/// enabled account raises FailedLogins.
		/// </summary>
		public AuthenticateValues LogIn(string emailwork, string password)
		{
			log.DebugFormat("emailwork: {0}", emailwork);
			AuthenticateValues authenticateValue =AuthenticateValues.NotAuthenticated;

			DAL.User userDAL = new DAL.User();

			int userID = userDAL.GetUserIdFromEmailWork(emailwork);

			if(userID != 0)
			{
				authenticateValue = userDAL.Authenticate(userID, password);

				UmsDataSet.UserRow userRow = GetUser(userID);

				if(authenticateValue == AuthenticateValues.Authenticated)
				{
					//Store UserID for future use
					HttpContext.Current.Session["____umsservice_userid"] = userID;

					//If there has previously been failed logins -> reset it
					if(userRow.FailedLogins > 0)
					{
						userRow.FailedLogins = 0;
						userRow.Disabled = false;
						userRow.SetDisabledDateNull();
						// Passing false keeps Update from attaching the activation mail handler,
						// so resetting the counters never sends mail.
						Update(userRow.Table.DataSet, false);
					}

				}
				else if (authenticateValue == AuthenticateValues.NotAuthenticated)
				{
					// A disabled account is not counted any further, so FailedLogins and
					// DisabledDate keep the values set when it was locked. A UserDisabled result
					// reaches neither branch.
					if(userRow.Disabled == false)
					{
						
						userRow.FailedLogins++;
						// Example: after nine misses FailedLogins is 9. The tenth miss makes it
						// 10, which meets the threshold and sets Disabled with the current time.
						if (userRow.FailedLogins >= 10)
						{
							userRow.Disabled = true;
							userRow.DisabledDate = System.DateTime.Now;

						}
						Update(userRow.Table.DataSet, false);

					}

				}
			}




			log.Debug( "UserID: " + userID .ToString()+ " Authenticate value: " + authenticateValue.ToString() );

			return  authenticateValue;
		}
		

		/// <summary>
		/// Deletes the user from the database
		/// </summary>
		/// <param name="userID">Id of the userinstance</param>
		/// <param name="sendMail">A bool indicating whether an automatic mail should be send on delete</param>
		/// <param name="mailSubject">The subject that should be used in the mail sendt. If null, UMS standard will be used</param>
		/// <param name="mailBody">The body that should be used in the mail sendt. If null, UMS standard will be used</param>
		public bool DeleteUser(int userID, bool sendMail, string mailSubject, string mailBody)
		{
			bool removed = false;
			Bralenor.Ums.DAL.User userDAL = new Bralenor.Ums.DAL.User();

			UmsDataSet.UserRow userRow = userDAL.GetUser(userID);

			if(userRow != null)
			{

				//Delete the user in the userRow, which afterwards will get deleted from the database
				string mailAddress = userRow.Email_Work;
				// Email_Work was copied above because reading the current values of a row in the
				// Deleted state throws.
				userRow.Delete();
				try
				{
					userDAL.Update(userRow.Table.DataSet);
					removed = true;
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Failed to delete userID={0}: {1}", userID, ex.Message), ex);
				}
				//Send a mail to the user
				if(removed & sendMail)
				{
					// Mail goes out only after a successful delete. A null subject or body falls
					// back to the configured default.
					SendUserDeletedMail(mailAddress, mailSubject, mailBody);
				}

			}


			
			return removed;

		}

		/// <summary>
		/// Resets the password of the userinstance (generates a random Guid and sets this as password) and sends a mail to the users email_work adress
		/// </summary>
		/// <param name="userID"></param>
		public void ResetPassword(int userID, string query)
		{
			//Look got the UserInstance
			UmsDataSet.UserRow userrow = GetUser(userID);

			// On a match, PWD becomes a fresh GUID string and ResetCode becomes another GUID, and
			// the mail link carries ResetCode as its query value. Update is called with true, so
			// activation mail would be sent only if the data layer reports a user added during
			// this save.
			if(userrow!=null) 
			{
				//Change password to a random password
				userrow.PWD = Guid.NewGuid().ToString();
				//Generate a unique code, used to identify the user when changing password
				userrow.ResetCode = Guid.NewGuid().ToString();
				//Update changes
				this.Update(userrow.Table.DataSet, true); 

				//Send a reset mail if the user exists
				SendResetPasswordMail(userrow, query);
			}
			else
			{
				// Thrown whenever GetUser returns null for the id.
				throw new UmsException("No such user.");		
			}
		}

		/// <summary>
		/// Resets the password of the userinstance (generates a random Guid and sets this as password) and sends a mail to the users email_work adress
		/// </summary>
		/// <param name="emailWork"></param>
		public void ResetPassword(string emailWork, string query)
		{
			ResetPassword(GetUserIdFromEmailWork(emailWork), query);
		}

		/// <summary>
		/// Resets password for the given user and sends an email to the user
		/// </summary>
		/// <param name="username">The email for the user</param>
		/// <param name="newPasswordUrl">Url where the user can change passwords</param>
		public void ResetPasswordAndSendEmail(string username, string query, string emailSubject, string emailMessage, string newPasswordUrl)
		{
			// Follows the same reset steps as ResetPassword, but the mail subject, the body and
			// the link base come from the caller instead of from configuration.
			UmsDataSet.UserRow urow = GetUser(GetUserIdFromEmailWork(username));
			
			if(urow != null) 
			{
				//Change password to a random password
				urow.PWD = Guid.NewGuid().ToString();
				//Generate a unique code, used to identify the user when changing password
				urow.ResetCode = Guid.NewGuid().ToString();
				//Update changes
				Update(urow.Table.DataSet, true); 

				//Send a reset mail if the user exists
				SendMail(urow, query, emailSubject, emailMessage, newPasswordUrl);
			}
			else
			{
				throw new UmsException("No such user.");		
			}
		}

		public void ResetPassword(int userID, string newPassword, string query)
		{
			// Null, empty or whitespace-only input is rejected before any lookup is made.
			if(newPassword == null || newPassword.Trim().Length==0) 
			{
				throw new ArgumentException("New password cannot be empty.");
			}
			else
			{
				UmsDataSet.UserRow userrow = GetUser(userID);
				if(userrow == null)
					throw new UmsException("No such user.");
				// The stored value is trimmed: for example, " abc " is saved as "abc".
				userrow.PWD = newPassword.Trim();
				userrow.LastModified = System.DateTime.Now;

				// The one-argument Update passes true, so the UserAdded handler is attached for
				// this save as well.
				Update(userrow.Table.DataSet);
			}
		}

		public void ResetPassword(string emailWork, string newPassword, string query)
		{
			ResetPassword(GetUserIdFromEmailWork(emailWork), newPassword, query);
		}

		/// <summary>
		/// Gets all users
		/// </summary>
		public UmsDataSet GetUsers()
		{
			DAL.User userDAL = new DAL.User();
			return userDAL.GetUsers();
		}




		/// <summary>
		/// Gets the a user based on UserID
		/// </summary>
		public UmsDataSet.UserRow GetUser(int userID)
		{
			DAL.User userDAL = new DAL.User();
			return userDAL.GetUser(userID);
		}

		/// <summary>
		/// Updates the user db with the data in the dataset. Sends an email with link to activation to the user, if the user is added.
		/// </summary>
		public void Update(DataSet dataSet)
		{
			// Defaults to attaching the activation mail handler.
			Update(dataSet, true);
		}

		/// <summary>
		/// Updates the user db with the data in the dataset. Sends an email with link to activation to the user if sendMail is true.
		/// </summary>
		/// <param name="sendActivationMail">Determines if the user should receive an email with a link to activate the user.</param>
		public void Update(DataSet dataSet, bool sendActivationMail)
		{

			// A new data-layer object is made on every call, so the handler subscription lasts
			// only for this one save and never accumulates.
			DAL.User userDAL = new DAL.User();
			if(sendActivationMail)
			{
				// When the data layer raises UserAdded, the handler sends the activation mail for
				// the added row.
				userDAL.UserAdded +=new UserAddedHandler(UserDAL_UserAdded);
			}

			userDAL.Update(dataSet);
		}
		
		/// <summary>
		/// Gets the User_ID in SQL from the users email_work address
		/// </summary>
		public int GetUserIdFromEmailWork(string emailWork)
		{
			DAL.User userDAL = new DAL.User();
			return userDAL.GetUserIdFromEmailWork(emailWork);
		}


		public bool Exists(string emailWork)
		{
			// 0 is the id that means not found, the same value LogIn checks for.
			return GetUserIdFromEmailWork(emailWork) != 0;
		}


		private void UserDAL_UserAdded(object sender, UmsDataSet.UserRow user)
		{
			SendActivationMail(user);
		}

		private void SendActivationMail(UmsDataSet.UserRow user)
		{
			string body = ActivationMail.GetActivationMailBody(user);
			
			// Cc and bcc are empty. The server, the sender, the subject, the priority and the
			// format all come from configuration, and each of these getters throws UmsException if
			// its key is missing.
			Bralenor.Ums.Common.Mail.Send(
				Bralenor.Ums.Common.ConfigurationSettings.Instance.SmtpServer,
				user.Email_Work,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.UmsEmailAddress,
				"",
				"",
				Bralenor.Ums.Common.ConfigurationSettings.Instance.ActivationMailSubject,
				body,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.ActivationMailPriority,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.ActivationMailFormat
				);
		}

		private void SendUserDeletedMail(string mailAddress, string mailSubject, string mailBody)
		{
			// A null mailBody makes the builder use the configured template file.
			string body = UserDeletedMail.GetUserDeletedMailBody(mailAddress, mailBody);
			
			Bralenor.Ums.Common.Mail.Send(
				Bralenor.Ums.Common.ConfigurationSettings.Instance.SmtpServer,
				mailAddress,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.UmsEmailAddress,
				"",
				"",
				mailSubject??Bralenor.Ums.Common.ConfigurationSettings.Instance.UserDeletedMailSubject,
				body,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.UserDeletedMailPriority,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.UserDeletedMailFormat
				);
		}

		private void SendResetPasswordMail(UmsDataSet.UserRow user, string query)
		{
			string body = PasswordMail.GetPasswordMailBody(user, query);
			
			Bralenor.Ums.Common.Mail.Send(
				Bralenor.Ums.Common.ConfigurationSettings.Instance.SmtpServer,
				user.Email_Work,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.UmsEmailAddress,
				"",
				"",
				Bralenor.Ums.Common.ConfigurationSettings.Instance.PasswordMailSubject,
				body,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.PasswordMailPriority,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.PasswordMailFormat
				);
		}
		/// <summary>
		/// Builds the link as newPasswordUrl?ResetCode=&lt;code&gt;&amp;query and puts it in place
		/// of {url} in the caller's message, so emailMessage must not be null. Priority and format
		/// still come from the password mail settings.
		/// </summary>
		private void SendMail(UmsDataSet.UserRow user, string query, string emailSubject, string emailMessage, string newPasswordUrl)
		{
			StringBuilder sbUrl = new StringBuilder();
			sbUrl.Append(newPasswordUrl);
			sbUrl.Append("?ResetCode=" + user.ResetCode	);
			sbUrl.Append("&"+query);

			string body = emailMessage.Replace("{url}", sbUrl.ToString());
			
			Bralenor.Ums.Common.Mail.Send(
				Bralenor.Ums.Common.ConfigurationSettings.Instance.SmtpServer,
				user.Email_Work,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.UmsEmailAddress,
				"",
				"",
				emailSubject,
				body,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.PasswordMailPriority,
				Bralenor.Ums.Common.ConfigurationSettings.Instance.PasswordMailFormat
				);
		}
	}
}
