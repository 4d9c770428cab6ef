/*
 * Drives the running portal through its outside-service flows and checks the pages, redirects,
 * payment answers and files that come back. Each test uses its own PortalClient, which keeps
 * cookies across calls, so a login or a form filled in earlier in a test carries over to later
 * requests. Follow, LogIn, ToPayment, Pay and Sign chain the steps: each expects the previous
 * answer's redirect or hidden fields and hands on the next page. Payment and signing answers go
 * back through the portal's return endpoints, so the tests check what the portal made of them and
 * not only what the outside page said.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using eDocument.Integration.Dibs;
using Enterprise.Tests.Ums;
using Xunit;
using static Enterprise.Tests.Portal.PortalClient;

namespace Enterprise.Tests.Portal
{
	/// <summary>
	/// The portal's flows through the outside services' stand-ins, in the running portal: ID-porten login and logout,
	/// card payment, signing, and the error pages with their Jira issues.
	/// </summary>
	public class OutsideServicesTests
	{
		/// <summary>
		/// Two directory levels up from the mail folder is the run root; the portal's App_Data
		/// there holds the issue files and the signed attachments the tests look for.
		/// </summary>
		static readonly string AppData = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(UmsTestEnvironment.MailFolder)), "004_Garnoto", "App_Data");
		const string HmacKey = "b4ada78d09df8578737c5858953f24415819017b7677638bb70068087bf473f5"; // the demo consumer's (consumers.xml)
		const string Person = "01018010018";

		readonly PortalClient browser = new PortalClient();

		/// <summary>The hidden fields of a page (the payment's, the answer's).</summary>
		static Dictionary<string, string> Hidden(string html)
		{
			// The pattern needs type, name and value in exactly that order and quoted with double
			// quotes; values are HTML-decoded so they can be posted back as they were. A repeated
			// name makes ToDictionary throw.
			return Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"").Cast<Match>()
				.ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
		}

		static string Local(string location)
		{
			// Redirects may be absolute; stripping the base address gives a path the client can
			// request again. Any other location is returned unchanged.
			return location.StartsWith(PortalClient.BaseUrl) ? location.Substring(PortalClient.BaseUrl.Length) : location;
		}

		PortalResponse Follow(PortalResponse response)
		{
			// Fails the test unless the answer is a redirect, so every Follow also checks that a
			// redirect was sent.
			Assert.Equal(302, response.Status);
			return browser.Get(Local(response.Location));
		}

		/// <summary>Signs in on the ID-porten page the portal sends to; the answer of the assertion consumer.</summary>
		PortalResponse LogIn(PortalResponse toLogin, string level)
		{
			Assert.Contains("/minid/login.ashx?RequestId=", toLogin.Location);
			// Skips the 10 characters of "RequestId=" and keeps everything after it, so the id is
			// assumed to be the last query parameter.
			var id = toLogin.Location.Substring(toLogin.Location.IndexOf("RequestId=") + 10);
			return browser.Post("/minid/consumer.ashx", Form("RequestId", id, "pid", Person, "securitylevel", level, "reservasjon", "NEI"));
		}

		[Fact]
		public void AnIdPortenLoginFillsInAndLocksTheFillersNumberAndLogsOut()
		{
			// The login redirect carries the return address and the consumer's answer must send
			// the browser back to it.
			var back = LogIn(browser.Get("/demo/bruker/logginnminid?securityLevel=3&retur=%2Fdemo%2Fbarnehage"), "3");
			Assert.Equal("/demo/barnehage", Local(back.Location));
			Assert.Contains("Logget inn med elektronisk ID", browser.Get("/demo/").Text);
			browser.Get("/demo/barnehage");
			// Posting the first page with cmd=next redirects to the next page, which is where the
			// filler's number is shown.
			var page = Follow(browser.Post("/demo/barnehage/post", Form("location", "barnet", "cmd", "next", "BARN_NAVN", "Per", "BARN_FNR", "01018010360", "ONSKET_OPPSTART", "01.08.2027"))).Text;
			// The number from the login is filled in and the field is disabled, so the filler
			// cannot change it.
			Assert.Contains("name=\"UTFYLLER_FNR\" value=\"" + Person + "\" tabindex=\"2\" disabled=\"disabled\"", page);

			// Logging out goes through the single logout page, which redirects back to the
			// consumer's start page; after that the login banner is gone.
			var slo = browser.Get("/demo/bruker/loggut");
			Assert.Contains("/minid/slo.ashx?RelayState=", slo.Location);
			Assert.Equal("/demo", Local(browser.Get(Local(slo.Location)).Location));
			Assert.DoesNotContain("Logget inn med elektronisk ID", browser.Get("/demo/").Text);
		}

		[Fact]
		public void ADraftSavedAtAHigherLevelIsResumedOnlyAtThatLevel()
		{
			// The draft is saved while logged in at level 4, and then the user logs in again at
			// level 3 in the same browser.
			LogIn(browser.Get("/demo/bruker/logginnminid?securityLevel=4&retur=%2Fdemo%2Ftilbakemelding"), "4");
			browser.Get("/demo/tilbakemelding");
			var saved = browser.Post("/demo/tilbakemelding/post", Form("cmd", "save", "TYPE", "Ros", "MELDING", "Hei"));
			// The saved page links the case by a six-letter reference; an empty match means no
			// link was found.
			var refid = Regex.Match(saved.Text, "href=\"/demo/sak/([A-Z]{6})\"").Groups[1].Value;
			Assert.NotEqual("", refid);

			LogIn(browser.Get("/demo/bruker/logginnminid?securityLevel=3&retur=%2Fdemo%2F"), "3");
			var prompt = browser.Get("/demo/sak/" + refid);
			// Opening a level-4 draft at level 3 does not show the draft but redirects to the
			// login prompt with the draft's level appended at the end.
			Assert.Equal(302, prompt.Status);
			Assert.Contains("/demo/bruker?gotoform=false&hidenewuser=true&retur=", prompt.Location);
			Assert.EndsWith("&securitylevel=4", prompt.Location);
		}

		[Theory]
		[InlineData("/demo/Error/CoreServiceError?errorCode=EDOCSERVER-05&message=Fant+ikke+skjemaet", "EDOCSERVER-05", "Fant ikke skjemaet", false)]
		[InlineData("/demo/Error/ViewerError?errorCode=VIEW-1&message=Visningsfeil", "VIEW-1", "Visningsfeil", false)]
		[InlineData("/demo/Error/ApplicationError?errorCode=err7", "err7", "Adressen mangler kommunens ID.", false)]
		[InlineData("/demo/Error/ApplicationError?errorCode=err7&createJiraIssue=true", "err7", "Adressen mangler kommunens ID.", true)]
		[InlineData("/demo/Error/Exception?message=Uventet", "err0", "Det har oppst&#229;tt en uventet feil.", true)]
		// No consumer in the address: the page of the default one.
		[InlineData("/difi/signering?refId=QQQQQQ&status_query_token=x", "err0", "Det har oppst&#229;tt en uventet feil.", true)]
		public void AnErrorShowsItsCodeMessageAndReference(string url, string code, string message, bool issue)
		{
			// Each row gives the address, the code and the message the error page must show, and
			// whether an issue reference must appear.
			var page = browser.Get(url);
			Assert.Contains("<p>" + message + "</p>", page.Text);
			Assert.Contains("Feilkode: " + code + "<br>", page.Text);
			Assert.Contains("<a href=\"/demo/\">", page.Text);
			// Regex.Match with no match gives an empty group, so an empty key means the page shows
			// no reference.
			var key = Regex.Match(page.Text, "Feilreferanse: (GAR-\\d+)<br>").Groups[1].Value;
			Assert.Equal(issue, key != "");
			// Where a reference is shown, a JSON file named after it must exist under App_Data and
			// carry the same key.
			if (issue) Assert.Contains("\"Key\": \"" + key + "\"", File.ReadAllText(Path.Combine(AppData, "Jira", key + ".json")));
		}

		/// <summary>A byggesak form filled in up to its summary page, which offers Pay; the payment window's fields.</summary>
		Dictionary<string, string> ToPayment()
		{
			// Ticking the privacy box without logging in sends the browser on to the form.
			browser.Post("/demo/bruker/tilskjema?retur=%2Fdemo%2Fbyggesak", Form("acceptPrivacy_gotoform", "on"));
			browser.Get("/demo/byggesak");
			browser.Post("/demo/byggesak/post", Form("location", "tiltakshaver", "cmd", "next", "SOKER_NAVN", "Ola", "UTFYLLER_FNR", Person, "SOKER_ADRESSE", "Gata 1"));
			browser.Post("/demo/byggesak/post", Form("location", "tiltaket", "cmd", "next", "TILTAK", "garasje", "AREAL", "20"));
			// The attachment page is posted as multipart so the situation plan is sent as a file
			// upload alongside the location and command fields.
			var files = new MultipartFormDataContent { { new StringContent("vedlegg"), "location" }, { new StringContent("next"), "cmd" } };
			files.Add(new ByteArrayContent(new byte[] { 37, 80, 68, 70 }), "SITUASJONSPLAN", "plan.pdf");
			// After the last page the summary must offer Pay; only then is pay posted.
			Assert.Contains("name=\"cmd\" value=\"pay\"", Follow(browser.Post("/demo/byggesak/post", files)).Text);
			// The pay answer is a page whose form posts to the payment window, and its hidden
			// fields are the payment request.
			var pay = browser.Post("/demo/byggesak/post", Form("cmd", "pay")).Text;
			Assert.Contains("action=\"/dibs/paymentwindow.ashx\"", pay);
			return Hidden(pay);
		}

		/// <summary>The MAC of the fields (but MAC) under the demo merchant's key.</summary>
		static string Mac(Dictionary<string, string> fields)
		{
			// The MAC field itself is left out of the computation, and values are boxed to object
			// as CalculateMac takes them.
			return DibsPaymentInfo.CalculateMac(fields.Where(p => p.Key != "MAC").ToDictionary(p => p.Key, p => (object)p.Value), HmacKey);
		}

		/// <summary>
		/// What the payment window answers to the action, posted on to the portal (DibsController). With proof, the test's
		/// own call: the MAC under the merchant's key of the payment and dibs_action, which no browser can make.
		/// </summary>
		PortalResponse Pay(Dictionary<string, string> payment, string action, bool proof = false)
		{
			// Changes the caller's dictionary. The proof is computed after dibs_action is set but
			// before dibs_card, so it covers the action and not the card.
			payment["dibs_action"] = action;
			if (proof) payment["dibs_proof"] = Mac(payment);
			payment["dibs_card"] = "4711100000000000";
			// The window's answer page holds hidden fields, and these are posted on to the
			// portal's return handler just as a browser would post them.
			return browser.Post("/dibs.ashx", Hidden(browser.Post("/dibs/paymentwindow.ashx", payment).Text));
		}

		[Fact]
		public void AnAcceptedPaymentSubmitsTheFormWithItsPayment()
		{
			var back = Pay(ToPayment(), "accept", true);
			// The return handler redirects to the form's submit step, which redirects again to the
			// receipt.
			var receipt = Follow(Follow(back)).Text;
			Assert.Contains("Betalingen er registrert.", receipt);
			// The receipt shows the card with its middle digits masked.
			Assert.Contains("Visa 471110XXXXXX0000", receipt);
			Assert.Contains("250,00", receipt);
			Assert.Matches("<th>Transaksjonsnummer</th><td>\\d+</td>", receipt);
		}

		[Theory]
		[InlineData("pay")]
		[InlineData("accept")] // without the test's proof, as a browser could post it
		public void ADeclinedPaymentLeavesTheFormUnsubmitted(string action)
		{
			// Without proof, or with the action pay, the window does not accept, and the portal
			// sends the browser back to the summary with a message.
			var summary = Follow(Pay(ToPayment(), action));
			Assert.Contains("<p class=\"message\">Betalingen kunne ikke gjennomføres.</p>", summary.Text);
			// The Pay button is offered again, so the user can try another payment.
			Assert.Contains("name=\"cmd\" value=\"pay\"", summary.Text);
			// Posting submit directly still gets a page and not a redirect to a receipt.
			Assert.Equal(200, browser.Post("/demo/byggesak/post", Form("cmd", "submit")).Status);
		}

		[Fact]
		public void APaymentOfAnotherAmountIsCancelled()
		{
			var payment = ToPayment();
			// The amount is changed and the request's MAC is computed again, so the window takes
			// the request as valid and the portal must find the mismatch itself.
			payment["amount"] = "100";
			payment["MAC"] = Mac(payment);
			var summary = Follow(Pay(payment, "accept", true)).Text;
			// The portal compares the requested amount with the paid one and cancels the payment;
			// the message gives both amounts as the portal writes them.
			Assert.Contains("Amount mismatch. Requested payment of amount 1250, received payment of amount 1. Payment of amount 1 was cancelled.", summary);
		}

		[Fact]
		public void AnAnswerWithAWrongMacIsRefused()
		{
			var payment = ToPayment();
			payment["dibs_action"] = "accept";
			payment["dibs_proof"] = Mac(payment);
			// The answer is taken straight from the window, without the redirect Pay would follow,
			// so it can be changed before it reaches the portal.
			var answer = Hidden(browser.Post("/dibs/paymentwindow.ashx", payment).Text);
			Assert.Equal("ACCEPTED", answer["status"]);
			// Changing the amount after the window signed its answer makes the answer's MAC wrong.
			answer["amount"] = "1";
			var refused = browser.Post("/dibs.ashx", answer);
			// The refusal is a plain 200 text answer, not a redirect to the form.
			Assert.Equal(200, refused.Status);
			Assert.Equal("MAC checksum mismatch.", refused.Text);
		}

		/// <summary>Logs in at level 4, fills in a startlan form and signs or rejects it on the signing page; the viewer's answer after the signing service's return.</summary>
		PortalResponse Sign(string action)
		{
			// Signing needs level 4, so the login is done at that level before the form is opened.
			LogIn(browser.Get("/demo/bruker/logginnminid?securityLevel=4&retur=%2Fdemo%2Fstartlan"), "4");
			browser.Get("/demo/startlan");
			browser.Post("/demo/startlan/post", Form("location", "soker", "cmd", "next", "SOKER_NAVN", "Kari", "HAR_MEDSOKER", "nei"));
			// The second page's next leads to the summary, which must offer Sign.
			Assert.Contains("name=\"cmd\" value=\"sign\"", Follow(browser.Post("/demo/startlan/post", Form("location", "lanet", "cmd", "next", "LANEBELOP", "100000", "INNTEKT", "500000"))).Text);
			var signing = Local(browser.Post("/demo/startlan/post", Form("cmd", "sign")).Location);
			Assert.StartsWith("/signature/sign.ashx?job=", signing);
			// The signing page takes the chosen action and the signer's number and redirects to
			// the portal's signing return address with the case reference.
			var returned = browser.Post(signing, Form("action", action, "pid", Person));
			Assert.Contains("/difi/signering?refId=", returned.Location);
			// The return address redirects on, and the portal's next redirect lands on the receipt
			// or the summary.
			return Follow(Follow(returned));
		}

		[Fact]
		public void ASignedFormIsSubmittedWithTheSignedDocument()
		{
			// For a signed form the last answer is a redirect to the receipt, which ends with the
			// six-letter reference.
			var refid = Regex.Match(Sign("sign").Location, "/demo/kvittering/([A-Z]{6})$").Groups[1].Value;
			Assert.NotEqual("", refid);
			// The signed PDF is stored among the instance attachments under the reference.
			Assert.True(File.Exists(Path.Combine(AppData, "eDocument", "instances", "attachments", refid + ".signed.pdf")));
		}

		[Fact]
		public void AFailedSigningLeavesTheFormUnsubmitted()
		{
			// On reject the return ends on a page with status 200 and no receipt redirect.
			var summary = Sign("reject");
			Assert.Equal(200, summary.Status);
			Assert.Contains("<p class=\"message\">Signeringen kunne ikke gjennomføres.</p>", summary.Text);
		}
	}
}
