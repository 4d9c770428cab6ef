using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Enterprise.Tests.Ums;
using Xunit;
using static Enterprise.Tests.Portal.PortalClient;

namespace Enterprise.Tests.Portal
{
	/// <summary>
	/// Filling in forms in the running portal (ViewerController): start, pages, validation, plug-ins, summary,
	/// submit, drafts, leaving a draft, preview, language and session timeout. Each test has its own browser;
	/// submitted and saved forms are read from the portal's instance store.
	/// </summary>
	public class ViewerTests
	{
		readonly PortalClient browser = new PortalClient();


		/// <summary>Accepts the terms on the prompt page, then opens the form.</summary>
		PortalResponse Start(string form)
		{
			Assert.Equal(302, browser.Post("/demo/bruker/tilskjema?retur=" + Uri.EscapeDataString(form), Form("acceptPrivacy_gotoform", "on")).Status);
			return browser.Get(form);
		}

		/// <summary>Posts the page; a move ends in a redirect to the form's current page, which is returned.</summary>
		PortalResponse Post(string form, params string[] pairs)
		{
			var response = browser.Post(form + "/post", Form(pairs));
			if (response.Status != 302) return response;
			Assert.StartsWith("/demo/", Local(response.Location));
			return browser.Get(Local(response.Location));
		}

		/// <summary>The path and query of a redirect within the portal, as sent (Mono's Uri would escape it again).</summary>
		static string Local(string location)
		{
			if (location.StartsWith(PortalClient.BaseUrl + "/")) location = location.Substring(PortalClient.BaseUrl.Length);
			Assert.StartsWith("/", location);
			return location.Split('#')[0];
		}

		static string Submitted(PortalResponse response)
		{
			Assert.Equal(302, response.Status);
			return Regex.Match(response.Location, "/demo/kvittering/([A-Z]{6})$").Groups[1].Value;
		}

		static XElement Stored(string refid)
		{
			Assert.NotEqual("", refid);
			return XDocument.Load(Path.Combine(Instances, refid + ".xml")).Root;
		}

		static string Value(XElement instance, string field)
		{
			return instance.Element("data").Elements("value").Where(v => (string)v.Attribute("field") == field).Select(v => v.Value).SingleOrDefault();
		}

		[Fact]
		public void StartingAFormGoesThroughThePromptAndBackToTheForm()
		{
			var prompt = browser.Get("/demo/vannmaler");
			Assert.Equal(302, prompt.Status);
			Assert.Contains("/demo/bruker?", prompt.Location);
			Assert.Contains("retur=%2fdemo%2fvannmaler&shortname=vannmaler", prompt.Location);

			var page = Start("/demo/vannmaler");
			Assert.Equal(200, page.Status);
			Assert.Contains("<h2>M&#229;leren</h2>", page.Text);
			Assert.Contains("name=\"MALERNR\"", page.Text);
		}

		[Fact]
		public void AnExplicitVersionIsShownAndAVersionThatDoesNotExistIsAnError()
		{
			var first = Start("/demo/byggesak/1");
			Assert.Equal(200, first.Status);
			Assert.Contains("name=\"SOKER_NAVN\"", first.Text);
			Assert.DoesNotContain("UTFYLLER_FNR", first.Text);
			Assert.Contains("action=\"/demo/byggesak/1/post\"", first.Text);

			var missing = browser.Get("/demo/byggesak/7");
			Assert.Equal(500, missing.Status);
			Assert.Contains("EDOCSERVER-05", missing.Text);
		}

