/*
 * Tests of the consumer "demo" pages over HTTP. They compare exact HTML fragments, so a change in
 * markup or wording breaks them. Most tests use a fresh PortalClient. Tests of choices the portal
 * remembers (category, culture, device) reuse one client, so the choice rides on its session.
 * nordby, sorby and finnesikke are used as other consumers with their own error paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using Xunit;

namespace Enterprise.Tests.Portal
{
	/// <summary>The pages of a municipality (consumer "demo") through the running portal, with the base filter chain.</summary>
	public class MunicipalityPagesTests
	{
		/// <summary>
		/// The category id passed to endrekategori; the list it gives back holds the skole forms.
		/// </summary>
		private const string Skole = "c1a0b2d4-0003-4a6b-8c2d-3e4f5a6b7c03";
		/// <summary>
		/// A phone user agent; the portal is expected to pick its mobile view from it.
		/// </summary>
		private const string IPhone = "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Mobile/15E148 Safari/604.1";

		[Fact]
		public void OverviewShowsTheConsumersFormsCategoriesAndTheLayout()
		{
			var page = new PortalClient().Get("/demo/");
			Assert.Equal(200, page.Status);
			Assert.Contains("<h1><a href=\"/demo/\"><img src=\"/Content/Img/kommune.gif\" alt=\"\"> Demo kommune</a></h1>", page.Text);
			Assert.Contains("<a href=\"/demo/kategori/helse\"", page.Text);
			Assert.Contains("<a href=\"/demo/byggesak\">Søknad om tiltak uten ansvarsrett</a> <a href=\"/demo/byggesak/pdf\">", page.Text);
			Assert.Contains("<a href=\"https://grovavfall.example/bestill\">", page.Text);
			Assert.Contains("<option value=\"nb-NO\" selected=\"selected\">Norsk bokmål</option>", page.Text);
			Assert.Contains("<a href=\"/demo/bruker?retur=/demo/\">Logg inn</a>", page.Text);
			Assert.Contains("eDocument 4.2.0 (stand-in)", page.Text);
			Assert.Contains("<script src=\"/jquery/jquery.js\">", page.Text);
		}

		[Fact]
		public void OnlyNamesThatOccurTwiceGetTheirShortName()
		{
			var text = new PortalClient().Get("/demo/").Text;
			Assert.Contains("for forflytningshemmede (parkering)</a>", text);
			Assert.Contains("for forflytningshemmede (parkering-fornyelse)</a>", text);
			// byggesak's name occurs once, so it gets no short-name suffix. The two parking forms
			// share a name and each gets one.
			Assert.DoesNotContain("(byggesak)", text);
		}

		[Fact]
		public void CategoryPageListsThatCategoryOnly()
		{
			var text = new PortalClient().Get("/demo/kategori/skole").Text;
			Assert.Contains("<h2>Barnehage og skole</h2>", text);
			Assert.Contains("href=\"/demo/barnehage\"", text);
			Assert.DoesNotContain("href=\"/demo/byggesak\"", text);
		}

		[Fact]
		public void ChosenCategoryStaysUntilItIsReset()
		{
			var client = new PortalClient();
			var partial = client.Get("/demo/endrekategori/" + Skole);
			// endrekategori returns a fragment, and the choice then filters the full overview as
			// well.
			Assert.DoesNotContain("<html", partial.Text);
			Assert.Contains("href=\"/demo/barnehage\"", partial.Text);
			Assert.DoesNotContain("href=\"/demo/byggesak\"", client.Get("/demo/").Text);

			var reset = client.Get("/demo/endrekategori/reset");
			Assert.Equal(200, reset.Status);
			// A reset answers 200 with an empty body and clears the filter.
			Assert.Empty(reset.Bytes);
			Assert.Contains("href=\"/demo/byggesak\"", client.Get("/demo/").Text);
		}

		[Theory]
		[InlineData("ba", "Søketeksten er for kort.", null)]
		[InlineData("BARNE", "ga følgende treff", "href=\"/demo/barnehage\"")]
		[InlineData("finnesikke", "Ingen treff for søket", null)]
		public void SearchNeedsThreeCharacters(string query, string says, string lists)
		{
			var text = new PortalClient().Get("/demo/finn?query=" + query).Text;
			Assert.Contains(says, text);
			// Splitting on "<li>" gives one more piece than there are hits. "ba" is too short, and
			// "BARNE" finds exactly one form despite its case.
			Assert.Equal(lists == null ? 0 : 1, text.Split(new[] { "<li>" }, System.StringSplitOptions.None).Length - 1);
			if (lists != null) Assert.Contains(lists, text);
		}

		[Theory]
		[InlineData("/demo/hjelp/", "<h2>Hjelp til utfylling</h2>")]
		[InlineData("/demo/personvern/", "på http://127.0.0.1:8080/demo/.")]
		[InlineData("/demo/kontakt/", "Telefon: <a href=\"tel:99 99 99 99\">")]
		[InlineData("/demo/Message", "<h2>Melding</h2>")]
		[InlineData("/demo/SessionTimeout?url=/demo/byggesak", "<a href=\"/demo/byggesak\">Start skjemaet på nytt</a>")]
		public void InfoPagesShowTheirText(string path, string content)
		{
			var page = new PortalClient().Get(path);
			Assert.Equal(200, page.Status);
			// Every info page shares the layout title.
			Assert.Contains("<title>Demo kommune - Skjemaportalen</title>", page.Text);
			Assert.Contains(content, page.Text);
		}

		[Fact]
		public void DefinitionDownloadIsTheCurrentVersion()
		{
			var page = new PortalClient().Get("/demo/byggesak.edoc");
			Assert.Equal("application/octet-stream", page.ContentType);
			// The .edoc download is the byggesak definition, expected at version 2.
			Assert.Contains("<form shortname=\"byggesak\" version=\"2\"", page.Text);
		}

		[Fact]
		public void XsdHoldsTheFormsFields()
		{
			var page = new PortalClient().Get("/demo/dugnad.xsd");
			Assert.Equal("text/xml", page.ContentType);
			var schema = XmlSchema.Read(new MemoryStream(page.Bytes), null);
			// fieldsOf expects each element to have an inline complex type with a sequence of
			// elements; otherwise the casts throw.
			Func<XmlSchemaElement, List<XmlSchemaElement>> fieldsOf = e => ((XmlSchemaSequence)((XmlSchemaComplexType)e.SchemaType).Particle).Items.Cast<XmlSchemaElement>().ToList();
			var fields = fieldsOf((XmlSchemaElement)schema.Items[0]);
			Assert.Equal("dugnad", ((XmlSchemaElement)schema.Items[0]).Name);
			Assert.Equal("date", fields.Single(f => f.Name == "DATO").SchemaTypeName.Name);
			var grid = fields.Single(f => f.Name == "UTLEGG");
			// The row limit of a grid shows as maxOccurs: 8 for UTLEGG and 5 for DELTAKERE.
			Assert.Equal("8", grid.MaxOccursString);
			Assert.Equal(new[] { "BESKRIVELSE", "KATEGORI", "BELOP", "MERKNAD" }, fieldsOf(grid).Select(f => f.Name));
			Assert.Equal("decimal", fieldsOf(grid).Single(f => f.Name == "BELOP").SchemaTypeName.Name);
			Assert.Equal("5", fields.Single(f => f.Name == "DELTAKERE").MaxOccursString);
		}

		[Fact]
		public void PdfIsTheBlankFormWithItsFields()
		{
			var page = new PortalClient().Get("/demo/dugnad/pdf");
			Assert.Equal("application/pdf", page.ContentType);
			// ISO-8859-1 maps each byte to one character, so PDF text can be searched as written.
			// This is how the single-byte ø in "Beløp" matches, with its parentheses escaped as \(
			// and \).
			var text = Encoding.GetEncoding("iso-8859-1").GetString(page.Bytes);
			Assert.StartsWith("%PDF-1.4", text);
			Assert.EndsWith("%%EOF\n", text);
			Assert.Contains("(Deltakere: Navn) Tj", text);
			// A choice field is printed as empty boxes before each option.
			Assert.Contains("([ ] Voksen [ ] Barn) Tj", text);
			foreach (var column in new[] { "Beskrivelse", "Kategori", "Beløp \\(kr\\)", "Merknad" })
				Assert.Contains("(Utlegg: " + column + ") Tj", text);
		}

		[Fact]
		public void PdfOfAFormTheConsumerDoesNotPublishIsAnErrorPage()
		{
			// nordby does not publish barnehage, so the PDF address answers 404 with
			// EDOCSERVER-05.
			var page = new PortalClient().Get("/nordby/barnehage/pdf");
			Assert.Equal(404, page.Status);
			Assert.Contains("Feilkode: EDOCSERVER-05", page.Text);
		}

		[Theory]
		[InlineData("/finnesikke/")]
		[InlineData("/finnesikke/hjelp/")]
		public void UnknownConsumerGoesToUkjent(string path)
		{
			// An unknown consumer is redirected to its ukjent page from any path.
			var page = new PortalClient().Get(path);
			Assert.Equal(302, page.Status);
			Assert.Equal("/finnesikke/ukjent", page.Location);
		}

		[Fact]
		public void AnUnavailableMunicipalityIsSentToItsUnavailablePage()
		{
			var page = new PortalClient().Get("/sorby/");
			Assert.Equal(302, page.Status);
			Assert.Equal("/sorby/utilgjengelig", page.Location);
		}

		[Fact]
		public void ChosenCultureStaysAndRenamesFormsAndCategories()
		{
			var client = new PortalClient();
			// The culture chosen in the query stays for later requests on the same client and
			// renames forms and categories. nb-NO switches back, and an unknown culture such as
			// zz-ZZ falls back to Norwegian.
			Assert.Contains("<option value=\"en\" selected=\"selected\">", client.Get("/demo/?culture=en").Text);
			var text = client.Get("/demo/").Text;
			Assert.Contains("<html lang=\"en\">", text);
			Assert.Contains(">Application for a kindergarten place</a>", text);
			Assert.Contains(">Health and care</a>", text);
			Assert.Contains(">Søknad om barnehageplass</a>", client.Get("/demo/?culture=nb-NO").Text);
			Assert.Contains(">Søknad om barnehageplass</a>", client.Get("/demo/?culture=zz-ZZ").Text);
			Assert.Contains(">Søknad om barnehageplass</a>", client.Get("/demo/").Text);
		}

		[Fact]
		public void PhoneGetsTheMobileViewUntilItAsksForTheFullOne()
		{
			var phone = new PortalClient(IPhone);
			var mobile = phone.Get("/demo/").Text;
			Assert.Contains("<body class=\"mobil\">", mobile);
			Assert.Contains("<h2>Helse og omsorg</h2>", mobile);
			Assert.Contains("<p>Felt merket med stjerne må fylles ut.</p>", phone.Get("/demo/hjelp/").Text);

			// An empty device parameter switches the phone to the full view. A client without the
			// phone user agent never gets the mobile view.
			Assert.DoesNotContain("class=\"mobil\"", phone.Get("/demo/?device=").Text);
			Assert.DoesNotContain("class=\"mobil\"", new PortalClient().Get("/demo/").Text);
		}

		[Theory]
		[InlineData("/demo/Error/ApplicationError?errorCode=err10", "Fant ikke skjemaet.", "Feilkode: err10")]
		[InlineData("/demo/endrekategori/ikke-en-guid", "Det har oppst&#229;tt en uventet feil.", "Feilkode: err0")]
		public void ErrorsShowTheErrorPageWithCodeAndReference(string path, string message, string code)
		{
			var page = new PortalClient().Get(path);
			Assert.Equal(500, page.Status);
			Assert.Contains(message, page.Text);
			Assert.Contains(code, page.Text);
			Assert.Matches("Feilreferanse: [A-Za-z0-9-]+", page.Text);
		}
	}
}
