/*
 * Exposes the application's UMS settings as typed properties on one shared instance. Each getter
 * reads app settings through a Constants key every time it is called, so nothing is cached. Most
 * getters throw UmsException when their key is missing or invalid, but the SMTP authentication
 * flag and the user-deleted mail format and priority fall back to defaults instead. Format and
 * priority strings are matched without regard to letter case and converted to System.Web.Mail
 * enums, and template paths are checked to exist.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web.Mail;
namespace Bralenor.Ums.Common
{
	internal sealed class ConfigurationSettings 
	{
		/// <summary>
		/// Created by the static field initializer. Together with the private constructor below,
		/// this makes it the only instance, and Instance simply returns it.
		/// </summary>
		private static ConfigurationSettings instance = new ConfigurationSettings();

		public static ConfigurationSettings Instance
		{
			get { return instance;}
		}

		private ConfigurationSettings()
		{
		}

		/// <summary>
		/// Throws UmsException when the Ums.DB key is absent. A value that is present but empty is
		/// returned unchanged, so an empty string passes this getter.
		/// </summary>
		public string ConnectionString
		{
			get 
			{
				string connectionString = null;
				object conn = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_DB_CONN];
				if(conn!=null)
				{
					connectionString = (string)conn;
				}
				else
				{
					throw new UmsException("No UMS DB connection string found");
				}

				return connectionString;
			}
		}

		/// <summary>
		/// Used as the base of the activation link, so a missing key throws when an activation mail
		/// body is built.
		/// </summary>
		public string URLtoUsersActivation
		{
			get 
			{
				string url = null;
				object urlConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_URL_TO_USER_ACTIVATION];
				if(urlConfig!=null)
				{
					url = (string)urlConfig;
				}
				else
				{
					throw new UmsException("No URL to user's activation found.");
				}

				return url;
			}			
		}

		/// <summary>
		/// Returns false both when the key is absent and when the value cannot be parsed.
		/// Convert.ToBoolean accepts only true or false, ignoring letter case and surrounding
		/// spaces, so values such as yes or 1 are treated as false rather than raising an error.
		/// </summary>
		public bool SmtpServerRequiresAuthentication
		{
			get
			{
				object requiresAuthentication = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_SMTPSERVER_REQUIRESAUTHENTICATION];
				if(requiresAuthentication != null)
				{
					try
					{
						bool requiresAuth = Convert.ToBoolean(requiresAuthentication.ToString());
						return requiresAuth;

					}
					catch
					{
						return false;
					}

				}
				else
				{
					return false;//No valuepair => no need for authentication
				}


			}
		}

		/// <summary>
		/// Mail reads this only when authentication is required, so a missing username key throws
		/// only in that case.
		/// </summary>
		public string SmtpServerUsername
		{
			get
			{
				string username = null;
				object usernameConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_SMTPSERVER_USERNAME];
				if(usernameConfig != null)
				{
					username = (string)usernameConfig;
				}
				else
				{
					throw new UmsException("Missing config: " + Constants.CONFIGKEY_SMTPSERVER_USERNAME);
				}

				return username;
			}
 
		}
		/// <summary>
		/// Follows the same rule as SmtpServerUsername, applied to the password key.
		/// </summary>
		public string SmtpServerPassword
		{
			get
			{
				string password = null;
				object passwordConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_SMTPSERVER_PASSWORD];
				if(passwordConfig != null)
				{
					password = (string)passwordConfig;
				}
				else
				{
					throw new UmsException("Missing config: " + Constants.CONFIGKEY_SMTPSERVER_PASSWORD);
				}
				 
				return password;
			}
 
		}

		/// <summary>
		/// Passed as the first argument to Mail.Send, so a missing key throws before Send is
		/// entered.
		/// </summary>
		public string SmtpServer
		{
			get 
			{
				string smtpServer = null;
				object smtpConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_SMTPSERVER];
				if(smtpConfig!=null)
				{
					smtpServer = (string)smtpConfig;
				}
				else
				{
					throw new UmsException("No SMTPServer string found.");
				}

				return smtpServer;
			}
		}		
		
		/// <summary>
		/// Used as the From address of every mail. A missing key throws.
		/// </summary>
		public string UmsEmailAddress
		{
			get 
			{
				string emailAddress = null;
				object adminEmailConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_UMS_EMAIL_ADDRESS];
				if(adminEmailConfig!=null)
				{
					emailAddress = (string)adminEmailConfig;
				}
				else
				{
					throw new UmsException("No UMS email address found.");
				}

				return emailAddress;
			}
		}		
		
		/// <summary>
		/// The value is upper-cased before comparing, so text, Text and TEXT all give
		/// MailFormat.Text, and any casing of html gives MailFormat.Html. Any other value, such as
		/// txt, throws, and so does a missing key.
		/// </summary>
		public MailFormat ActivationMailFormat
		{
			get 
			{
				MailFormat mailFormat = MailFormat.Html;
				string format = null;
				object formatConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_ACTIVATION_MAIL_FORMAT];
				if(formatConfig!=null)
				{
					format = (string)formatConfig;
					if(format.ToUpper()=="TEXT")
					{
						mailFormat = MailFormat.Text;
					}
					else if (format.ToUpper()=="HTML") 
					{
						mailFormat = MailFormat.Html;
					}
					else
					{
						
						throw new UmsException(Constants.CONFIGKEY_ACTIVATION_MAIL_FORMAT + " in configuration file is not valid. Valid values are html or text.");
					}

				}
				else
				{
					throw new UmsException("No UMS activation mail format found.");
				}

				return mailFormat;
			}
		}		
		
		/// <summary>
		/// Upper-cases the value and maps low, normal and high to the matching MailPriority. Any
		/// other value, or a missing key, throws UmsException. Example: High gives
		/// MailPriority.High.
		/// </summary>
		public MailPriority ActivationMailPriority
		{
			get 
			{
				MailPriority priority = MailPriority.Normal;
				string priorityStr = null;
				object priorityConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_ACTIVATION_MAIL_PRIORITY];
				if(priorityConfig!=null)
				{
					priorityStr = (string)priorityConfig;
					if(priorityStr.ToUpper()=="LOW")
					{
						priority = MailPriority.Low;
					}
					else if (priorityStr.ToUpper()=="NORMAL") 
					{
						priority = MailPriority.Normal;
					}
					else if (priorityStr.ToUpper()=="HIGH") 
					{
						priority = MailPriority.High;
					}
					else
					{
						
						throw new UmsException(Constants.CONFIGKEY_ACTIVATION_MAIL_PRIORITY + " in configuration file is not valid. Valid values are html or text.");
					}

				}
				else
				{
					throw new UmsException("No UMS activation mail priority found.");
				}

				return priority;
			}
		}		
		
		/// <summary>
		/// Besides requiring the key, it checks File.Exists every time it is read. A missing
		/// template therefore surfaces as a UmsException naming the path at the moment the
		/// activation mail is built.
		/// </summary>
		public string ActivationMailPath
		{
			get 
			{
				string pathToFile = null;
				object pathConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_ACTIVATION_MAIL_PATH];
				if(pathConfig!=null)
				{
					pathToFile = (string)pathConfig;
					if(!File.Exists(pathToFile))
					{
						throw new UmsException("The UMS activation mail path points to a file that doesn't exist: " + pathToFile);
					}
				}
				else
				{
					throw new UmsException("No UMS activation mail path found.");
				}

				return pathToFile;
			}
		}		
		
		/// <summary>
		/// The subject for activation mails. A missing key throws.
		/// </summary>
		public string ActivationMailSubject
		{
			get 
			{
				string subject = null;
				object subjectConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_ACTIVATION_MAIL_SUBJECT];
				if(subjectConfig!=null)
				{
					subject = (string)subjectConfig;
				}
				else
				{
					throw new UmsException("No UMS activation mail subject found.");
				}

				return subject;
			}
		}		

		/// <summary>
		/// Uses the same parsing and errors as ActivationMailFormat, read from the password mail
		/// key. It is also used for reset mails whose text the caller supplies.
		/// </summary>
		public MailFormat PasswordMailFormat
		{
			get 
			{
				MailFormat mailFormat = MailFormat.Html;
				string format = null;
				object formatConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_PASSWORD_MAIL_FORMAT];
				if(formatConfig!=null)
				{
					format = (string)formatConfig;
					if(format.ToUpper()=="TEXT")
					{
						mailFormat = MailFormat.Text;
					}
					else if (format.ToUpper()=="HTML") 
					{
						mailFormat = MailFormat.Html;
					}
					else
					{
						
						throw new UmsException(Constants.CONFIGKEY_PASSWORD_MAIL_FORMAT + " in configuration file is not valid. Valid values are html or text.");
					}

				}
				else
				{
					throw new UmsException("No UMS password mail format found.");
				}

				return mailFormat;
			}
			 
		}
		/// <summary>
		/// Uses the same parsing and errors as ActivationMailPriority for the password mail key,
		/// and is also used for reset mails whose text the caller supplies.
		/// </summary>
		public MailPriority PasswordMailPriority
		{
			get 
			{
				MailPriority priority = MailPriority.Normal;
				string priorityStr = null;
				object priorityConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_PASSWORD_MAIL_PRIORITY];
				if(priorityConfig!=null)
				{
					priorityStr = (string)priorityConfig;
					if(priorityStr.ToUpper()=="LOW")
					{
						priority = MailPriority.Low;
					}
					else if (priorityStr.ToUpper()=="NORMAL") 
					{
						priority = MailPriority.Normal;
					}
					else if (priorityStr.ToUpper()=="HIGH") 
					{
						priority = MailPriority.High;
					}
					else
					{
						
						throw new UmsException(Constants.CONFIGKEY_PASSWORD_MAIL_PRIORITY + " in configuration file is not valid. Valid values are html or text.");
					}

				}
				else
				{
					throw new UmsException("No UMS password mail priority found.");
				}

				return priority;
			}
			 
		}

		
		/// <summary>
		/// Performs the same existence check as ActivationMailPath. PasswordMail reads it each time
		/// a reset mail body is built.
		/// </summary>
		public string PasswordMailPath
		{
			get 
			{
				string pathToFile = null;
				object pathConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_PASSWORD_MAIL_PATH];
				if(pathConfig!=null)
				{
					pathToFile = (string)pathConfig;
					if(!File.Exists(pathToFile))
					{
						throw new UmsException("The UMS password mail path points to a file that doesn't exist: " + pathToFile);
					}
				}
				else
				{
					throw new UmsException("No UMS password mail path found.");
				}

				return pathToFile;
			}
		}
		
		/// <summary>
		/// The subject for reset mails built from the template. A missing key throws.
		/// </summary>
		public string PasswordMailSubject
		{
			get 
			{
				string subject = null;
				object subjectConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_PASSWORD_MAIL_SUBJECT];
				if(subjectConfig!=null)
				{
					subject = (string)subjectConfig;
				}
				else
				{
					throw new UmsException("No UMS password mail subject found.");
				}

				return subject;
			}
		}		
	
		/// <summary>
		/// Unlike the other format getters, a missing key is not an error here and the Html default
		/// is returned. A value that is present is still upper-cased and compared, and anything
		/// other than html or text throws.
		/// </summary>
		public MailFormat UserDeletedMailFormat
		{
			get 
			{
				MailFormat mailFormat = MailFormat.Html;
				string format = null;
				object formatConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_USERDELETED_MAIL_FORMAT];
				if(formatConfig!=null)
				{
					format = (string)formatConfig;
					if(format.ToUpper()=="TEXT")
					{
						mailFormat = MailFormat.Text;
					}
					else if (format.ToUpper()=="HTML") 
					{
						mailFormat = MailFormat.Html;
					}
					else
					{
						
						throw new UmsException(Constants.CONFIGKEY_USERDELETED_MAIL_FORMAT + " in configuration file is not valid. Valid values are html or text.");
					}

				}

				return mailFormat;
			}
			 
		}
		/// <summary>
		/// A missing key returns MailPriority.Normal instead of throwing. Values that are present
		/// follow the same low, normal and high rules as the other priority getters.
		/// </summary>
		public MailPriority UserDeletedMailPriority
		{
			get 
			{
				MailPriority priority = MailPriority.Normal;
				string priorityStr = null;
				object priorityConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_USERDELETED_MAIL_PRIORITY];
				if(priorityConfig!=null)
				{
					priorityStr = (string)priorityConfig;
					if(priorityStr.ToUpper()=="LOW")
					{
						priority = MailPriority.Low;
					}
					else if (priorityStr.ToUpper()=="NORMAL") 
					{
						priority = MailPriority.Normal;
					}
					else if (priorityStr.ToUpper()=="HIGH") 
					{
						priority = MailPriority.High;
					}
					else
					{
						
						throw new UmsException(Constants.CONFIGKEY_USERDELETED_MAIL_PRIORITY + " in configuration file is not valid. Valid values are html or text.");
					}

				}


				return priority;
			}
			 
		}


		
		/// <summary>
		/// Read only when DeleteUser is called without a mail body. In that case the key must exist
		/// and point to an existing file.
		/// </summary>
		public string UserDeletedMailPath
		{
			get 
			{
				string pathToFile = null;
				object pathConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_USERDELETED_MAIL_PATH];
				if(pathConfig!=null)
				{
					pathToFile = (string)pathConfig;
					if(!File.Exists(pathToFile))
					{
						throw new UmsException("The UMS userdeleted mail path points to a file that doesn't exist: " + pathToFile);
					}
				}
				else
				{
					throw new UmsException("No UMS userdeleted mail path found.");
				}

				return pathToFile;
			}
		}
		



		/// <summary>
		/// Read only when the caller passes a null subject, because SendUserDeletedMail applies the
		/// null-coalescing operator to it.
		/// </summary>
		public string UserDeletedMailSubject
		{
			get 
			{
				string subject = null;
				object subjectConfig = System.Configuration.ConfigurationSettings.AppSettings[Constants.CONFIGKEY_USERDELETED_MAIL_SUBJECT];
				if(subjectConfig!=null)
				{
					subject = (string)subjectConfig;
				}
				else
				{
					throw new UmsException("No UMS userdeleted mail subject found.");
				}

				return subject;
			}
		}		



	}//end class
}//end namespace
