/*
 * Builds the activation mail body. It reads the template file named in configuration and fills in
 * the user's activation link.
 */
using System;
using Bralenor.Ums.Common;
using System.Text;
using System.IO;
using galneLin.Ums.Entities;

namespace Bralenor.Ums.BLL
{
	internal sealed class ActivationMail
	{
		public ActivationMail()
		{
		}

		public static string GetActivationMailBody(UmsDataSet.UserRow user)
		{
			string fileContent = "";
			StreamReader reader = new StreamReader(ConfigurationSettings.Instance.ActivationMailPath, Encoding.Default);
			
			fileContent = reader.ReadToEnd();
			reader.Close();

			// Example: a base URL of activate.aspx gives activate.aspx?ui= followed by the user's
			// GUID, and this replaces every {url} in the template.
			string url = ConfigurationSettings.Instance.URLtoUsersActivation + "?ui=" + user.UniqueIdentifier.ToString();
			fileContent = fileContent.Replace("{url}", url);
			


			return fileContent;
		}
	}
}
