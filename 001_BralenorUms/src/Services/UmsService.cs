using galneLin.Ums.Entities;
using log4net;
using Bralenor.Ums.BLL;
using Bralenor.Ums.DAL;
using System;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Bralenor.Ums.Services
{
    public class UmsService
    {
        public UmsService()
        {
        }

        /// <summary>
        /// Only the BLL result is returned; this method does not write the session key that LogOut
        /// and GetCurrentLoggedInUserID read.
        /// </summary>
        public AuthenticateValues LogIn(string emailwork, string password)
        {
            BLL.User user = new BLL.User();
            AuthenticateValues authenticateValues = user.LogIn(emailwork, password);

            return authenticateValues;
        }

        /// <summary>
        /// Removes the userid from the session.
        /// </summary>
        public void LogOut()
        {
            // The session key must match the one read in GetCurrentLoggedInUserID.
            HttpContext.Current.Session["____umsservice_userid"] = null;
        }

        /// <summary>
        /// Returns 0 when no user is in the session or the stored value cannot be converted to an
        /// int; 0 therefore means "not logged in" throughout this class.
        /// </summary>
        public int GetCurrentLoggedInUserID()
        {
            int currentloggedinuser = 0;

            object data = HttpContext.Current.Session["____umsservice_userid"];
            if (data != null)
            {
                try
                {
                    currentloggedinuser = Convert.ToInt32(data);
                }
                catch
                {
                }
            };
            return currentloggedinuser;
        }

        // <summary>
        // Umsws doesnt know about Site. Using this method instead to show login status..
        // </summary>
        public bool IsUserLoggedIn()
        {
            return (GetCurrentLoggedInUserID() != 0);
        }

        // <summary>
        // Umsws doesnt know about Site. Using this method instead to create user ..
        // </summary>
        public int CreateAndActivateUser(string username, string password, string fullname)
        {
            int Userid;

            BLL.User user = new BLL.User();

            Userid = user.CreateAndActivateUser(username, password, fullname);
            return Userid;
        }

        public UmsDataSet.UserRow GetCurrentLoggedInUser()
        {
            // With no logged-in user this asks the BLL for user 0; what comes back then depends on
            // GetUser.
            int userID = GetCurrentLoggedInUserID();

            BLL.User userBLL = new BLL.User();

            UmsDataSet.UserRow userRow = userBLL.GetUser(userID);


            return userRow;
        }

        public UmsDataSet.UserRow GetUser(int userID)
        {
            BLL.User userBLL = new BLL.User();

            UmsDataSet.UserRow userRow = userBLL.GetUser(userID);

            return userRow;
        }

        /// <summary>
        /// Hentar ut alle brukerane
        /// </summary>
        /// <returns>brukarane</returns>
        public UmsDataSet GetUsers()
        {
            BLL.User userBLL = new BLL.User();

            UmsDataSet usersDataSet = userBLL.GetUsers();

            return usersDataSet;
        }

        public int GetUserIdFromEmailWork(string emailWork)
        {
            Bralenor.Ums.DAL.User userDAL = new Bralenor.Ums.DAL.User();

            int userID = userDAL.GetUserIdFromEmailWork(emailWork);

            return userID;
        }

        public int GetUserIdFromResetCode(Guid resetCode)
        {
            Bralenor.Ums.DAL.User userDAL = new Bralenor.Ums.DAL.User();

            int userID = userDAL.GetUserIdFromResetCode(resetCode);

            return userID;
        }

        public void UpdateUser(UmsDataSet.UserRow user)
        {
            try
            {
                if (user == null)
                {
                    throw new Exception("User is null.");
                }

                // The row is not saved alone; its owning DataSet is passed to the BLL, so any
                // other pending changes in that DataSet are saved too. A row detached from any
                // DataSet gives a null set here.
                UmsDataSet usersDataSet = (UmsDataSet)user.Table.DataSet;

                BLL.User userBLL = new BLL.User();
                userBLL.Update(usersDataSet, true);
            }
            catch (Exception ex)
            {
                // The rethrow keeps only the message text, not the original exception, so its type
                // and stack trace are lost to callers.
                throw new Exception("An error occured in galneLin.Ums.Services.UmsService.UpdateUser(...): " + ex.Message);
            }
        }

        public void UpdateUsers(UmsDataSet users)
        {
            try
            {
                if (users == null)
                {
                    throw new Exception("Users is null.");
                }

                BLL.User userBLL = new BLL.User();
                userBLL.Update(users, true);
            }
            catch (Exception ex)
            {
                // The message names UpdateUser although this is UpdateUsers; search logs for both.
                throw new Exception("An error occured in galneLin.Ums.Services.UmsService.UpdateUser(...): " + ex.Message);
            }
        }

        public bool UserExists(string username)
        {
            Bralenor.Ums.BLL.User userBLL = new BLL.User();
            return userBLL.Exists(username);
        }

        public void ResetPassword(string username, string query)
        {
            Bralenor.Ums.BLL.User userBLL = new BLL.User();
            
            userBLL.ResetPassword(username, query);
        }

        public void ResetPasswordAndSendEmail(string username, string query, string emailSubject, string emailMessage, string newPasswordUrl)
        {
            Bralenor.Ums.BLL.User userBLL = new BLL.User();
            userBLL.ResetPasswordAndSendEmail(username, query, emailSubject, emailMessage, newPasswordUrl);
        }

        /// <summary>
        /// Slett brukar og tildelte rollar
        /// </summary>
        /// <param name="umsUserID">Ums brukarID til brukaren ein vil slette</param>
        /// <param name="sendMail">Send skriftleg stadfestning per epost</param>
        /// <returns>Suksess</returns>
        public bool DeleteUser(int umsUserID, bool sendMail)
        {
            // Null subject and body are passed on to the BLL when only sendMail is given.
            return DeleteUser(umsUserID, sendMail, null, null);
        }

        /// <summary>
        /// Slett brukar og tildelte rollar
        /// </summary>
        /// <param name="umsUserID">Ums brukarID til brukaren ein vil slette</param>
        /// <param name="sendMail">Send skriftleg stadfestning per epost</param>
        /// <param name="mailSubject">epostemne</param>
        /// <param name="mailBody">epostinnhald</param>
        /// <returns>Suksess</returns>
        public bool DeleteUser(int umsUserID, bool sendMail, string mailSubject, string mailBody)
        {
            BLL.User userBLL = new BLL.User();
            bool removed = userBLL.DeleteUser(umsUserID, sendMail, mailSubject, mailBody);

            // The session user id is cleared only when the logged-in user's own account is deleted.
            if (removed && umsUserID == GetCurrentLoggedInUserID())
                LogOut();
            return removed;
        }

        /// <summary>
        /// Nothing is hashed here: each row whose IsPasswordHashed is false only gets
        /// LastPasswordChange set to now, so the row is modified and goes through the BLL update in
        /// one batch, where hashing of plain-text passwords is expected to happen on save.
        /// </summary>
        public void HashAllUnhashedPasswords()
        {
            // A new service instance is used, though it holds no state, so this behaves like
            // calling GetUsers and UpdateUsers directly.
            UmsService umsUserWs = new UmsService();
            UmsDataSet users = umsUserWs.GetUsers();

            try
            {
                for (int i = 0; i < users.User.Count; i++)
                {
                    if (users.User[i].IsPasswordHashed == false)
                    {
                        users.User[i].LastPasswordChange = DateTime.Now;
                    };
                }

                // One call saves the whole DataSet, so a failure surfaces as one exception,
                // wrapped with the original as inner exception.
                umsUserWs.UpdateUsers(users);

            }
            catch(Exception e)
            {
                throw new Exception("En feil oppstod ved konvertering av passord. ",e) ;
            }
        }
    }
}