		[Fact]
		public void AFormIsFilledInPageByPageWithThePlugInsAndSubmitted()
		{
			const string form = "/demo/vannmaler";
			Start(form);

			// A required field left empty: the page stays, with the message on the field and in the guidance.
			var blocked = Post(form, "cmd", "next", "MALERNR", "1234567", "BOLIG", "enebolig");
			Assert.Equal(200, blocked.Status);
			Assert.Contains("<h2>M&#229;leren</h2>", blocked.Text);
			Assert.Contains("<a href=\"#ADRESSE\">", blocked.Text);
			Assert.Contains("id=\"ADRESSE_outer\" class=\"field error\"", blocked.Text);

			// The prefill has formatted the input into its output field on the next page.
			var second = Post(form, "cmd", "next", "MALERNR", "1234567", "ADRESSE", "Storgata 1", "BOLIG", "enebolig");
			Assert.Contains("<h2>Avlesning</h2>", second.Text);
			Assert.Contains("value=\"VM-1234567\"", second.Text);

			// The validator's message shows on its number field and blocks; ten passes. A file goes along.
			var wrong = Post(form, "cmd", "next", "AVLEST", "01.02.2024", "STAND", "123,5", "ANTALL", "7");
			Assert.Contains("<a href=\"#ANTALL\">Antallet m&#229; v&#230;re 10.</a>", wrong.Text);
			Assert.Contains("id=\"ANTALL_outer\" class=\"field error\"", wrong.Text);
			var files = new MultipartFormDataContent
			{
				{ new StringContent("next"), "cmd" }, { new StringContent("01.02.2024"), "AVLEST" }, { new StringContent("123,5"), "STAND" },
				{ new StringContent("10"), "ANTALL" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "BILDE", "maler.jpg" }
			};
			var moved = browser.Post(form + "/post", files);
			Assert.Equal(302, moved.Status);

			// Previous keeps what was posted; the document map goes to a page.
			var third = browser.Get(Local(moved.Location));
			Assert.Contains("<h2>Kontakt</h2>", third.Text);
			var back = Post(form, "cmd", "previous", "VARSEL", "epost");
			Assert.Contains("<span class=\"file\">maler.jpg</span>", back.Text);

			// A page the browser went back to is taken as that page; the prefill runs again on its changed input.
			var again = Post(form, "location", "maleren", "cmd", "next", "MALERNR", "7654321", "ADRESSE", "Storgata 1", "BOLIG", "enebolig");
			Assert.Contains("value=\"VM-7654321\"", again.Text);
			Assert.Contains("value=\"01.02.2024\"", again.Text);
			Assert.Contains("<h2>Kontakt</h2>", Post(form, "page", "kontakt", "AVLEST", "01.02.2024", "STAND", "123,5", "ANTALL", "10").Text);

			// A field shown by a condition is then required.
			var conditional = Post(form, "cmd", "next", "VARSEL", "epost", "SVAR", "ja");
			Assert.Contains("<a href=\"#EPOST\">", conditional.Text);

			// The last page leads to the summary page: values by page, in page order, and submitting is offered.
			var summary = Post(form, "cmd", "next", "VARSEL", "epost", "EPOST", "kari@example.no", "SVAR", "ja");
			Assert.Contains("<h2>Oppsummering</h2>", summary.Text);
			var order = new[] { "7654321", "VM-7654321", "maler.jpg", "E-post", "kari@example.no" }.Select(v => summary.Text.IndexOf(">" + v + "<", StringComparison.Ordinal)).ToList();
			Assert.DoesNotContain(-1, order);
			Assert.Equal(order.OrderBy(i => i), order);
			Assert.Contains("name=\"cmd\" value=\"submit\"", summary.Text);

			var instance = Stored(Submitted(browser.Post(form + "/post", Form("cmd", "submit"))));
			Assert.Equal("submitted", (string)instance.Attribute("status"));
			Assert.Equal("VM-7654321", Value(instance, "MALERREF"));
			Assert.Equal("epost", Value(instance, "VARSEL"));
			Assert.Equal("maler.jpg", Value(instance, "BILDE"));

			// The form is over: going on with it is a session timeout.
			Assert.Contains("/demo/SessionTimeout", browser.Post(form + "/post", Form("cmd", "next")).Location);
		}

		[Fact]
		public void AWorkflowFormIsSubmittedThroughItsRuleWithAQueryPrefill()
		{
			var page = Start("/demo/tilbakemelding?epost=ola@example.no");
			Assert.Contains("value=\"ola@example.no\"", page.Text);
			var summary = Post("/demo/tilbakemelding", "cmd", "next", "TYPE", "Ros", "MELDING", "Fint", "SOKER_EPOST", "ola@example.no");
			Assert.Contains("name=\"flowrule\" value=\"Send til saksbehandler\"", summary.Text);

			var instance = Stored(Submitted(browser.Post("/demo/tilbakemelding/post", Form("flowrule", "Send til saksbehandler"))));
			var meta = instance.Element("data").Elements("meta").ToDictionary(m => (string)m.Attribute("key"), m => m.Value);
			Assert.Equal("Mottatt", meta["edoc:Workflow.CurrentStatus"]);
		}

		[Fact]
		public void ADraftIsSavedLoggedInAndResumedByItsReference()
		{
			var email = "viewer-" + Guid.NewGuid().ToString("N").Substring(0, 16) + "@example.no";
			Assert.Equal(200, Start("/demo/byggesak/1").Status);
			Assert.Contains("Du må logge inn for å lagre utkast.", Post("/demo/byggesak/1", "cmd", "save", "SOKER_NAVN", "Kari").Text);

			Assert.Contains("\"url\"", browser.Post("/demo/bruker/ny", Form("userEmail", email, "userPassword", "Passord123", "userRepeatPassword", "Passord123", "acceptPrivacy", "true")).Text);
			var saved = Post("/demo/byggesak/1", "cmd", "save", "SOKER_NAVN", "Kari");
			var refid = Regex.Match(saved.Text, "href=\"/demo/sak/([A-Z]{6})\"").Groups[1].Value;
			Assert.Equal("saved", (string)Stored(refid).Attribute("status"));

			var other = new PortalClient();
			var prompt = other.Get("/demo/sak/" + refid);
			Assert.Equal(302, prompt.Status);
			Assert.Contains("/demo/bruker?", prompt.Location);
			Assert.Contains("\"url\"", other.Post("/demo/bruker/logginn", Form("userEmail", email, "userPassword", "Passord123", "acceptPrivacy", "true")).Text);
			var resumed = other.Get("/demo/sak/" + refid);
			Assert.Equal(200, resumed.Status);
			Assert.Contains("value=\"Kari\"", resumed.Text);
			Assert.Contains("action=\"/demo/sak/" + refid + "/post\"", resumed.Text);
		}

