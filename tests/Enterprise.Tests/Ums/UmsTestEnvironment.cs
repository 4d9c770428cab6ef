using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Bralenor.Ums.Services;
using Xunit;

namespace Enterprise.Tests.Ums
{
	/// <summary>
	/// The Ums tests' surroundings: the Ums.* settings (the SQL Server stand-in on 127.0.0.1:14330, the SMTP
	/// stand-in on 127.0.0.1:25 that stores mails in run/mail under the repository root, the mail templates
	/// that ship with 001), a real HttpContext with session state, and the stored mails.
	/// </summary>
	internal static class UmsTestEnvironment
	{
		public const string ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=Ums;User ID=ums;Password=ums";
		public static readonly string MailFolder = Path.Combine(FindRoot(), "run", "mail");

		// Mono: the first HttpContext made in a process switches ConfigurationManager, once, to System.Web's
		// configuration system, which needs a hosted application. The tests make that switch happen first, then
		// put a client configuration system back, where Set writes.
		static readonly FieldInfo MonoConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
		static readonly object ClientConfigSystem = MonoConfigSystem == null ? null
			: Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);

		static UmsTestEnvironment()
		{
			if (MonoConfigSystem != null)
			{
				new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
				MonoConfigSystem.SetValue(null, ClientConfigSystem);
			}
			string templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailTemplates");
			var settings = new Dictionary<string, string>
			{
				["Ums.DB"] = ConnectionString,
				["Ums.SMTPServer"] = "127.0.0.1",
				["Ums.EmailAddress"] = "ums@localhost",
				["Ums.UrlToUsersActivation"] = "http://127.0.0.1:8080/bruker/aktiver",
				["Ums.UrlToPasswordMail"] = "http://127.0.0.1:8080/bruker",
				["Ums.ActivationMail.Format"] = "Html",
				["Ums.ActivationMail.Priority"] = "Normal",
				["Ums.ActivationMail.Subject"] = "Aktiver brukeren din",
				["Ums.ActivationMail.Path"] = Path.Combine(templates, "ActivationMail.htm"),
				["Ums.PasswordMail.Format"] = "Html",
				["Ums.PasswordMail.Priority"] = "Normal",
				["Ums.PasswordMail.Subject"] = "Nytt passord",
				["Ums.PasswordMail.Path"] = Path.Combine(templates, "PasswordMail.htm"),
				["Ums.UserDeletedMail.Format"] = "Html",
				["Ums.UesrDeletedMail.Priority"] = "Normal",   // the key as Constants.cs spells it
				["Ums.UserDeletedMail.Subject"] = "Brukeren din er slettet",
				["Ums.UserDeletedMail.Path"] = Path.Combine(templates, "UserDeletedMail.htm"),
			};
			foreach (var setting in settings)
				Set(setting.Key, setting.Value);
		}

		static string FindRoot()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Enterprise.sln")))
				dir = dir.Parent;
			return dir == null ? Directory.GetCurrentDirectory() : dir.FullName;
		}

		/// <summary>Sets an appSettings value for this process.</summary>
		public static void Set(string key, string value)
		{
			NameValueCollection appSettings = ConfigurationManager.AppSettings;
			if (ReferenceEquals(appSettings, ConfigurationManager.AppSettings))
			{
				// .NET Framework keeps one read-only collection.
				typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(appSettings, false);
				appSettings.Set(key, value);
				return;
			}
			// Mono builds the collection on each read from the appSettings section of the configuration it keeps.
			var configuration = (Configuration)ClientConfigSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ClientConfigSystem);
			configuration.AppSettings.Settings.Remove(key);
			configuration.AppSettings.Settings.Add(key, value);
		}

		/// <summary>Sets a value until the result is disposed.</summary>
		public static IDisposable Setting(string key, string value)
		{
			string old = ConfigurationManager.AppSettings[key];
			Set(key, value);
			return new Restore(() => Set(key, old));
		}

		sealed class Restore : IDisposable
		{
			readonly Action action;
			public Restore(Action action) { this.action = action; }
			public void Dispose() { action(); }
		}

		/// <summary>A new request with its own session, as LogIn and LogOut need, and a UmsService.</summary>
		public static UmsService NewSession()
		{
			var context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
			SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
				new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			HttpContext.Current = context;
			return new UmsService();
		}

		public static string NewEmail()
		{
			return "ums-" + Guid.NewGuid().ToString("N").Substring(0, 16) + "@example.no";
		}

		/// <summary>A user row as saved before passwords were hashed: plain text, IsPasswordHashed = 0.</summary>
		public static int InsertUnhashedUser(string email, string password)
		{
			using (var connection = new SqlConnection(ConnectionString))
			using (var command = new SqlCommand("dbo.User_Insert", connection) { CommandType = CommandType.StoredProcedure })
			{
				command.Parameters.Add("@UniqueIdentifier", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
				command.Parameters.Add("@Email_Work", SqlDbType.VarChar, 128).Value = email;
				command.Parameters.Add("@PWD", SqlDbType.VarChar, 50).Value = password;
				command.Parameters.Add("@IsPasswordHashed", SqlDbType.Bit).Value = false;
				connection.Open();
				return (int)command.ExecuteScalar();
			}
		}

		public sealed class Mail
		{
			public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public string Subject;
			public string Body;
		}

		/// <summary>The mails the SMTP stand-in has stored for an address.</summary>
		public static List<Mail> MailsTo(string address)
		{
			var mails = new List<Mail>();
			foreach (string file in Directory.GetFiles(MailFolder, "*.eml").OrderBy(f => f))
			{
				string text = File.ReadAllText(file, Encoding.UTF8);
				int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				if (split < 0 || !text.Substring(0, split).Contains("X-Envelope-To: " + address))
					continue;
				var mail = new Mail { Body = text.Substring(split + 4) };
				foreach (string line in text.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None))
				{
					int colon = line.IndexOf(':');
					if (colon > 0)
						mail.Headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
				}
				mail.Subject = DecodeWord(mail.Headers["Subject"]);
				mails.Add(mail);
			}
			return mails;
		}

		/// <summary>An RFC 2047 "=?utf-8?B?...?=" subject as Mono writes it, or the plain text.</summary>
		static string DecodeWord(string value)
		{
			if (!value.StartsWith("=?", StringComparison.Ordinal))
				return value;
			string[] parts = value.Split('?');
			return Encoding.GetEncoding(parts[1]).GetString(Convert.FromBase64String(parts[3]));
		}

		public static Mail SingleMailTo(string address)
		{
			return Assert.Single(MailsTo(address));
		}
	}
}
