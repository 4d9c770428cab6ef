/*
 * Sends a single mail through System.Web.Mail with the given addresses, subject, body, priority
 * and format. It adds SMTP login fields when configuration requires them. On a send failure it
 * throws UmsException carrying the messages of the whole inner-exception chain.
 */
using System;
using Bralenor.Ums.Common;
using System.Web.Mail;
using System.Text;

namespace Bralenor.Ums.Common
{
	internal sealed class Mail
	{
		private Mail()
		{
		}

		public static void Send(string smtp, string toAddress, string fromAddress, string cc, string bcc,
			string subject, string body, MailPriority priority, MailFormat format)
		{
			MailMessage mail = new MailMessage();
			mail.From = fromAddress;
			mail.To = toAddress;
			mail.Cc = cc;
			mail.Bcc = bcc;
			mail.Subject = subject;
			mail.Body = body;
			mail.Priority = priority;
			mail.BodyFormat = format;

			
			// Runs before sending so that the authentication fields are already on the message.
			AttachCredentials(mail);

			

			// SmtpMail.SmtpServer is a static setting shared by the whole process, so it is
			// assigned just before each send.
			SmtpMail.SmtpServer = smtp;
			
			try
			{
				SmtpMail.Send(mail);
			}
			catch(Exception e)
			{
				StringBuilder sbInnerExceptionMessages = new StringBuilder();
				GetInnerExceptionMessage(e, sbInnerExceptionMessages);

				throw new UmsException("Failed to send mail: " + e.Message + " " + sbInnerExceptionMessages.ToString(), e);
			}

		}

		/// <summary>
		/// Walks the InnerException chain recursively and appends each message the text does not
		/// already contain. Example: messages A, A, B give AB.
		/// </summary>
		private static void GetInnerExceptionMessage(Exception ex, StringBuilder sbInnerExceptionMessages)
		{
			if(ex.InnerException!=null) //If there is an inner message we do one of two things:
			{
				if(sbInnerExceptionMessages.ToString().IndexOf(ex.InnerException.Message)==-1) //1. If we haven't already added it, add the message
				{
					sbInnerExceptionMessages.Append(ex.InnerException.Message);	
				}

				GetInnerExceptionMessage(ex.InnerException, sbInnerExceptionMessages); //2. Call the same method but for the Inner exception for getting the whole message

			}

		}
		 

		/// <summary>
		/// When authentication is required, it sets the authentication flag, the username and the
		/// password as message fields.
		/// </summary>
		private static void AttachCredentials(MailMessage mail)
		{
			if (ConfigurationSettings.Instance.SmtpServerRequiresAuthentication)
			{
				//Current schema for sending Automated System Notifications via SMTP and NNTP using authentication
				mail.Fields["http://schemas.microsoft.com/cdo/configuration/smtpauthenticate"]=1; 
				mail.Fields["http://schemas.microsoft.com/cdo/configuration/sendusername"]=ConfigurationSettings.Instance.SmtpServerUsername; 
				mail.Fields["http://schemas.microsoft.com/cdo/configuration/sendpassword"]=ConfigurationSettings.Instance.SmtpServerPassword; 

			}

		}

	}
}
