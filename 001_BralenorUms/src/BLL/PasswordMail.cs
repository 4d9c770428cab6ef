/*
 * Builds the password reset mail body. It reads the configured template file and replaces every
 * {url} with a link that carries the user's reset code and the caller's query.
 */
using System;
using Bralenor.Ums.Common;
using System.Text;
using System.IO;
using galneLin.Ums.Entities;

namespace Bralenor.Ums.BLL
{
	internal sealed class PasswordMail
	{
		public PasswordMail()
		{
		}

		public static string GetPasswordMailBody(UmsDataSet.UserRow user, string query)
		{
			string fileContent = "";
			StreamReader reader = new StreamReader(ConfigurationSettings.Instance.PasswordMailPath, Encoding.Default);
			
			fileContent = reader.ReadToEnd();
			reader.Close();

			StringBuilder sbUrl = new StringBuilder();
			sbUrl.Append(System.Configuration.ConfigurationManager.AppSettings["Ums.UrlToPasswordMail"]);
			sbUrl.Append("?ResetCode=" + user.ResetCode	);
			// The query is appended as given after an ampersand. For query a=1 the link ends
			// ?ResetCode=<code>&a=1.
			sbUrl.Append("&"+query);

			fileContent = fileContent.Replace("{url}", sbUrl.ToString());
			


			return fileContent;
		}
	}
}
