/*
 * Tests of dependent fields, run through the portal over HTTP. Start picks the form and stores its
 * address in form, which Post then uses, so Start must come first. Each step posts one page as
 * name/value pairs and gets the page shown next. The checks read the generated markup: rules
 * appear as script functions (condition_…, calculate_…) in onchange attributes, and a hidden field
 * is a display:none on its _outer wrapper.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests.Portal
{
	/// <summary>
	/// Forms whose fields depend on others, in the running portal: the demo forms arrangement (conditions, calculations,
	/// an earlier page's condition decided on the server, calendar) and dugnad (a panel and a grid of rows).
	/// </summary>
	public class DependentFieldsTests
	{
		readonly PortalClient browser = new PortalClient();
		string form;

		string Start(string shortName)
		{
			form = "/demo/" + shortName;
			Assert.Equal(302, browser.Post("/demo/bruker/tilskjema?retur=%2Fdemo%2F" + shortName, new Dictionary<string, string> { { "acceptPrivacy_gotoform", "on" } }).Status);
			return browser.Get(form).Text;
		}

		/// <summary>Posts the page at location (name, value pairs); a move ends in a redirect to the form's page, which is returned.</summary>
		string Post(string location, params string[] pairs)
		{
			var values = new Dictionary<string, string> { { "location", location } };
			// Pairs are read two at a time, so an odd count throws IndexOutOfRangeException. A
			// later pair with the same name overwrites an earlier one.
			for (var i = 0; i < pairs.Length; i += 2) values[pairs[i]] = pairs[i + 1];
			var response = browser.Post(form + "/post", values);
			// After a move, the page is fetched from /show. Any other answer, such as a page
			// returned without a redirect, is given back as it came.
			return response.Status == 302 ? browser.Get(form + "/show").Text : response.Text;
		}

		static string Tag(string page, string id)
		{
			// Finds the first opening tag whose id equals the given id exactly, with a space
			// before the id. When no tag has that id, the result is an empty string.
			return Regex.Match(page, "<[^>]* id=\"" + id + "\"[^>]*>").Value;
		}

		[Fact]
		public void FieldsShowAndComputeInTheBrowserAndAnEarlierPagesConditionIsDecidedOnTheServer()
		{
			var page = Start("arrangement");
			Assert.Contains("/Content/Scripts/garnoto.js", page);
			Assert.Contains("onchange=\"condition_ORGNR();", Tag(page, "TYPE"));
			Assert.Contains("onchange=\"calculate_C_DAGER();", Tag(page, "FRA"));
			Assert.Contains("showCalendar('FRA')", page);
			Assert.Contains("display:none", Tag(page, "MEDLEMSNR_outer"));

			// "previous" on the first page stays on it with the posted values kept. MEDLEM=ja
			// reveals MEDLEMSNR, and FRA 01.06 to TIL 05.06 gives DAGER 4.
			page = Post("arrangor", "NAVN", "Kulturlaget", "MEDLEM", "ja", "EGENANDEL", "500", "FRA", "01.06.2025", "TIL", "05.06.2025", "cmd", "previous");
			Assert.DoesNotContain("display:none", Tag(page, "MEDLEMSNR_outer"));
			Assert.Contains("<output id=\"DAGER\">4</output>", page);

			page = Post("arrangor", "NAVN", "Kulturlaget", "MEDLEM", "ja", "EGENANDEL", "500", "cmd", "next");
			Assert.Contains("test on previous pages success", page);
			Assert.DoesNotContain("display:none", Tag(page, "RABATT_outer"));
			// EGENANDEL from the earlier page is written into the script as the literal 500, while
			// fields on this page stay script variables.
			Assert.Contains("(Math.round((500 + fieldValue_LEIE + fieldValue_UTSTYR) * 100) / 100)", page);

			Post("budsjett", "cmd", "previous");
			// Going back and answering nei turns the server-decided condition false: its message
			// goes, RABATT is hidden, and the budget script returns early with an empty value.
			page = Post("arrangor", "NAVN", "Kulturlaget", "MEDLEM", "nei", "cmd", "next");
			Assert.DoesNotContain("test on previous pages success", page);
			Assert.Contains("display:none", Tag(page, "RABATT_outer"));
			Assert.Contains("field_BUDSJETT.innerHTML = ''\nreturn;", page);
		}

		[Fact]
		public void PanelAndGridRowsAreAddedMovedAndDeletedWithTheirValuesAndTheGridIsSummed()
		{
			var page = Start("dugnad");
			// add:DELTAKERE adds row 2. Row 1's TIMER is 3 + 2,5 = 5,5, using a comma as the
			// decimal separator, and the new row gets its own condition function.
			page = Post("deltakere", "DELTAKERE_1_DELTAKER_NAVN", "Kari", "DELTAKERE_1_LORDAG", "3", "DELTAKERE_1_SONDAG", "2,5", "rows", "add:DELTAKERE");
			Assert.Contains("<output id=\"DELTAKERE_1_TIMER\">5,5</output>", page);
			Assert.Contains("onchange=\"condition_DELTAKERE_2_DELTAKER_ALDER();", Tag(page, "DELTAKERE_2_ROLLE-barn"));
			page = Post("deltakere", "DELTAKERE_1_DELTAKER_NAVN", "Kari", "DELTAKERE_2_DELTAKER_NAVN", "Ola", "rows", "up:DELTAKERE_2");
			// up:DELTAKERE_2 moves row 2 above row 1, and each row keeps its id.
			Assert.True(page.IndexOf("id=\"DELTAKERE_2\"") < page.IndexOf("id=\"DELTAKERE_1\""));
			page = Post("deltakere", "DELTAKERE_1_DELTAKER_NAVN", "Kari", "DELTAKERE_2_DELTAKER_NAVN", "Ola", "rows", "delete:DELTAKERE_1");
			Assert.DoesNotContain("id=\"DELTAKERE_1\"", page);
			// Deleting row 1 leaves row 2 with its id and its value.
			Assert.Contains("value=\"Ola\"", Tag(page, "DELTAKERE_2_DELTAKER_NAVN"));
			// Deleting the only remaining row leaves it on the page.
			Assert.Contains("id=\"DELTAKERE_2\"", Post("deltakere", "DELTAKERE_2_DELTAKER_NAVN", "Ola", "rows", "delete:DELTAKERE_2"));

			Post("deltakere", "DELTAKERE_2_DELTAKER_NAVN", "Ola", "cmd", "next");
			page = Post("utlegg", "UTLEGG_1_BELOP", "450,25", "rows", "add:UTLEGG");
			Assert.Contains("onchange=\"calculate_UTLEGG_UTLEGG_SUM();", Tag(page, "UTLEGG_2_BELOP"));
			Assert.Contains("function condition_UTLEGG_2_MERKNAD()", page);
			page = Post("utlegg", "UTLEGG_1_BELOP", "450,25", "UTLEGG_2_BELOP", "100", "cmd", "summary");
			// The grid sum is 450,25 + 100 = 550,25 on the summary.
			Assert.Contains("Sum</span>: <span class=\"value\">550,25", page);
		}
	}
}
