/*
 * Tests of the portal's first pages over HTTP, each using a fresh PortalClient. ClearSession is
 * the exception: it reuses one client so the category chosen in the session can be seen to go and
 * come back. The old-link cases expect a single 302 to the new address.
 */
using Xunit;

namespace Enterprise.Tests.Portal
{
	/// <summary>The first pages through the running portal: the debug pages, the old-link redirects, the unknown-consumer pages.</summary>
	public class FirstPagesTests
	{
		/// <summary>
		/// The subscriberConsumerID that the old .aspx links carry; the redirects map it to the
		/// /demo consumer.
		/// </summary>
		private const string Demo = "3f2a6c1e-5b7d-4e8a-9c10-2d4f6a8b0c11";

		[Fact]
		public void DebugMenuLinksTheDebugPages()
		{
			var page = new PortalClient().Get("/Debug");
			Assert.Equal(200, page.Status);
			Assert.Contains("href='/Debug/ClearSession'", page.Text);
			Assert.Contains("href='/Debug/Assemblies'", page.Text);
		}

		[Fact]
		public void AssembliesShowTheFormsEngineWithItsVersion()
		{
			var page = new PortalClient().Get("/Debug/Assemblies");
			Assert.Equal(200, page.Status);
			Assert.Contains("<td>eDocument.Viewer</td><td>4.2.0 (stand-in)</td>", page.Text);
		}

		[Fact]
		public void ServerUrlShowsTheConfiguredServer()
		{
			Assert.Contains("URL: 'http://127.0.0.1:8080/eDocument/'", new PortalClient().Get("/Debug/ServerUrl").Text);
		}

		[Fact]
		public void ClearSessionForgetsTheChosenCategory()
		{
			var client = new PortalClient();
			client.Get("/demo/kategori/skole");
			Assert.DoesNotContain("href=\"/demo/byggesak\"", client.Get("/demo/").Text);

			// ClearSession reports at least one object removed, here the chosen category, and none
			// left. The overview then lists byggesak again.
			Assert.Matches("Fjernet [1-9][0-9]* objekter fra session. Session har nå 0 objekter.", client.Get("/Debug/ClearSession").Text);
			Assert.Contains("href=\"/demo/byggesak\"", client.Get("/demo/").Text);
		}

		[Fact]
		public void RootGoesToTheTestConsumerOutsideProduction()
		{
			var page = new PortalClient().Get("/");
			Assert.Equal(302, page.Status);
			// Outside production, the root redirects to consumer 9998.
			Assert.Equal("/9998", page.Location);
		}

		[Theory]
		[InlineData("/index.aspx?subscriberConsumerID=" + Demo, "/demo")]
		[InlineData("/personvernerklaring.aspx?subscriberConsumerID=" + Demo, "/demo/personvern")]
		[InlineData("/skjema/viewer.aspx?subscriberConsumerID=" + Demo + "&eDocumentTemplateID=7a1e0c52-0001-4d2b-9e3f-5a6b7c8d9e01", "/demo/byggesak")]
		[InlineData("/skjema/kommune24-7blankett.aspx?subscriberConsumerID=" + Demo + "&eDocumentTemplateID=7a1e0c52-1001-4d2b-9e3f-5a6b7c8d9e01&culture=en&x=1", "/demo/byggesak/pdf/en?x=1")]
		public void OldLinksGoToTheirNewAddress(string oldLink, string newAddress)
		{
			var page = new PortalClient().Get(oldLink);
			Assert.Equal(302, page.Status);
			Assert.Equal(newAddress, page.Location);
		}

		[Theory]
		[InlineData("/demo/ukjent", "<h1>Ukjent: demo</h1>")]
		[InlineData("/demo/utilgjengelig", "<h1>Tjenesten er midlertidig utilgjengelig.</h1>")]
		public void UnknownConsumerPagesSayWhatIsWrong(string path, string heading)
		{
			var page = new PortalClient().Get(path);
			Assert.Equal(200, page.Status);
			Assert.Contains(heading, page.Text);
		}
	}
}
