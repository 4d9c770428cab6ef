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
        /// On success the BLL keeps the user id in the session, under the key that LogOut and
        /// GetCurrentLoggedInUserID use.
        /// </summary>
        public AuthenticateValues LogIn(string emailwork, string password)
        {
            BLL.User user = new BLL.User();
            return user.LogIn(emailwork, password);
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
            }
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
            BLL.User user = new BLL.User();

            return user.CreateAndActivateUser(username, password, fullname);
        }

        public UmsDataSet.UserRow GetCurrentLoggedInUser()
        {
            // With no logged-in user this asks the BLL for user 0, which has no row: null.
            int userID = GetCurrentLoggedInUserID();

            BLL.User userBLL = new BLL.User();

            return userBLL.GetUser(userID);
        }

        public UmsDataSet.UserRow GetUser(int userID)
        {
            BLL.User userBLL = new BLL.User();

            return userBLL.GetUser(userID);
        }

        /// <summary>
        /// Hentar ut alle brukerane
        /// </summary>
        /// <returns>brukarane</returns>
        public UmsDataSet GetUsers()
        {
            BLL.User userBLL = new BLL.User();

            return userBLL.GetUsers();
        }

        public int GetUserIdFromEmailWork(string emailWork)
        {
            Bralenor.Ums.DAL.User userDAL = new Bralenor.Ums.DAL.User();

            return userDAL.GetUserIdFromEmailWork(emailWork);
        }

        public int GetUserIdFromResetCode(Guid resetCode)
        {
            Bralenor.Ums.DAL.User userDAL = new Bralenor.Ums.DAL.User();

            return userDAL.GetUserIdFromResetCode(resetCode);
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
        /// one batch.
        /// </summary>
        public void HashAllUnhashedPasswords()
        {
            UmsService umsUserWs = new UmsService();
            UmsDataSet users = umsUserWs.GetUsers();

            try
            {
                for (int i = 0; i < users.User.Count; i++)
                {
                    if (users.User[i].IsPasswordHashed == false)
                    {
                        users.User[i].LastPasswordChange = DateTime.Now;
                    }
                }

                umsUserWs.UpdateUsers(users);

            }
            catch(Exception e)
            {
                throw new Exception("En feil oppstod ved konvertering av passord. ",e) ;
            }
        }
    }
}
