/*
 * Checks the portal's local user accounts through its HTTP endpoints: the login prompt and its
 * variants, registering, logging in and out, locking after failed logins, the forgotten-password
 * mail and link, and the profile actions. NewUser and LogIn post the account forms and read the
 * JSON answer through Json; a success carries a url to go to, and a failure carries an
 * errorMessage, which Error picks out. Login state lives in the cookies of a PortalClient, so
 * tests use a second client where the action must happen as someone not logged in. Mails are read
 * with UmsTestEnvironment, and one test also reads and changes stored user data through a
 * CoreService on the portal's own data folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using Enterprise.Tests.Ums;
using Xunit;
using static Enterprise.Tests.Portal.PortalClient;

namespace Enterprise.Tests.Portal
{
	/// <summary>
	/// The local user accounts of the running portal (/demo/bruker...): prompt, log in and out, new user, forgotten
	/// password, profile. Each test has its own browser and its own e-mail addresses; mails are read from run/mail.
	/// </summary>
	public class UserAccountTests
	{
		const string Bruker = "/demo/bruker";
		const string Password = "Passord123";

		readonly PortalClient browser = new PortalClient();
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets a fresh random address and
		/// never meets accounts registered by other tests.
		/// </summary>
		readonly string email = "portal-" + Guid.NewGuid().ToString("N").Substring(0, 16) + "@example.no";

		static Dictionary<string, string> Json(PortalResponse response)
		{
			// Requires the exact content type, so a type with a charset added would fail here.
			Assert.Equal("application/json", response.ContentType);
			// Picks out only members whose values are JSON strings; numbers, booleans and nested
			// objects are skipped. Regex.Unescape turns escape sequences back into characters, and
			// a repeated key makes ToDictionary throw.
			return Regex.Matches(response.Text, "\"(\\w+)\":\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>()
				.ToDictionary(m => m.Groups[1].Value, m => Regex.Unescape(m.Groups[2].Value));
		}


		Dictionary<string, string> NewUser(PortalClient client, string address, string password, string repeat, string query = "")
		{
			// Always sends acceptPrivacy; the test of the privacy rule posts its own form without
			// it.
			return Json(client.Post(Bruker + "/ny" + query, Form("userEmail", address, "userPassword", password, "userRepeatPassword", repeat, "acceptPrivacy", "true")));
		}

		Dictionary<string, string> LogIn(PortalClient client, string address, string password, string query = "")
		{
			return Json(client.Post(Bruker + "/logginn" + query, Form("userEmail", address, "userPassword", password, "acceptPrivacy", "true")));
		}

		void Register()
		{
			// With no return address a new user is sent to the consumer's start page.
			Assert.Equal("/demo", NewUser(browser, email, Password, Password)["url"]);
		}

		static string Error(Dictionary<string, string> answer)
		{
			// A failed answer must not carry a url; a missing errorMessage makes the lookup throw.
			Assert.False(answer.ContainsKey("url"));
			return answer["errorMessage"];
		}

		[Fact]
		public void Prompt_AndItsVariants()
		{
			string prompt = browser.Get(Bruker).Text;
			Assert.Contains("action=\"/demo/bruker/logginn\"", prompt);
			Assert.Contains("action=\"/demo/bruker/ny\"", prompt);
			Assert.Contains("action=\"/demo/bruker/glemtpassord\"", prompt);
			Assert.Contains("name=\"acceptPrivacy_gotoform\"", prompt);

			// In popup mode the login form keeps popup=true and the link that goes to the form
			// without logging in is left out.
			string popup = browser.Get(Bruker + "?popup=true").Text;
			Assert.Contains("action=\"/demo/bruker/logginn?popup=true\"", popup);
			Assert.DoesNotContain("/bruker/tilskjema", popup);

			// Used when resuming a saved case: only logging in is offered, with no new-user form
			// and no link to the form.
			string resume = browser.Get(Bruker + "?gotoform=false&hidenewuser=true&retur=/demo/saker").Text;
			Assert.Contains("/bruker/logginn?", resume);
			Assert.DoesNotContain("/bruker/ny", resume);
			Assert.DoesNotContain("/bruker/tilskjema", resume);

			// At level 3 only the ID-porten login is offered, not the local password login.
			string level3 = browser.Get(Bruker + "?securityLevel=3").Text;
			Assert.Contains("sikkerhetsnivå 3", level3);
			Assert.Contains("action=\"/demo/bruker/logginnminid\"", level3);
			Assert.DoesNotContain("/bruker/logginn?", level3);

			// The escaped login address must come out as a link that opens in the top frame, with
			// the ampersand HTML-encoded.
			string frame = browser.Get(Bruker + "?securityLevel=1&loginurl=" + Uri.EscapeDataString("http://127.0.0.1:8080/demo/start?a=1&b=2")).Text;
			Assert.Contains("href=\"http://127.0.0.1:8080/demo/start?a=1&amp;b=2\" target=\"_top\"", frame);
		}

		[Fact]
		public void NewUser_IsLoggedIn_AndBackToTheForm_AndEveryPageShowsTheUser()
		{
			// With retur the answer's url is the decoded return address, and the new user is
			// already logged in.
			Assert.Equal("/demo/skjema", NewUser(browser, email, Password, Password, "?retur=%2Fdemo%2Fskjema")["url"]);

			Assert.Equal(200, browser.Get(Bruker + "/endreprofil").Status);
			Assert.Contains(email, browser.Get(Bruker).Text);
			Assert.Contains(email, browser.Get("/demo").Text);
		}

		[Fact]
		public void NewUser_Rules()
		{
			Register();
			var other = new PortalClient();
			// A second, logged-out client tries the same address; the remaining checks use "x"
			// plus the address, which is not registered, so only the rule under test fails.
			string taken = Error(NewUser(other, email, Password, Password));
			Assert.Equal("E-postadressen er allerede registrert.", taken);
			Assert.Equal("Passordet må være mellom 8 og 50 tegn.", Error(NewUser(other, "x" + email, "kort", "kort")));
			Assert.Equal("Passordene er ikke like.", Error(NewUser(other, "x" + email, Password, Password + "x")));
			Assert.Equal("E-postadressen er ikke gyldig.", Error(NewUser(other, "ingen-epost", Password, Password)));
			// Without acceptPrivacy the privacy rule is reported even though the other fields are
			// valid.
			Assert.Equal("Du må godta personvernerklæringen.",
				Error(Json(other.Post(Bruker + "/ny", Form("userEmail", "x" + email, "userPassword", Password, "userRepeatPassword", Password)))));
			// None of the refused attempts logged the second client in.
			Assert.Equal(302, other.Get(Bruker + "/endreprofil").Status);
		}

		[Fact]
		public void LogIn_AndLogOut()
		{
			Register();
			// Logging out redirects, and after that the profile page redirects too, since it needs
			// a logged-in user.
			Assert.Equal(302, browser.Get(Bruker + "/loggut").Status);
			Assert.Equal(302, browser.Get(Bruker + "/endreprofil").Status);

			// The return address is decoded together with its own query string.
			Assert.Equal("/demo/skjema?x=1", LogIn(browser, email, Password, "?retur=%2Fdemo%2Fskjema%3Fx%3D1")["url"]);
			Assert.Contains(email, browser.Get(Bruker + "/endreprofil").Text);

			// Logged in, logout leads to the start page; logged out already, it leads to the login
			// prompt instead.
			Assert.EndsWith("/demo", browser.Get(Bruker + "/loggut").Location);
			Assert.Equal(302, browser.Get(Bruker + "/endreprofil").Status);
			Assert.EndsWith("/demo/bruker", browser.Get(Bruker + "/loggut").Location);
		}

		[Fact]
		public void LogIn_WrongPassword_TenTimesDisablesTheAccount()
		{
			Register();
			var other = new PortalClient();
			// The privacy rule is answered before the password is checked, even with the right
			// password.
			Assert.Equal("Du må godta personvernerklæringen.",
				Error(Json(other.Post(Bruker + "/logginn", Form("userEmail", email, "userPassword", Password)))));
			// Ten wrong passwords in a row are each refused with the same message.
			for (int i = 0; i < 10; i++)
				Assert.Equal("Feil brukernavn eller passord.", Error(LogIn(other, email, "FeilPassord")));
			// After that even the right password is refused, because the account is disabled.
			Assert.Equal("Brukerkontoen er deaktivert.", Error(LogIn(other, email, Password)));
		}

		[Fact]
		public void GoToForm_WithoutLoggingIn_NeedsThePrivacyBox()
		{
			// Without the privacy box the prompt is shown again with the message, not a redirect.
			PortalResponse refused = browser.Post(Bruker + "/tilskjema?retur=%2Fdemo%2Fskjema", Form());
			Assert.Equal(200, refused.Status);
			Assert.Contains("Du må godta personvernerklæringen.", refused.Text);
			Assert.Contains("name=\"securityLevel\" value=\"\"", refused.Text); // the ID-porten login's default level

			// With the box ticked the browser goes straight to the form without logging in.
			PortalResponse accepted = browser.Post(Bruker + "/tilskjema?retur=%2Fdemo%2Fskjema", Form("acceptPrivacy_gotoform", "true"));
			Assert.Equal(302, accepted.Status);
			Assert.EndsWith("/demo/skjema", accepted.Location);
		}

		[Fact]
		public void ForgottenPassword_MailsTheLink_WhichSetsANewPasswordAndLogsIn()
		{
			Register();
			var other = new PortalClient();
			// An unknown address is refused; a known one is echoed back under
			// ForgottenEmailAddress.
			Assert.Equal("Epostadressen er ikke registrert.", Error(Json(other.Post(Bruker + "/glemtpassord", Form("email", "x" + email)))));
			Assert.Equal(email, Json(other.Post(Bruker + "/glemtpassord?retur=%2Fdemo%2Fskjema", Form("email", email)))["ForgottenEmailAddress"]);

			// Reads the mail sent to the registered address.
			UmsTestEnvironment.Mail mail = UmsTestEnvironment.SingleMailTo(email);
			Assert.Equal("Nytt passord for Skjemaportalen", mail.Subject);
			// Takes the path after the host: a reset code of hex digits and hyphens and a return
			// address that runs up to whitespace, a '<' or a quote.
			string link = Regex.Match(mail.Body, "http://127.0.0.1:8080(/demo/bruker\\?ResetCode=[-0-9a-f]+&retur=[^\\s<\"]+)").Groups[1].Value;
			string page = other.Get(link).Text;
			Assert.Contains("name=\"passwords.RepeatPassword\"", page);

			// The same query is posted to the change action, so the reset code and the return
			// address travel with the new password.
			string changed = other.Post(link.Replace("/bruker?", "/bruker/endreglemtpassord?"),
				Form("passwords.Password", "NyttPassord1", "passwords.RepeatPassword", "NyttPassord1")).Text;
			Assert.Contains("Passordet er endret.", changed);
			// The confirmation links back to the return address from the first request.
			Assert.Contains("href=\"/demo/skjema\"", changed);
			// Setting the new password also logged in the client that used the link.
			Assert.Equal(200, other.Get(Bruker + "/endreprofil").Status);
			// The old password no longer works and the new one does.
			Assert.Equal("Feil brukernavn eller passord.", Error(LogIn(new PortalClient(), email, Password)));
			Assert.Equal("/demo", LogIn(new PortalClient(), email, "NyttPassord1")["url"]);
		}

		[Theory]
		[InlineData("ikke-en-kode", "NyttPassord1", "NyttPassord1", "Lenken for å lage nytt passord har feil format.")]
		[InlineData("0b6c3c9e-1f7a-4c55-9a39-7d5e2f1a0c01", "NyttPassord1", "NyttPassord1", "Lenken for å lage nytt passord er ugyldig eller utløpt.")]
		[InlineData("0b6c3c9e-1f7a-4c55-9a39-7d5e2f1a0c01", "kort", "kort", "Passordet må være mellom 8 og 50 tegn.")]
		[InlineData("0b6c3c9e-1f7a-4c55-9a39-7d5e2f1a0c01", "NyttPassord1", "NyttPassord2", "Passordene er ikke like.")]
		public void ChangeForgottenPassword_Rules(string code, string password, string repeat, string message)
		{
			// Rows two to four use a well-formed code that was never issued; rows three and four
			// still expect the password rules, so the portal checks those whatever the code is.
			string page = browser.Post(Bruker + "/endreglemtpassord?ResetCode=" + code, Form("passwords.Password", password, "passwords.RepeatPassword", repeat)).Text;
			Assert.Contains(message, page);
			Assert.DoesNotContain("Passordet er endret.", page);
		}

		[Fact]
		public void Profile_ChangePassword()
		{
			Register();
			// The current password is checked first: a wrong one and an empty one each give their
			// own message, and only the right one changes the password.
			string wrong = browser.Post(Bruker + "/endreprofil/ChangePassword", Form("origPassword", "FeilPassord", "password", "NyttPassord1", "repeatPassword", "NyttPassord1")).Text;
			Assert.Contains("Nåværende passord er feil.", wrong);
			string empty = browser.Post(Bruker + "/endreprofil/ChangePassword", Form("origPassword", "", "password", "NyttPassord1", "repeatPassword", "NyttPassord1")).Text;
			Assert.Contains("Nåværende passord må fylles ut.", empty);
			string done = browser.Post(Bruker + "/endreprofil/ChangePassword", Form("origPassword", Password, "password", "NyttPassord1", "repeatPassword", "NyttPassord1")).Text;
			Assert.Contains("Passordet er endret.", done);

			Assert.Equal("Feil brukernavn eller passord.", Error(LogIn(new PortalClient(), email, Password)));
			Assert.Equal("/demo", LogIn(new PortalClient(), email, "NyttPassord1")["url"]);
		}

		[Fact]
		public void Profile_ChangeEmail()
		{
			Register();
			string taken = "x" + email;
			Assert.Equal("/demo", NewUser(new PortalClient(), taken, Password, Password)["url"]);
			// An address another account already has is refused.
			Assert.Contains("E-postadressen er allerede registrert.", browser.Post(Bruker + "/endreprofil/EditEmail", Form("email.EmailAddress", taken)).Text);

			string changed = "y" + email;
			// The new address is saved, shown in the profile, and becomes the login name, while
			// the old address no longer logs in.
			Assert.Contains("Endringene er lagret.", browser.Post(Bruker + "/endreprofil/EditEmail", Form("email.EmailAddress", changed)).Text);
			Assert.Contains("value=\"" + changed + "\"", browser.Get(Bruker + "/endreprofil").Text);
			Assert.Equal("/demo", LogIn(new PortalClient(), changed, Password)["url"]);
			Assert.Equal("Feil brukernavn eller passord.", Error(LogIn(new PortalClient(), email, Password)));
		}

		[Fact]
		public void Profile_DownloadTheUsersData_AndDeleteTheUser()
		{
			Register();
			PortalResponse data = browser.Get(Bruker + "/endreprofil/GetSubmitUserData");
			// The download is JSON whose User member holds the account's id, used as the key for
			// stored data.
			string userId = Json(data)["User"];
			var root = Path.GetDirectoryName(Path.GetDirectoryName(UmsTestEnvironment.MailFolder));
			// The service is built on the same data folders the running portal reads, so data set
			// through it shows up in the portal's download.
			var server = new CoreService(null, Path.Combine(root, "stubs", "eDocument", "data"), Path.Combine(root, "004_Garnoto", "App_Data", "eDocument", "instances"));
			server.SetPrefillData(userId, "skjema", new[] { new PrefillData("telefon", "99887766") }, Guid.Empty);
			// The prefilled value is part of the user's data download.
			Assert.Contains("\"telefon\":\"99887766\"", browser.Get(Bruker + "/endreprofil/GetSubmitUserData").Text);

			// Deleting redirects to the start page, removes the stored data and the login, and
			// mails the user.
			PortalResponse deleted = browser.Post(Bruker + "/endreprofil/DeleteUser", Form());
			Assert.Equal(302, deleted.Status);
			Assert.EndsWith("/demo", deleted.Location);
			Assert.DoesNotContain("99887766", server.GetSubmitUserData(userId, "").Json);
			Assert.Equal("Brukeren din i Skjemaportalen er slettet", UmsTestEnvironment.SingleMailTo(email).Subject);
			Assert.Equal("Feil brukernavn eller passord.", Error(LogIn(new PortalClient(), email, Password)));
			Assert.Equal(302, browser.Get(Bruker + "/endreprofil").Status);
		}
	}
}