		[Fact]
		public void LeavingAFilledInFormAsksFirstAndYesStartsTheOther()
		{
			Start("/demo/vannmaler");
			Post("/demo/vannmaler", "cmd", "next", "MALERNR", "1");
			var ask = browser.Get("/demo/tilbakemelding");
			Assert.Equal(302, ask.Status);
			Assert.EndsWith("/demo/leavedraft?retur=%2fdemo%2ftilbakemelding", ask.Location);
			var page = browser.Get(Local(ask.Location));
			Assert.Contains("leavedraftyes", page.Text);
			Assert.Contains("/demo/vannmaler", page.Text);

			Assert.Contains("\"retururl\":\"/demo/tilbakemelding\"", browser.Get("/demo/leavedraftyes?retur=%2fdemo%2ftilbakemelding").Text);
			var other = browser.Get("/demo/tilbakemelding");
			Assert.Equal(200, other.Status);
			Assert.Contains("name=\"MELDING\"", other.Text);
		}

		[Fact]
		public void APreviewShowsTheVersionButIsNeitherSavedNorSubmitted()
		{
			var preview = browser.Get("/demo/preview?eDocumentPreviewID=7a1e0c52-1002-4d2b-9e3f-5a6b7c8d9e01");
			Assert.Equal(200, preview.Status);
			Assert.Contains("(Forhåndsvisning)", preview.Text);
			Assert.Contains("name=\"UTFYLLER_FNR\"", preview.Text);
			Assert.DoesNotContain("value=\"save\"", preview.Text);

			var summary = Post("/demo/preview", "cmd", "summary");
			Assert.Contains("<button disabled=\"disabled\">Betal</button>", summary.Text); // version 2 is paid for
			Assert.Equal(200, browser.Post("/demo/preview/post", Form("cmd", "submit")).Status);
		}

		[Fact]
		public void TheFormsLanguageIsChanged()
		{
			Start("/demo/vannmaler");
			var changed = browser.Post("/demo/vannmaler/updateculture", Form("______cult", "en-US", "retur", "/demo/vannmaler/show"));
			Assert.Equal(302, changed.Status);
			Assert.EndsWith("/demo/vannmaler/show", changed.Location);
			var page = browser.Get("/demo/vannmaler/show");
			Assert.Contains("<h2>The meter</h2>", page.Text);
			Assert.Contains("Meter number *", page.Text);
		}

		[Fact]
		public void AnExpiredSessionIsSentToTheTimeoutPage()
		{
			Assert.StartsWith("/demo/SessionTimeout?url=", Local(browser.Post("/demo/vannmaler/post", Form("cmd", "next")).Location));

			// A browser that had a form open when its session ran out (SessionTimeOutFilter).
			using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
			{
				var request = new HttpRequestMessage(HttpMethod.Get, PortalClient.BaseUrl + "/demo/vannmaler");
				request.Headers.Add("Cookie", "ASP.NET_SessionId=abcdefabcdefabcdefabcdef; UserHasActiveForm=/demo/vannmaler");
				var response = http.SendAsync(request).Result;
				Assert.Equal("/demo/SessionTimeout?url=%2fdemo%2fvannmaler", Local(response.Headers.Location.OriginalString));
			}
		}

		[Fact]
		public void TheFormGivesWayToTheTimeoutMessageWhenItsSessionEnds()
		{
			Assert.Contains("<script>sessionTimeout(20, \"/demo/SessionTimeout\", \"/demo/vannmaler\");</script>", Start("/demo/vannmaler").Text);

			// What the page's script asks for by AJAX: the message alone.
			using (var http = new HttpClient())
			{
				var request = new HttpRequestMessage(HttpMethod.Get, PortalClient.BaseUrl + "/demo/SessionTimeout?url=%2Fdemo%2Fvannmaler");
				request.Headers.Add("X-Requested-With", "XMLHttpRequest");
				var message = http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
				Assert.Contains("<div class=\"grid_6\">", message);
				Assert.DoesNotContain("<html", message);
				Assert.Contains("<p>Økten din er avsluttet fordi du ikke har gjort noe på en stund.</p>", message);
				Assert.Contains("<a href=\"/demo/vannmaler\">", message);
			}
		}
	}
}
