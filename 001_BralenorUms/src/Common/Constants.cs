/*
 * Holds the app-settings key names that ConfigurationSettings reads. Each key is a static readonly
 * string, and the private constructor keeps the class from being created. Changing a value here
 * changes which configuration entry the matching getter looks up.
 */
namespace Bralenor.Ums.Common
{
	internal sealed class Constants
	{
		private Constants()		{}

		/// <summary>
		/// The key for the connection string, read by ConfigurationSettings.ConnectionString.
		/// </summary>
		public static readonly string CONFIGKEY_DB_CONN="Ums.DB";
		public static readonly string CONFIGKEY_URL_TO_USER_ACTIVATION="Ums.UrlToUsersActivation";

		public static readonly string CONFIGKEY_SMTPSERVER="Ums.SMTPServer";
		public static readonly string CONFIGKEY_UMS_EMAIL_ADDRESS="Ums.EmailAddress";
		public static readonly string CONFIGKEY_ACTIVATION_MAIL_FORMAT="Ums.ActivationMail.Format";
		public static readonly string CONFIGKEY_ACTIVATION_MAIL_PATH="Ums.ActivationMail.Path";
		public static readonly string CONFIGKEY_ACTIVATION_MAIL_SUBJECT="Ums.ActivationMail.Subject";
		public static readonly string CONFIGKEY_ACTIVATION_MAIL_PRIORITY="Ums.ActivationMail.Priority";

		public static readonly string CONFIGKEY_PASSWORD_MAIL_FORMAT="Ums.PasswordMail.Format";
		public static readonly string CONFIGKEY_PASSWORD_MAIL_PATH="Ums.PasswordMail.Path";
		public static readonly string CONFIGKEY_PASSWORD_MAIL_SUBJECT="Ums.PasswordMail.Subject";
		public static readonly string CONFIGKEY_PASSWORD_MAIL_PRIORITY="Ums.PasswordMail.Priority";

		public static readonly string CONFIGKEY_USERDELETED_MAIL_FORMAT="Ums.UserDeletedMail.Format";
		public static readonly string CONFIGKEY_USERDELETED_MAIL_PATH="Ums.UserDeletedMail.Path";
		public static readonly string CONFIGKEY_USERDELETED_MAIL_SUBJECT="Ums.UserDeletedMail.Subject";
		/// <summary>
		/// The config file must carry this exact key text. Otherwise UserDeletedMailPriority finds
		/// nothing and returns Normal.
		/// </summary>
		public static readonly string CONFIGKEY_USERDELETED_MAIL_PRIORITY="Ums.UesrDeletedMail.Priority";

		/// <summary>
		/// Mail reads these three keys, and only when it is about to send a message.
		/// </summary>
		public static readonly string CONFIGKEY_SMTPSERVER_REQUIRESAUTHENTICATION="Ums.SmtpServer.RequiresAuthentication";
		public static readonly string CONFIGKEY_SMTPSERVER_USERNAME="Ums.SmtpServer.Username";
		public static readonly string CONFIGKEY_SMTPSERVER_PASSWORD="Ums.SmtpServer.Password";


    }
}
