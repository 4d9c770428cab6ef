/*
 * End-to-end tests that drive the portal over HTTP. A test registers a fresh user through LogIn
 * when the case must belong to a user, and LogIn must run before Fill so the form is tied to that
 * login. Fill accepts the privacy notice, posts each page with cmd=next, then submits or saves,
 * and returns the six-letter reference number. The tests then use that reference against the
 * receipt, e-mail, my-cases and innsendt addresses. Sent mail is read back through
 * UmsTestEnvironment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Enterprise.Tests.Ums;
using Xunit;
using static Enterprise.Tests.Portal.PortalClient;

namespace Enterprise.Tests.Portal
{
	/// <summary>
	/// What follows a submit in the running portal: the receipt (print, e-mail), my cases (/saker, /velgtype) and the
	/// submitted form as HTML and PDF. Forms are submitted through the viewer; each test has its own browser and user.
	/// </summary>
	public class AfterSubmitTests
	{
		/// <summary>
		/// xUnit builds a new instance of the class for every test, so every test gets its own
		/// browser and session.
		/// </summary>
		readonly PortalClient browser = new PortalClient();


		void LogIn()
		{
			var email = "after-" + Guid.NewGuid().ToString("N").Substring(0, 16) + "@example.no";
			// A random address keeps repeated runs from reusing an existing user. A JSON reply
			// with a "url" key is the only sign of success checked here.
			Assert.Contains("\"url\"", browser.Post("/demo/bruker/ny", Form("userEmail", email, "userPassword", "Passord123", "userRepeatPassword", "Passord123", "acceptPrivacy", "true")).Text);
		}

		/// <summary>Fills in the form page by page (each a move), then submits or saves; the reference number.</summary>
		string Fill(string form, string cmd, params string[][] pages)
		{
			// The consent post comes first; only after it is the form page itself expected to
			// answer 200.
			browser.Post("/demo/bruker/tilskjema?retur=" + Uri.EscapeDataString(form), Form("acceptPrivacy_gotoform", "on"));
			Assert.Equal(200, browser.Get(form).Status);
			foreach (var page in pages)
				Assert.Equal(302, browser.Post(form + "/post", Form(new[] { "cmd", "next" }.Concat(page).ToArray())).Status);
			var done = browser.Post(form + "/post", Form("cmd", cmd));
			if (cmd == "submit")
				return Regex.Match(done.Location, "/demo/kvittering/([A-Z]{6})$").Groups[1].Value;
			return Regex.Match(done.Text, "/demo/sak/([A-Z]{6})\"").Groups[1].Value;
		}

		string Vannmaler()
		{
			// Three pages of the water-meter form. The e-mail address entered on the last page is
			// the one the receipt's e-mail dialog later offers.
			return Fill("/demo/vannmaler", "submit", new[] { "MALERNR", "1234567", "ADRESSE", "Storgata 1", "BOLIG", "enebolig" },
				new[] { "AVLEST", "01.02.2024", "STAND", "123,5", "ANTALL", "10" }, new[] { "VARSEL", "epost", "EPOST", "kari@example.no", "SVAR", "ja" });
		}

		string Tilbakemelding(string cmd = "submit")
		{
			return Fill("/demo/tilbakemelding", cmd, new[] { "TYPE", "Ros", "MELDING", "Hei" });
		}

		static int Rows(string html, string table)
		{
			// The match is non-greedy and uses Singleline, so it takes the first table with
			// exactly this class, even across line breaks. Only rows starting with "<tr><td>" are
			// counted, so header rows are left out. A missing table gives an empty match and a
			// count of 0.
			var match = Regex.Match(html, "<table class=\"" + table + "\">(.*?)</table>", RegexOptions.Singleline);
			return Regex.Matches(match.Value, "<tr><td>").Count;
		}

		[Fact]
		public void TheReceiptShowsTheSubmittedFormAndPrints()
		{
			var refid = Vannmaler();
			var receipt = browser.Get("/demo/kvittering/" + refid);
			Assert.Equal(200, receipt.Status);
			Assert.Contains("<td>" + refid + "</td>", receipt.Text);
			Assert.Contains("Avlesning av vannm&#229;ler", receipt.Text);
			Assert.Contains("Takk for avlesningen.", receipt.Text);
			// The receipt is expected to show today's date in local time, formatted dd.MM.yyyy.
			Assert.Contains("<td>" + DateTime.Now.ToString("dd.MM.yyyy") + "</td>", receipt.Text);
			Assert.DoesNotContain("Betalingen er registrert.", receipt.Text);

			var print = browser.Get("/demo/kvitteringutskrift?refId=" + refid);
			Assert.Contains("<td>" + refid + "</td>", print.Text);
			Assert.Contains("window.print()", print.Text);
			Assert.DoesNotContain("<nav>", print.Text);
		}

		[Fact]
		public void AReferenceNumberThatDoesNotExistIsAnError()
		{
			// QQQQQQ has the reference-number format but names no case. Both the receipt and its
			// print view must answer 404 with code EDOCSERVER-21.
			foreach (var url in new[] { "/demo/kvittering/QQQQQQ", "/demo/kvitteringutskrift?refId=QQQQQQ" })
			{
				var missing = browser.Get(url);
				Assert.Equal(404, missing.Status);
				Assert.Contains("EDOCSERVER-21", missing.Text);
			}
		}

		[Fact]
		public void TheReceiptIsEMailedToEachAddressAndABadAddressGivesTheErrorText()
		{
			var refid = Vannmaler();
			var dialog = browser.Get("/demo/kvittering/" + refid + "/SelectEmail").Text;
			Assert.Contains("value=\"kari@example.no\"", dialog);
			// The dialog is a fragment for embedding, not a whole page, and it is pre-filled with
			// the address given in the form.
			Assert.DoesNotContain("<html", dialog);

			var first = "r-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.no";
			var second = "s-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.no";
			// Two addresses are joined by ';'. The confirmation lists them joined by ", ", and one
			// mail goes to both: it is found by the first address, and the second appears in its
			// To header.
			var sent = browser.Post("/demo/kvittering/" + refid + "/SendEmail", Form("emailAddress", first + ";" + second));
			Assert.Equal("application/json", sent.ContentType);
			Assert.Contains("Kvitteringen er sendt til " + first + ", " + second, sent.Text);
			var mail = UmsTestEnvironment.SingleMailTo(first);
			Assert.Equal("Kvittering for innsendt skjema", mail.Subject);
			Assert.Contains(second, mail.Headers["To"]);
			// The body is decoded as base64 UTF-8 whenever any Content-Transfer-Encoding header is
			// present.
			var body = mail.Headers.ContainsKey("Content-Transfer-Encoding") ? Encoding.UTF8.GetString(Convert.FromBase64String(mail.Body)) : mail.Body;
			Assert.Contains("<td>" + refid + "</td>", body);

			var third = "t-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.no";
			// One invalid address rejects the whole send, so even the valid third address receives
			// nothing.
			var bad = browser.Post("/demo/kvittering/" + refid + "/SendEmail", Form("emailAddress", third + ";ikke-en-adresse"));
			Assert.Equal("{\"errorMessage\":\"E-postadressen er ikke gyldig.\"}", bad.Text);
			Assert.Empty(UmsTestEnvironment.MailsTo(third));
		}

		[Fact]
		public void MyCasesListsDraftsAndSubmittedFormsToResumeDeleteAndRemove()
		{
			LogIn();
			var submitted = Tilbakemelding();
			var draft = Tilbakemelding("save");
			var cases = browser.Get("/demo/saker").Text;
			Assert.Contains("href=\"/demo/sak/" + draft + "\"", cases);
			Assert.Contains("href=\"/demo/kvittering/" + submitted + "\"", cases);
			Assert.Equal(1, Rows(cases, "saved"));
			Assert.Equal(1, Rows(cases, "submitted"));

			// velgtype offers the form's drafts, or goes straight on when there are none.
			var resume = browser.Get("/demo/velgtype?shortname=tilbakemelding&retur=%2Fdemo%2Ftilbakemelding").Text;
			Assert.Contains("href=\"/demo/sak/" + draft + "\"", resume);
			Assert.Contains("<a href=\"/demo/tilbakemelding\">Nytt skjema</a>", resume);
			// When the form has no drafts, velgtype redirects straight to retur. An external retur
			// is replaced by /demo.
			Assert.Equal("/demo/vannmaler", browser.Get("/demo/velgtype?shortname=vannmaler&retur=%2Fdemo%2Fvannmaler").Location);
			Assert.Equal("/demo", browser.Get("/demo/velgtype?shortname=vannmaler&retur=https%3A%2F%2Fexample.org%2F").Location);

			var saved = browser.Get("/demo/saker/DeleteSaved?refid=" + draft).Text;
			Assert.Contains("Du har ingen lagrede skjemaer.", saved);
			// Deleting a draft also removes its XML file from the Instances folder.
			Assert.False(File.Exists(Path.Combine(Instances, draft + ".xml")));
			Assert.Contains("Du har ingen innsendte skjemaer.", browser.Get("/demo/saker/DeleteSubmitted?refid=" + submitted).Text);
		}

		[Fact]
		public void MyCasesShowsTheLastFiveUntilAllAreAskedFor()
		{
			LogIn();
			// Six submissions are needed so the default list, which shows five, leaves one out.
			for (int i = 0; i < 6; i++)
				Tilbakemelding();
			var cases = browser.Get("/demo/saker").Text;
			Assert.Equal(5, Rows(cases, "submitted"));
			Assert.Contains("Antall innsendte: 6", cases);
			Assert.Contains(">Vis alle</a>", cases);

			var all = browser.Get("/demo/saker/ChangeListViewSubmitted").Text;
			Assert.Equal(6, Rows(all, "submitted"));
			Assert.Contains(">Vis de fem siste</a>", all);
			// The "show all" choice stays for later visits to /demo/saker; calling
			// ChangeListViewSubmitted again switches back to five.
			Assert.Equal(6, Rows(browser.Get("/demo/saker").Text, "submitted"));
			Assert.Equal(5, Rows(browser.Get("/demo/saker/ChangeListViewSubmitted").Text, "submitted"));
		}

		[Fact]
		public void MyCasesWithoutALoginGoesToTheLoginPage()
		{
			// Without a login, both pages redirect to the login page; only the one from
			// /demo/saker adds gotoform=false.
			Assert.Equal("/demo/bruker?gotoform=false&retur=/demo/saker", browser.Get("/demo/saker").Location);
			Assert.Equal("/demo/bruker?retur=/demo/saker", browser.Get("/demo/velgtype?shortname=tilbakemelding&retur=%2Fdemo%2Ftilbakemelding").Location);
		}

		[Fact]
		public void TheSubmittedFormIsGivenAsHtmlAndPdfToItsUserOrFromTheSession()
		{
			LogIn();
			var refid = Vannmaler();
			var html = browser.Get("/demo/innsendt/Html/" + refid + "/").Text;
			Assert.Contains("<h1>Avlesning av vannm&#229;ler</h1>", html);
			Assert.Contains("<dt>M&#229;lerreferanse</dt><dd>VM-1234567</dd>", html);
			Assert.Contains("<dt>Varsle meg ved</dt><dd>E-post</dd>", html);
			var pdf = browser.Get("/demo/innsendt/Pdf/" + refid + "/");
			Assert.Equal("application/pdf", pdf.ContentType);
			Assert.StartsWith("%PDF-", pdf.Text);
			Assert.Contains("VM-1234567", pdf.Text);

			// Another user gets neither; without a login the PDF comes from the form just submitted in that session.
			var stranger = new PortalClient();
			// A second client has a different session and no login, so both formats give 500.
			Assert.Equal(500, stranger.Get("/demo/innsendt/Html/" + refid + "/").Status);
			Assert.Equal(500, stranger.Get("/demo/innsendt/Pdf/" + refid + "/").Status);
			// A new test-class instance brings its own browser that is not logged in. Its own
			// just-submitted form can be fetched as PDF, but not as HTML.
			var anonymous = new AfterSubmitTests();
			var own = anonymous.Vannmaler();
			Assert.Contains("VM-1234567", anonymous.browser.Get("/demo/innsendt/Pdf/" + own + "/").Text);
			Assert.Equal(500, anonymous.browser.Get("/demo/innsendt/Html/" + own + "/").Status);
		}
	}
}
