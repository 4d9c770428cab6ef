/*
 * Starts the web application: Application_Start sets the allowed TLS versions, then configures
 * logging, the Jira client, MonoRail routes, WURFL device detection, ID-porten event handlers and
 * the Difi signing client, and finally stores version strings. Results are shared through static
 * members (the logger, DifiSigneringClientConfiguration, the routing engine) and through the
 * application-state keys "wurfl", "appversion", "appversionMobile" and "edocversion". ID-porten
 * sign-in writes a fixed set of session keys and sends prefill data for the user to the core
 * service, and sign-out clears those keys. IsProd and IsPreprodOrProd classify a request by its
 * host name.
 */
using Castle.MonoRail.Framework;
using Castle.MonoRail.Framework.Routing;
using Digipost.Signature.Api.Client.Core;
using eDocument.Core.Services;
using Logira;
using log4net;
using Newtonsoft.Json;
using SSP.MinID;
using SSP.MinID.Core;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Security;
using Brevity;
using WURFL;
using eDocument.Controls;
using WURFL.Config;
using SystemEnvironment = Digipost.Signature.Api.Client.Core.Environment;

namespace Garnoto
{
	public class Global : HttpApplication
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(Global).FullName);

		/// <summary>
		/// Compared against the request host after upper-casing it, so the match ignores case.
		/// </summary>
		private const string HostnameK247Upper = "EFORMS-PORTAL.EXAMPLE";

		/// <summary>
		/// Stays null when no thumbprint is configured or when ConfigureDifiSignering throws, so
		/// readers must handle a missing configuration.
		/// </summary>
		internal static ClientConfiguration DifiSigneringClientConfiguration { get; private set; }

		/// <summary>
		/// Requires the host to begin with the constant, so "eforms-portal.example" counts but
		/// "test.eforms-portal.example" does not.
		/// </summary>
		public static bool IsProd(IRequest request)
		{
			return request.Uri.Host.ToUpperInvariant().StartsWith(HostnameK247Upper);
		}

		/// <summary>
		/// Accepts the constant anywhere in the host, so "test.eforms-portal.example" and
		/// "eforms-portal.example" both return true here.
		/// </summary>
		public static bool IsPreprodOrProd(IRequest request)
		{
			return request.Uri.Host.ToUpperInvariant().Contains(HostnameK247Upper);
		}

		protected void Application_Start(object sender, EventArgs e)
		{
			// Process-wide setting for outgoing connections, made before any configure step that
			// may call a remote service.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
															  | System.Net.SecurityProtocolType.Tls11
															  | System.Net.SecurityProtocolType.Tls12;

			// Logging is configured first so that the Log calls in the later steps are written
			// out.
			ConfigureLogging();
			ConfigureJira();
			ConfigureRoutes();
			// Has no try/catch, so a missing or unreadable WURFL file throws out of
			// Application_Start and the ID-porten, Difi and version steps do not run.
			ConfigureWurfl();
			ConfigureIdPorten();
			// Runs after routes and logging, and calls the core service for the default consumer's
			// organisation number.
			ConfigureDifiSignering();
			SetVersionInfo();
		}

		/// <summary>
		/// Static, so a single value is shared by every request; it starts as false.
		/// </summary>
		public static bool FakeIdPortenLoginForSignTesting { get; set; } = false;

		private void ConfigureDifiSignering()
		{
			try
			{
				var certificateThumbprint = ConfigurationManager.AppSettings.Get("Garnoto.Difi.Signering.CertificateThumbprint");

				// A missing or empty setting leaves DifiSigneringClientConfiguration null and
				// skips the rest of the setup.
				if (string.IsNullOrEmpty(certificateThumbprint))
				{
					Log.Info("Skipping difi signering init because no cert thumbrpint was set in web.config.");

					return;
				}

				var certificateStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				X509Certificate2 certificate;

				try
				{
					// The LocalMachine "My" store is opened read-only, and the finally block
					// closes it even when the lookup throws.
					certificateStore.Open(OpenFlags.ReadOnly);
					var certificatesInStore = certificateStore.Certificates;
					// Passing false for validOnly lets expired or untrusted certificates match
					// too; if none matches, indexing [0] throws and the outer catch logs the error
					// as fatal.
					certificate = certificatesInStore
						.Find(X509FindType.FindByThumbprint, certificateThumbprint, false)[0];
				}
				finally
				{
					certificateStore.Close();
				}
				var orgNo = CoreService.Default.GetConsumerContext().ConsumerContext.Consumer.OrgNo;

				// A missing or unparseable value leaves isTest false, which selects the production
				// environment; only a value that parses as true, such as "True", selects DifiTest.
				bool.TryParse(ConfigurationManager.AppSettings.Get("Garnoto.Difi.Signering.IsTest"), out var isTest);

				DifiSigneringClientConfiguration = new ClientConfiguration(
					isTest ? SystemEnvironment.DifiTest : SystemEnvironment.Production,
					certificate, new Sender(orgNo));

				Log.DebugFormat("Created ClientConfiguration. Orgno = {0} ", orgNo);
			}
			catch (Exception ex)
			{
				// Errors are only logged, so application start goes on without a signing client.
				Log.Fatal(ex.Message, ex);
			}
		}

		/// <summary>
		/// Fills the application-state keys "appversion", "appversionMobile" and "edocversion",
		/// which other code can read back.
		/// </summary>
		private static void SetVersionInfo()
		{
			//Lagre utviklingsversjon til HttpApplication scope
			AssemblyInformationalVersionAttribute assemblyVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
			AssemblyFileVersionAttribute assemblyFileVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>();
			if (assemblyVersion != null)
			{
				HttpContext.Current.Application["appversion"] = assemblyVersion.InformationalVersion;

				if (assemblyFileVersion != null)
				{
					Version v = new Version(assemblyFileVersion.Version);
					HttpContext.Current.Application["appversionMobile"] = v.Major + "." + v.Revision;
				}
			}

			//Lagre WS-versjoner til HttpApplication scope

			Assembly viewerAssembly = Assembly.Load("eDocument.Viewer");
			// Reads the informational version of the eDocument.Viewer assembly, which is compared
			// with the server's version below.
			string viewerVersion = viewerAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

			eDocument.Core.Services.Service.GetServerVersionResponse response = CoreService.Default.GetServerVersion();
			// Stays "?" when the server call fails; on success it holds the viewer version, with
			// the server version appended when the two differ, e.g. "1.2" vs "1.3" gives "1.2,
			// 1.3".
			string serverVersion = "?";
			if (response.IsSuccess)
			{
				string serverAssemblyVersion = response.InformationalVersion;
				serverVersion = viewerVersion;

				if (viewerVersion != serverAssemblyVersion)
				{
					serverVersion += ", " + serverAssemblyVersion;
				}
			}
			HttpContext.Current.Application["edocversion"] = serverVersion;
		}

		private static void ConfigureWurfl()
		{
			// MapPath resolves the archive under the site's App_Data folder.
			var wurflFile = HttpContext.Current.Server.MapPath("~/App_Data/wurfl-latest.zip");

			var configurer = new InMemoryConfigurer()
				.MainFile(wurflFile);

			// The built manager is stored in application state under "wurfl" for request-time
			// device lookups.
			var wurflManager = WURFLManagerBuilder.Build(configurer);

			HttpContext.Current.Application["wurfl"] = wurflManager;

			Log.Debug("Configured: Wurfl");
		}

		private void ConfigureIdPorten()
		{
			try
			{
				// Subscribes to events on the shared Manager instance; the handlers below write
				// and clear the session keys.
				Manager.Instance.Authenticated += IDPorten_Authenticated;
				Manager.Instance.SignedOut += IDPorten_SignedOut;

				Log.Debug("Configured: IdPorten");
			}
			catch (Exception ex)
			{
				// A failure is logged as a warning and not rethrown, so start-up goes on without
				// ID-porten handlers.
				Log.WarnFormat("Feil med ID-porten-konfigurasjon. Exception: {0}", ex.Message);
			}
		}

		private static void ConfigureLogging()
		{
			log4net.Config.XmlConfigurator.ConfigureAndWatch(
				new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "log4net.config"));
		}

		private static void ConfigureJira()
		{
			var url = ConfigurationManager.AppSettings.Get("Garnoto.Jira.Url");
			var username = ConfigurationManager.AppSettings.Get("Garnoto.Jira.Username");
			var password = ConfigurationManager.AppSettings.Get("Garnoto.Jira.Password");

			// Jira is configured only when a URL is set; the username and password are passed as
			// read, even if they are empty.
			if (!string.IsNullOrEmpty(url))
				Jira.Configure(url, username, password);
			
			// This line is written whether or not Jira.Configure was called.
			Log.Debug("Configured: Jira");
		}

		/// <summary>
		/// The best-scoring route wins, a fixed segment scoring above a named one, so /bruker/ny
		/// wins over the earlier "/bruker/[action]"; a tie goes to the route added first.
		/// </summary>
		private void ConfigureRoutes()
		{
			/**** Debug - feks nlb status i hemmeligere url'er. ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("Debug", "/Debug/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Debug")
				.DefaultForAction().Is("Index"));

			/**** Tomt ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("/")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Routing")
				.DefaultForAction().Is("Index"));

			/**** Editor / korrigering til rescue controller ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("Rescue", "/<consumer>/Rescue/<action>")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Rescue"));

			RoutingModuleEx.Engine.Add(new PatternRoute("Error", "/<consumer>/Error/<action>")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Error"));

			RoutingModuleEx.Engine.Add(new PatternRoute("Message", "/<consumer>/Message/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Message")
				.DefaultForAction().Is("Index"));

			// Angle-bracket segments are required and square-bracket segments optional in
			// PatternRoute syntax, so this URL needs a consumer value.
			RoutingModuleEx.Engine.Add(new PatternRoute("SessionTimeoutMessage", "/<consumer>/SessionTimeout")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Message")
				.DefaultForAction().Is("SessionTimeoutMessage"));

			RoutingModuleEx.Engine.Add(new PatternRoute("/<consumer>/ukjent")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UnknownConsumer")
				.DefaultForAction().Is("Index"));

			RoutingModuleEx.Engine.Add(new PatternRoute("/<consumer>/utilgjengelig")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UnknownConsumer")
				.DefaultForAction().Is("Unavailable"));

			//Omadressering av aspx-filer
			RoutingModuleEx.Engine.Add(new PatternRoute("/<filename>.aspx")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Routing")
				.DefaultForAction().Is("Index"));

			// Catches .aspx requests one folder deep, where the folder segment is optional, and
			// sends them to the same Routing controller as the root route.
			RoutingModuleEx.Engine.Add(new PatternRoute("/[foldername]/<filename>.aspx")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Routing")
				.DefaultForAction().Is("Index"));

			/**** Innsendt item ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("ResponseItem", "/<consumer>/innsendt/<action>/<refid>/")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("ResponseItem")
				.DefaultForAction().Is("Index"));

			/**** PDF ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("Pdf", "/<consumer>/<shortname>/pdf/[culture]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Pdf")
				.DefaultForAction().Is("Index"));

			/**** Innsending ****/
			//Kommuneside
			RoutingModuleEx.Engine.Add(new PatternRoute("Home", "/<consumer>/")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Home")
				.DefaultForAction().Is("Index"));

			//Søk i kategorier
			RoutingModuleEx.Engine.Add(new PatternRoute("TemplatesInCategory", "/<consumer>/endrekategori/<category>")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Home")
				.DefaultForAction().Is("Templates"));

			//Kategori
			RoutingModuleEx.Engine.Add(new PatternRoute("Category", "/<consumer>/kategori/<category>")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Home")
				.DefaultForAction().Is("Index"));

			//Brukeradministrasjon
			RoutingModuleEx.Engine.Add(new PatternRoute("Prompt", "/<consumer>/bruker/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("Index"));

			// Routes to UserManagement with a fixed action instead of taking the action from the
			// URL.
			RoutingModuleEx.Engine.Add(new PatternRoute("NewUser", "/<consumer>/bruker/ny")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("NewUser"));

			RoutingModuleEx.Engine.Add(new PatternRoute("LogInUser", "/<consumer>/bruker/logginn")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("LogIn"));

			RoutingModuleEx.Engine.Add(new PatternRoute("LogInUserMinID", "/<consumer>/bruker/logginnminid")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("LogInMinID"));

			RoutingModuleEx.Engine.Add(new PatternRoute("GoToForm", "/<consumer>/bruker/tilskjema")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("GoToForm"));

			RoutingModuleEx.Engine.Add(new PatternRoute("LogOut", "/<consumer>/bruker/loggut")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("LogOut"));

			RoutingModuleEx.Engine.Add(new PatternRoute("ForgottenPassword", "/<consumer>/bruker/glemtpassord")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("ForgottenPassword"));

			RoutingModuleEx.Engine.Add(new PatternRoute("ChangeForgottenPassword", "/<consumer>/bruker/endreglemtpassord")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("ChangeForgottenPassword"));

			// The optional trailing segment sets the action; without it the action is EditProfile.
			RoutingModuleEx.Engine.Add(new PatternRoute("EditProfile", "/<consumer>/bruker/endreprofil/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("UserManagement")
				.DefaultForAction().Is("EditProfile"));

			//Søk
			RoutingModuleEx.Engine.Add(new PatternRoute("Search", "/<consumer>/finn")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Home")
				.DefaultForAction().Is("Search"));

			//Forlat utkast
			RoutingModuleEx.Engine.Add(new PatternRoute("LeaveDraft", "/<consumer>/leavedraft")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Home")
				.DefaultForAction().Is("LeaveDraft"));

			//Forlat utkast ja
			RoutingModuleEx.Engine.Add(new PatternRoute("LeaveDraftYes", "/<consumer>/leavedraftyes")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Home")
				.DefaultForAction().Is("LeaveDraftYes"));

			// Endring av valgt språk
			RoutingModuleEx.Engine.Add(new PatternRoute("Update_Culture", "/<consumer>/<shortname>/updateculture")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Culture")
				.DefaultForAction().Is("UpdateCulture"));

			//Viewer - Resume
			RoutingModuleEx.Engine.Add(new PatternRoute("Viewer_Resume", "/<consumer>/sak/<refid>/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Viewer")
				.DefaultForAction().Is("Resume")
				.Restrict("refid").ValidRegex("^[A-Z]{6}$"));

			//Viewer - New
			RoutingModuleEx.Engine.Add(new PatternRoute("Viewer_New", "/<consumer>/<shortname>/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Viewer")
				.DefaultForAction().Is("New"));

			//Viewer - New - With explicit version
			var regexAllNumbers = "^\\d+$";
			// Only an all-digit third segment matches here, so "/x/y/3" binds version 3, while a
			// non-numeric segment such as "/x/y/send" fails the restriction; the Viewer_Resume
			// route accepts only six upper-case letters as refid.
			RoutingModuleEx.Engine.Add(new PatternRoute("Viewer_New_ExplicitVersion", "/<consumer>/<shortname>/<version>/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Viewer")
				.DefaultForAction().Is("New")
				.Restrict("version").ValidRegex(regexAllNumbers));

			//Viewer - Preview
			RoutingModuleEx.Engine.Add(new PatternRoute("Viewer_Preview", "/<consumer>/preview")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Viewer")
				.DefaultForAction().Is("Preview"));

			/**** Receipt ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("Receipt", "/<consumer>/kvittering/<refid>/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Receipt")
				.DefaultForAction().Is("Receipt"));

			RoutingModuleEx.Engine.Add(new PatternRoute("PrintReceipt", "/<consumer>/kvitteringutskrift")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Receipt")
				.DefaultForAction().Is("PrintReceipt"));

			/**** Saker ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("Instances", "/<consumer>/saker/[action]")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Instances")
				.DefaultForAction().Is("Index"));

			RoutingModuleEx.Engine.Add(new PatternRoute("ResumeInstances", "/<consumer>/velgtype")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Instances")
				.DefaultForAction().Is("ResumeInstances"));

			/**** Help ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("Help", "/<consumer>/hjelp/")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Help")
				.DefaultForAction().Is("Index"));

			RoutingModuleEx.Engine.Add(new PatternRoute("Privacy", "/<consumer>/personvern/")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Privacy")
				.DefaultForAction().Is("Index"));

			RoutingModuleEx.Engine.Add(new PatternRoute("Contact", "/<consumer>/kontakt/")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Contact")
				.DefaultForAction().Is("Index"));

			/**** Autentisering ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("IdPortenLogin", "/minid/consumer.ashx")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("IdPorten")
				.DefaultForAction().Is("LogIn"));

			RoutingModuleEx.Engine.Add(new PatternRoute("IdPortenLogout", "/minid/slo.ashx")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("IdPorten")
				.DefaultForAction().Is("LogOut"));

			// Fixed paths with no consumer segment, used as return addresses for ID-porten, Difi
			// signing and Dibs.
			RoutingModuleEx.Engine.Add(new PatternRoute("DifiSignering", "/difi/signering")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("DifiSign")
				.DefaultForAction().Is("HandleReturn"));

			RoutingModuleEx.Engine.Add(new PatternRoute("DibsReturn", "/dibs.ashx")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Dibs")
				.DefaultForAction().Is("Return"));

			/**** Download ****/
			RoutingModuleEx.Engine.Add(new PatternRoute("DownloadForm", "/<consumer>/<shortname>.edoc")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Download")
				.DefaultForAction().Is("DownloadForm"));
			// The file extension in the last segment selects DownloadForm or DownloadXsd.
			RoutingModuleEx.Engine.Add(new PatternRoute("DownloadXsd", "/<consumer>/<shortname>.xsd")
				.DefaultForArea().IsEmpty
				.DefaultForController().Is("Download")
				.DefaultForAction().Is("DownloadXsd"));

			// Routes are added to the static engine only once, during application start.
			Log.Debug("Configured: Monorail routes");
		}

		/// <summary>
		/// Stores the security level under two session keys and keeps the whole argument object in
		/// session.
		/// </summary>
		private void IDPorten_Authenticated(object sender, AuthenticatedArgs e)
		{
			Log.DebugFormat("IDPorten_Authenticated(securitylevel: {0})", e.securitylevel);
			HttpContext.Current.Session["securitylevel"] = e.securitylevel;
			HttpContext.Current.Session["idportensecuritylevel"] = e.securitylevel;
			HttpContext.Current.Session["idportenauthargs"] = e;
			// Uses the SHA1 hash of the ID-porten uid as the username instead of the uid itself;
			// the same value keys the prefill data and the "miniduser" session entry.
			var username = FormsAuthentication.HashPasswordForStoringInConfigFile(e.uid, "sha1");
			// The consumer short name comes from calling Remove with "ssp" on onBehalfOf.
			string consumerShortName = e.onBehalfOf.Remove("ssp");
			eDocument.Core.Services.Service.GetConsumerContextResponse consumerResponse = CoreService.Default.GetConsumerContext(consumerShortName);
			// Prefill data is sent only when the consumer lookup succeeds, but "miniduser" is set
			// either way.
			if (consumerResponse.IsSuccess)
			{
				UpdatePrefillData(e, username, consumerResponse.ConsumerContext.Consumer.ConsumerID);
			}
			HttpContext.Current.Session["miniduser"] = username;
		}

		/// <summary>
		/// Builds a list of prefill entries and sends it once through SetPrefillData, only when the
		/// list has at least one entry.
		/// </summary>
		private static void UpdatePrefillData(AuthenticatedArgs authenticatedArgs, string username, Guid consumerId)
		{
			List<eDocument.Core.Services.Service.PrefillData> prefillDataList = new List<eDocument.Core.Services.Service.PrefillData>();

			// Contact entries are added only when reservasjon equals "NEI"; any other value,
			// including null, logs digitalContactInfoStatus and adds none.
			if (!string.IsNullOrEmpty(authenticatedArgs.reservasjon) && authenticatedArgs.reservasjon == "NEI")
			{
				if (!string.IsNullOrEmpty(authenticatedArgs.email))
				{
					prefillDataList.Add(new eDocument.Core.Services.Service.PrefillData("SOKER_EPOST", authenticatedArgs.email));
				}
				if (!string.IsNullOrEmpty(authenticatedArgs.mobilePhone))
				{
					prefillDataList.Add(new eDocument.Core.Services.Service.PrefillData("SOKER_MOB", authenticatedArgs.mobilePhone));
				}
				if (prefillDataList.Count == 0)
				{
					Log.DebugFormat("Oppdaterer ikke kontaktinfo for bruker {0} fordi det hverken lå e-post eller mob i respons.", authenticatedArgs.uid.Mask(6));
				}
			}
			else
			{
				Log.DebugFormat("Oppdaterer ikke kontaktinfo for bruker {0} fordi samtykke ikke er gitt: '{1}'", authenticatedArgs.uid.Mask(6), authenticatedArgs.digitalContactInfoStatus);
			}

			// The birth date is added whenever the uid is non-empty, so with reservasjon "NEI", an
			// email set and no mobile number the list holds two entries.
			if (!string.IsNullOrEmpty(authenticatedArgs.uid))
			{
				prefillDataList.Add(new eDocument.Core.Services.Service.PrefillData("UTFYLLER_FDATO", SocialSecurityNumberBox.GetBirthDateFromSocialSecurityNumber(authenticatedArgs.uid)));
			}

			if (prefillDataList.Count > 0)
			{
				Log.DebugFormat("Oppdaterer preutfyllingsdata for bruker {0}.", authenticatedArgs.uid.Mask(6));
				CoreService.Default.SetPrefillData(username, null, prefillDataList.ToArray(), consumerId);
			}
		}

		private void IDPorten_SignedOut(object sender, EventArgs e)
		{
			IdPortenSignOut();
		}

		/// <summary>
		/// Public and static so it can also be called outside the event handler; needs a current
		/// request with session state.
		/// </summary>
		public static void IdPortenSignOut()
		{
			Log.DebugFormat("IDPorten_SignedOut()");
			// Clears the same four keys that IDPorten_Authenticated sets.
			HttpContext.Current.Session["miniduser"] = null;
			HttpContext.Current.Session["securitylevel"] = null;
			HttpContext.Current.Session["idportensecuritylevel"] = null;
			HttpContext.Current.Session["idportenauthargs"] = null;
		}
	}
}
