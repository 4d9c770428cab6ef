/*
 * Drives the user service end to end: each test creates a user for its own new address, calls
 * login, update, reset or delete, and then checks the row read back through GetUser, the session
 * state, and the mail captured for that address. Rows are always re-read rather than trusted from
 * the objects passed in, so assertions reflect what was stored. xUnit builds a fresh class
 * instance per test, and the shared collection keeps these tests from running in parallel with
 * each other.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using Bralenor.Ums.BLL;
using Bralenor.Ums.Services;
using galneLin.Ums.Entities;
using Xunit;
using static Enterprise.Tests.Ums.UmsTestEnvironment;

namespace Enterprise.Tests.Ums
{
	/// <summary>
	/// The jobs of UmsService (001_BralenorUms) against the running stand-ins, which test.sh starts: the SQL
	/// Server stand-in on 127.0.0.1:14330 and the SMTP stand-in on 127.0.0.1:25 writing to run/mail.
	/// </summary>
	[Collection("Ums")]
	public class UmsServiceTests
	{
		/// <summary>
		/// Contains upper-case letters, so its lower-cased form used in the failed-login test is a
		/// different password and must be rejected.
		/// </summary>
		const string Password = "Hemmelig-123";
		/// <summary>
		/// A new session per test instance; the session carries the logged-in user id that LogIn,
		/// LogOut and IsUserLoggedIn share.
		/// </summary>
		readonly UmsService ums = NewSession();
		readonly string email = NewEmail();

		/// <summary>
		/// The returned id is what later assertions compare with GetUser, the session value and the
		/// email lookups.
		/// </summary>
		int NewUser()
		{
			return ums.CreateAndActivateUser(email, Password, "Kari Nordmann");
		}

		/// <summary>
		/// Gives the value PWD is expected to hold: the SHA1 hex digest of the plain text, in
		/// FormsAuthentication's format.
		/// </summary>
		static string Sha1(string password)
		{
			return FormsAuthentication.HashPasswordForStoringInConfigFile(password, "SHA1");
		}

		[Fact]
		public void CreateAndActivateUser_SavesAnActiveUserWithHashedPassword()
		{
			int id = NewUser();

			UmsDataSet.UserRow user = ums.GetUser(id);
			Assert.True(id > 0);
			Assert.Equal(email, user.Email_Work);
			Assert.Equal("Kari Nordmann", user.FirstName);
			Assert.Equal(Sha1(Password), user.PWD);
			Assert.True(user.IsPasswordHashed);
			// Typed row properties throw on a database null, so null checks go through IsNull with
			// the column name.
			Assert.False(user.IsNull("ActivatedDate"));
			Assert.Equal(0, user.FailedLogins);
			Assert.False(user.Disabled);
		}

		[Fact]
		public void LogIn_PutsTheUserIdInTheSession()
		{
			int id = NewUser();

			Assert.Equal(AuthenticateValues.Authenticated, ums.LogIn(email, Password));

			// Reads the session key directly to prove LogIn stored the id there.
			Assert.Equal(id, HttpContext.Current.Session["____umsservice_userid"]);
			Assert.False(ums.GetUser(id).IsNull("LastLogin"));
			// An address with no account gives NotAuthenticated rather than an exception; a
			// separate session leaves the first one untouched.
			Assert.Equal(AuthenticateValues.NotAuthenticated, NewSession().LogIn(NewEmail(), Password));
		}

		[Fact]
		public void LogIn_WrongPasswordCountsAFailedLogin_AndAGoodLoginClearsTheCount()
		{
			int id = NewUser();

			Assert.Equal(AuthenticateValues.NotAuthenticated, ums.LogIn(email, "feil"));
			// Password comparison is case-sensitive, so this counts as the second failure.
			Assert.Equal(AuthenticateValues.NotAuthenticated, ums.LogIn(email, Password.ToLowerInvariant()));
			Assert.Equal(2, ums.GetUser(id).FailedLogins);
			Assert.False(ums.IsUserLoggedIn());

			Assert.Equal(AuthenticateValues.Authenticated, ums.LogIn(email, Password));
			Assert.Equal(0, ums.GetUser(id).FailedLogins);
		}

		[Fact]
		public void LogIn_TenthFailedLoginDisablesTheAccount_WhichThenGetsUserDisabled()
		{
			int id = NewUser();
			// Runs nine times (i = 1 to 9), which leaves the account enabled; the tenth failure
			// below is the one that disables it.
			for (int i = 1; i < 10; i++)
				Assert.Equal(AuthenticateValues.NotAuthenticated, ums.LogIn(email, "feil"));
			Assert.False(ums.GetUser(id).Disabled);

			Assert.Equal(AuthenticateValues.NotAuthenticated, ums.LogIn(email, "feil"));

			UmsDataSet.UserRow user = ums.GetUser(id);
			Assert.True(user.Disabled);
			Assert.Equal(10, user.FailedLogins);
			Assert.False(user.IsNull("DisabledDate"));
			// Once disabled, even the right password yields UserDisabled, and nobody is logged in.
			Assert.Equal(AuthenticateValues.UserDisabled, ums.LogIn(email, Password));
			Assert.False(ums.IsUserLoggedIn());

			// Enabled again as the portal does after a password reset.
			user.FailedLogins = 0;
			user.Disabled = false;
			user.SetDisabledDateNull();
			// Disabled is what blocks login, so it must be cleared and saved together with the
			// counter before the right password works again.
			ums.UpdateUser(user);
			Assert.Equal(AuthenticateValues.Authenticated, ums.LogIn(email, Password));
		}

		[Fact]
		public void LogOut_EndsTheLoggedInStateAndTheCurrentUser()
		{
			int id = NewUser();
			ums.LogIn(email, Password);
			Assert.True(ums.IsUserLoggedIn());
			Assert.Equal(id, ums.GetCurrentLoggedInUserID());
			Assert.Equal(email, ums.GetCurrentLoggedInUser().Email_Work);

			ums.LogOut();

			Assert.False(ums.IsUserLoggedIn());
			// After logout the current id reads as 0 and the current user as null.
			Assert.Equal(0, ums.GetCurrentLoggedInUserID());
			Assert.Null(ums.GetCurrentLoggedInUser());
		}

		[Fact]
		public void GetUsers_GetUser_AndUserIdFromEmail()
		{
			int id = NewUser();

			UmsDataSet users = ums.GetUsers();

			Assert.Contains(users.User.Cast<UmsDataSet.UserRow>(), u => u.UMSUserID == id && u.Email_Work == email);
			Assert.Equal(email, ums.GetUser(id).Email_Work);
			// An id with no row yields null rather than throwing.
			Assert.Null(ums.GetUser(int.MaxValue));
			Assert.Equal(id, ums.GetUserIdFromEmailWork(email));
			// The work-email lookup ignores case; unknown emails and unknown reset codes both give
			// 0.
			Assert.Equal(id, ums.GetUserIdFromEmailWork(email.ToUpperInvariant()));
			Assert.Equal(0, ums.GetUserIdFromEmailWork(NewEmail()));
			Assert.Equal(0, ums.GetUserIdFromResetCode(Guid.NewGuid()));
		}

		[Fact]
		public void UserExists()
		{
			NewUser();

			Assert.True(ums.UserExists(email));
			Assert.False(ums.UserExists(NewEmail()));
		}

		[Fact]
		public void UpdateUser_SavesTheRow_AndHashesANewPassword()
		{
			int id = NewUser();
			UmsDataSet.UserRow user = ums.GetUser(id);
			user.City = "Bø i Telemark";
			// A plain-text PWD saved through UpdateUser is stored as its hash, and the login below
			// with the plain text proves the hash matches.
			user.PWD = "Nytt-passord";
			user.LastPasswordChange = DateTime.Now;

			ums.UpdateUser(user);

			UmsDataSet.UserRow saved = ums.GetUser(id);
			Assert.Equal("Bø i Telemark", saved.City);
			Assert.Equal(Sha1("Nytt-passord"), saved.PWD);
			Assert.Equal(AuthenticateValues.Authenticated, ums.LogIn(email, "Nytt-passord"));
			// An ordinary update sends no mail.
			Assert.Empty(MailsTo(email));
		}

		[Fact]
		public void UpdateUsers_SavesANewRow_AndSendsTheActivationMailWithItsLink()
		{
			var users = new UmsDataSet();
			UmsDataSet.UserRow row = users.User.NewUserRow();
			row.Email_Work = email;
			row.FirstName = "Ola";
			row.LastName = "Nordmann";
			row.UniqueIdentifier = Guid.NewGuid();
			row.PWD = Password;
			row.RegistrationDate = DateTime.Now;
			users.User.AddUserRow(row);

			ums.UpdateUsers(users);

			// After the save the row carries the id the database assigned to it.
			Assert.True(row.UMSUserID > 0);
			Assert.Equal(row.UMSUserID, ums.GetUserIdFromEmailWork(email));
			Mail mail = SingleMailTo(email);
			Assert.Equal("Aktiver brukeren din", mail.Subject);
			Assert.StartsWith("text/html", mail.Headers["Content-Type"]);
			// The activation link carries the row's UniqueIdentifier as the ui parameter.
			Assert.Contains("<a href=\"http://127.0.0.1:8080/bruker/aktiver?ui=" + row.UniqueIdentifier + "\">", mail.Body);
			Assert.Equal(AuthenticateValues.Authenticated, ums.LogIn(email, Password));
		}

		[Fact]
		public void ResetPassword_SetsARandomPasswordAndResetCode_AndMailsTheLink()
		{
			int id = NewUser();

			// The second argument is appended after the ResetCode parameter in the reset link, as
			// the mail body check shows.
			ums.ResetPassword(email, "kommune=demo");

			UmsDataSet.UserRow user = ums.GetUser(id);
			Assert.NotEqual(Sha1(Password), user.PWD);
			Assert.True(user.IsPasswordHashed);
			// ResetCode is stored as a string; parsed back to a Guid, it must lead to this user.
			Assert.Equal(id, ums.GetUserIdFromResetCode(new Guid(user.ResetCode)));
			Mail mail = SingleMailTo(email);
			Assert.Equal("Nytt passord", mail.Subject);
			Assert.Contains("http://127.0.0.1:8080/bruker?ResetCode=" + user.ResetCode + "&kommune=demo", mail.Body);
			Assert.Equal(AuthenticateValues.NotAuthenticated, ums.LogIn(email, Password));
		}

		[Fact]
		public void ResetPasswordAndSendEmail_SendsTheOwnSubjectAndMessageWithTheLink()
		{
			int id = NewUser();

			// {url} in the message becomes the given base URL plus ?ResetCode=<code>&a=1.
			ums.ResetPasswordAndSendEmail(email, "a=1", "Glemt passord", "Gå til {url} for å velge nytt passord.", "http://127.0.0.1:8080/demo/bruker");

			string code = ums.GetUser(id).ResetCode;
			Assert.Equal(id, ums.GetUserIdFromResetCode(new Guid(code)));
			Mail mail = SingleMailTo(email);
			Assert.Equal("Glemt passord", mail.Subject);
			Assert.Equal("Gå til http://127.0.0.1:8080/demo/bruker?ResetCode=" + code + "&a=1 for å velge nytt passord.", mail.Body.TrimEnd());
			// An unknown address makes this call throw, unlike LogIn, which only reports
			// NotAuthenticated.
			Assert.ThrowsAny<Exception>(() => ums.ResetPasswordAndSendEmail(NewEmail(), "", "s", "{url}", "http://127.0.0.1:8080/"));
		}

		[Fact]
		public void DeleteUser_WithMail_RemovesTheUserLogsOutAndMails()
		{
			int id = NewUser();
			ums.LogIn(email, Password);

			Assert.True(ums.DeleteUser(id, true));

			Assert.Null(ums.GetUser(id));
			Assert.False(ums.UserExists(email));
			// Deleting the logged-in user also ends the session's login.
			Assert.False(ums.IsUserLoggedIn());
			Mail mail = SingleMailTo(email);
			Assert.Equal("Brukeren din er slettet", mail.Subject);
			Assert.Contains("Brukeren " + email + " er slettet", mail.Body);

			string other = NewEmail();
			int otherId = ums.CreateAndActivateUser(other, Password, "Ola");
			// {username} in the custom body is replaced by the user's email.
			Assert.True(ums.DeleteUser(otherId, true, "Farvel", "Kontoen {username} er borte."));
			mail = SingleMailTo(other);
			Assert.Equal("Farvel", mail.Subject);
			Assert.Equal("Kontoen " + other + " er borte.", mail.Body.TrimEnd());
		}

		[Fact]
		public void DeleteUser_WithoutMail()
		{
			int id = NewUser();

			Assert.True(ums.DeleteUser(id, false));

			Assert.Null(ums.GetUser(id));
			Assert.Empty(MailsTo(email));
			// Deleting an id that no longer exists returns false instead of throwing.
			Assert.False(ums.DeleteUser(id, false));
		}

		[Fact]
		public void HashAllUnhashedPasswords_HashesPlainTextPasswords_AndTheUserStillLogsIn()
		{
			// Gives a row whose password is still plain text, as the next assertion confirms, so
			// HashAllUnhashedPasswords has something to convert.
			int id = InsertUnhashedUser(email, "Gammelt-passord");
			Assert.False(ums.GetUser(id).IsPasswordHashed);

			ums.HashAllUnhashedPasswords();

			UmsDataSet.UserRow user = ums.GetUser(id);
			Assert.True(user.IsPasswordHashed);
			Assert.Equal(Sha1("Gammelt-passord"), user.PWD);
			Assert.Equal(AuthenticateValues.Authenticated, ums.LogIn(email, "Gammelt-passord"));
		}

		[Fact]
		public void Delete_OfARowChangedSinceItWasRead_IsRefused()
		{
			int id = NewUser();
			// Two separate copies of the same row; saving the fresh one changes the database under
			// the stale one.
			UmsDataSet.UserRow stale = ums.GetUser(id);
			UmsDataSet.UserRow fresh = ums.GetUser(id);
			fresh.FirstName = "Endret";
			ums.UpdateUser(fresh);

			stale.Delete();
			// The stale delete no longer matches the stored row, so the save fails with a
			// concurrency error and the fresh change survives.
			Exception e = Assert.ThrowsAny<Exception>(() => ums.UpdateUser(stale));

			Assert.Contains("Concurrency", e.Message);
			Assert.Equal("Endret", ums.GetUser(id).FirstName);
		}

		[Fact]
		public void Save_WithAnInvalidWorkEmail_IsRefused()
		{
			int id = NewUser();
			UmsDataSet.UserRow user = ums.GetUser(id);
			user.Email_Work = "ikke-en-epostadresse";

			// The malformed work email is rejected, and the stored address stays as it was.
			Exception e = Assert.ThrowsAny<Exception>(() => ums.UpdateUser(user));

			Assert.Contains("is not valid", e.Message);
			Assert.Equal(email, ums.GetUser(id).Email_Work);
		}

		/// <summary>
		/// Values are matched regardless of case, so html and HIGH act like Html and High; Format
		/// sets the Content-Type header and Priority sets the Importance header.
		/// </summary>
		[Theory]
		[InlineData("Text", "Low", "text/plain", "low")]
		[InlineData("Html", "Normal", "text/html", "normal")]
		[InlineData("html", "HIGH", "text/html", "high")]
		public void MailFormatAndPrioritySettings_AreUsed(string format, string priority, string contentType, string importance)
		{
			NewUser();

			// Both overrides are scoped by the using blocks, so they are in force only while
			// ResetPassword reads them.
			using (Setting("Ums.PasswordMail.Format", format))
			using (Setting("Ums.PasswordMail.Priority", priority))
				ums.ResetPassword(email, "");

			Mail mail = SingleMailTo(email);
			Assert.StartsWith(contentType, mail.Headers["Content-Type"]);
			Assert.Equal(importance, mail.Headers["Importance"]);
		}

		[Theory]
		[InlineData("Ums.PasswordMail.Format", "Pdf")]
		[InlineData("Ums.PasswordMail.Priority", "Urgent")]
		public void MailFormatOrPriority_InvalidValueIsRefused(string key, string value)
		{
			NewUser();

			using (Setting(key, value))
			{
				Exception e = Assert.ThrowsAny<Exception>(() => ums.ResetPassword(email, ""));
				// The error message names the offending configuration key.
				Assert.Contains(key + " in configuration file is not valid", e.Message);
			}
			// A refused setting stops the reset before any mail goes out.
			Assert.Empty(MailsTo(email));
		}
	}
}
