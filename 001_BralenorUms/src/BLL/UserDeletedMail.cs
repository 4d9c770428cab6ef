/*
 * Builds the body of the user-deleted mail. It uses the caller's text or the configured template
 * file, and replaces every {username} with the user's address.
 */
using System;
using Bralenor.Ums.Common;
using System.Text;
using System.IO;
using galneLin.Ums.Entities;

namespace Bralenor.Ums.BLL
{
	internal sealed class UserDeletedMail
	{
		private UserDeletedMail()
		{
		}

		public static string GetUserDeletedMailBody(string mailAddress, string mailBody)
		{

			string fileContent = "";
			// A body supplied by the caller replaces the template file entirely. In either case
			// {username} is filled in afterwards.
			if(mailBody != null)
			{
				fileContent = mailBody;
			}
			else
			{
				StreamReader reader = new StreamReader(ConfigurationSettings.Instance.UserDeletedMailPath, Encoding.Default);
			
				fileContent = reader.ReadToEnd();
				reader.Close();
			}

			fileContent = fileContent.Replace("{username}", mailAddress);

			return fileContent;
		}

	}
}
