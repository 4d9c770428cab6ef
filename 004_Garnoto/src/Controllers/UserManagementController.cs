/*
 * Handles account actions for a consumer site: password login, sign-in through Manager.Instance
 * with a security level, logout, registration, terms acceptance, forgotten and changed passwords,
 * email edits, export of a user's submitted data and account deletion. Each action reads request
 * input, validates it through the shared ValidatorRunner, and collects messages in the
 * per-instance _errors summary before calling UmsService or CoreService. JSON-style actions return
 * a dictionary that holds either "errorMessage" or a result key such as "url", while view actions
 * set PropertyBag flags and render a view. NewUser and ChangeForgottenPassword reuse LogIn after
 * they succeed, so they share its session side effects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using Brevity;
using Castle.Components.Validator;
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using galneLin.Ums.Entities;
using log4net;
using Garnoto.Exceptions;
using Garnoto.Filters;
using Garnoto.Models;
using Garnoto.Resources;
using Garnoto.Validation;
using Bralenor.Ums.Services;
using SSP.MinID;
using AuthenticateValues = Bralenor.Ums.BLL.AuthenticateValues;

namespace Garnoto.Controllers
{
	public class UserManagementController : Controller
	{
		/// <summary>
		/// Every action uses this one service instance, except EditEmail, which reads the current
		/// user through a second instance it creates itself.
		/// </summary>
		private readonly UmsService _umsService;
		private readonly ValidatorRunner _runner;

		/// <summary>
		/// Errors build up across the steps of a single action, and the LogIn call inside NewUser
		/// and ChangeForgottenPassword adds to the same summary; GetErrorSummary replaces it
		/// wholesale when validation fails.
		/// </summary>
		private ErrorSummary _errors;

		public UserManagementController()
		{
			_umsService = new UmsService();
			_runner = new ValidatorRunner(new CachedValidationRegistry());
			_errors = new ErrorSummary();
		}
		
		/// <summary>
		/// Sets PropertyBag flags for the login page from the requested and current security
		/// levels, then picks a view: password reset form, popup, redirect to the parent frame, or
		/// the normal index.
		/// </summary>
		public void Index()
		{
			var returnUrl = Request.QueryString["retur"];
			var securityLevel = Request.QueryString["securityLevel"].ToInt();
			PropertyBag["securityLevel"] = securityLevel;
			var currentSecurityLevel = Context.Session["securitylevel"] as int?;
			PropertyBag["currentSecurityLevel"] = currentSecurityLevel;
			// A missing session level counts as lower than any request; for example, session level
			// 1 and securityLevel=3 sets escalateSecurityLevel, gotoform "false" and hidenewuser.
			if (currentSecurityLevel == null || currentSecurityLevel.Value < securityLevel)
				PropertyBag["escalateSecurityLevel"] = true;
			var specificSecurityLevel = Request.QueryString["specificsecuritylevel"].ToInt();
			// A specific level of 0 means none was requested, so only a nonzero value that differs
			// from the session level sets changeSecurityLevel.
			if (specificSecurityLevel != 0 && currentSecurityLevel != specificSecurityLevel)
				PropertyBag["changeSecurityLevel"] = true;

			if (securityLevel > 0)
				PropertyBag["gotoform"] = "false";
			if (securityLevel > 1)
				PropertyBag["hidenewuser"] = true;
			if (!string.IsNullOrEmpty(returnUrl) && returnUrl.Contains((Consumer.Username + "/saker")))
				PropertyBag["cases"] = true;

			Flash["idPortenAuth"] = !string.IsNullOrEmpty(Consumer.AdditionalModules) && Consumer.AdditionalModules.Contains("Kommune24-7.IdPortenAuth");

			// When either the code fails to parse or it matches no user, the method returns
			// without rendering the reset view; both helpers have already reported the error.
			if (Request.QueryString["ResetCode"] != null)
			{
				Guid resetCode;
				if (!GetResetCode(out resetCode))
					return;
				int userId;
				if (!GetUser(resetCode, out userId))
					return;
			    RenderView("ChangeForgottenPassword");
			}
			else if (Request.QueryString["popup"] == "true")
			{
				RenderView("/UserManagement/loginpopup");
			}
			else
			{
				if (PropertyBag["loginurl"] != null && securityLevel > 0 &&
				   (currentSecurityLevel == null || currentSecurityLevel.Value < securityLevel))
				{
				    PropertyBag["RedirectToUrl"] = Request.QueryString["loginurl"];
				    RenderView("/Viewer/RedirectToParentFrame");
				}
                else
                {
                    RenderView("Index");
                }
			}
		}

		/// <summary>
		/// Shared by the login form, NewUser and ChangeForgottenPassword; skipCancelLayout lets a
		/// caller that renders a full view keep its layout.
		/// </summary>
		[return: ViewerController.DictionaryJsonReturnBinder]
		public Dictionary<string, string> LogIn(string userEmail, string userPassword, bool acceptPrivacy, bool skipCancelLayout = false)
		{
			if(!skipCancelLayout)
				CancelLayout();

			var dict = new Dictionary<string, string>();

			var user = new Garnoto.Validation.User();
			user.Email = userEmail;
			user.Password = userPassword;

			// Email and password are validated first, and a privacy refusal adds one more message,
			// so several problems are reported together.
			if (!_runner.IsValid(user))
				_errors = _runner.GetErrorSummary(user);
			// Validation: Personvernerklaering
			if (!acceptPrivacy)
				_errors.RegisterErrorMessage("", Resource.StatementOfPersonalInformationRequired);

			if (_errors.ErrorsCount > 0)
			{
				var errorMessages = string.Empty;
				// Joins all messages with HTML line breaks, so ["A","B","C"] becomes
				// "A<br/>B<br/>C".
				for (var i = 0; i < _errors.ErrorMessages.Length; i++)
				{
					errorMessages += _errors.ErrorMessages[i];
					if (i < (_errors.ErrorMessages.Length - 1))
						errorMessages += "<br/>";
				}
				dict["errorMessage"] = errorMessages;
			}
			else
			{
				AuthenticateValues result;
				try
				{
					result = _umsService.LogIn(user.Email, user.Password);
				}
				catch (Exception ex)
				{
					var errorNumber = RescueController.CreateJiraIssue(new KomException("err23", ex));
					dict["errorMessage"] = String.Format(Resource.LoginFailed_SystemUnavailable, errorNumber);
					return dict;
				}

				// A successful password login always grants security level 1, which Index compares
				// against requested levels.
				if (result == AuthenticateValues.Authenticated)
				{
					HttpContext.Current.Session["securitylevel"] = 1;
					
					SessionVariables.TermsAccepted = true;
				    var shortName = Request.QueryString["shortname"];
                    // When a shortname is present, the local return URL is URL-encoded and passed
                    // on through the velgtype page; otherwise the return URL is used directly,
                    // falling back to the consumer's start page.
                    if (!string.IsNullOrEmpty(shortName))
				        dict.Add("url", Context.ApplicationPath + "/" + Consumer.Username + "/velgtype?retur=" + HttpUtility.UrlEncode(GetLocalReturnUrl()) + "&shortname=" + shortName);
                    else
				        dict.Add("url", GetLocalReturnUrl() ?? Context.ApplicationPath + "/" + Consumer.Username);
				}
				else if (result == AuthenticateValues.NotAuthenticated)
				{
					dict["errorMessage"] = Resource.LoginFailed_WrongUsernamePassword;
				}
				else if (result == AuthenticateValues.UserDisabled)
				{
					dict["errorMessage"] = Resource.LoginFailed_AccountDisabled;
				}
			}
		    return dict;
		}
		
		private static readonly ILog Log = LogManager.GetLogger(typeof(UserManagementController).FullName);

		/// <summary>
		/// Starts an external sign-in at a level of at least 3; lower requests are raised to 3, so
		/// 1 becomes 3 while 4 stays 4.
		/// </summary>
		public void LogInMinID(int securityLevel = 3)
		{
		    var host = Context.Request.Uri.Host;
            Log.DebugFormat("LogInMinID, Context.Request.Uri.Host: {0}", host);
		    if (securityLevel < 3)
                securityLevel = 3;
		    SessionVariables.TermsAccepted = true;

            Uri returnUrl;
            var idPortenReturnHost = ConfigurationManager.AppSettings.Get("Garnoto.IdPortenReturnHost");
            // A configured return host replaces the request host but keeps the request's scheme,
            // and the local return path is resolved against it.
            if (!string.IsNullOrEmpty(idPortenReturnHost))
            {
                var baseUrl = new Uri(Request.Uri.Scheme + "://" + idPortenReturnHost);
                returnUrl = new Uri(baseUrl, GetLocalReturnUrl());
            }
            else
            {
                returnUrl = new Uri(Request.Uri, GetLocalReturnUrl());
            }
            Log.DebugFormat("LoginMinIdStart. returnUrl: {0}. Consumer.Username: {1}", returnUrl, Consumer.Username);
            // Only preprod or production requests pass a consumer-specific "ssp" value; other
            // environments pass null.
            if(Global.IsPreprodOrProd(Request))
                Manager.Instance.Authenticate(returnUrl, securityLevel, "ssp" + Consumer.Username, null);
            else
                Manager.Instance.Authenticate(returnUrl, securityLevel, null, null);
            Log.Debug("LoginMinIdEnd");
            // No view is rendered after the Authenticate call.
            CancelView();
		}

		/// <summary>
		/// A configured logout URL takes precedence over the consumer start page as the destination
		/// after logout.
		/// </summary>
		public void LogOut()
		{
            string url;
            var logOutUrl = ConfigurationManager.AppSettings.Get("Garnoto.LogOutUrl");
            var startpageUrl = Context.ApplicationPath + "/" + Consumer.Username;
            if (!string.IsNullOrEmpty(logOutUrl))
            {
                url = logOutUrl;
            }
		    else
            {
                // log ut på instansen
                url = startpageUrl;
            }

		    // With nobody logged in, logout just redirects to the consumer's bruker page.
		    if (!string.IsNullOrEmpty(User))
			{
				SessionVariables.TermsAccepted = false;
				ViewerFilter.RemoveSessionVariables();

				_umsService.LogOut();

				// Users who signed in externally carry a miniduser session entry and are signed
				// out through Manager with an absolute URI; UMS users get their security level
				// cleared and a plain redirect.
				if (HttpContext.Current.Session["miniduser"] != null)
				{
                    Log.Debug("LogOutMinIdStart");
                    Manager.Instance.Signout(new Uri(Request.Uri, url), null);
                    Log.DebugFormat("LogOutMinIdEnd");
                    CancelView();
				}
				else if (UserType == UserFilter.Type.Ums)
				{
					HttpContext.Current.Session["securitylevel"] = null;
					RedirectToUrl(url);
				}
			}
			else
			{
				RedirectToUrl(startpageUrl + "/bruker");
			}
	    }

	    [return: ViewerController.DictionaryJsonReturnBinder]
		public Dictionary<string, string> NewUser(string userEmail, string userPassword, string userRepeatPassword, bool acceptPrivacy)
		{
			var user = new Garnoto.Validation.User();
			user.Email = userEmail;
			user.Password = userPassword;
			user.RepeatPassword = userRepeatPassword;
			var dict = new Dictionary<string, string>();
			// This pattern check runs before the validator and returns straight away with a single
			// message if it fails.
			var validEmailAddr = Regex.IsMatch(userEmail, @"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
			if(!validEmailAddr)
			{
				dict["errorMessage"] = Resource.EmailAddressNotValid;
				return dict;
			}
			if (!_runner.IsValid(user, RunWhen.Insert))
				_errors = _runner.GetErrorSummary(user);

			// Validation: Personvernerklaering
			if (!acceptPrivacy)
				_errors.RegisterErrorMessage("", Resource.StatementOfPersonalInformationRequired);
			CancelLayout();
			if (_errors.ErrorsCount > 0)
			{
				var errorMessages = string.Empty;
				for (var i = 0; i < _errors.ErrorMessages.Length; i++)
				{
					errorMessages += _errors.ErrorMessages[i];
					if (i < (_errors.ErrorMessages.Length - 1))
						errorMessages += "<br/>";
				}
				dict["errorMessage"] = errorMessages;
			}
			else
			{
				try
				{
					// Input is trimmed before the existence check and creation, so addresses that
					// differ only in surrounding spaces count as the same account.
					if (_umsService.UserExists(user.Email.Trim()))
					{
						dict["errorMessage"] = Resource.EmailAddressTaken;
					}
					else
					{
						var newUserId = _umsService.CreateAndActivateUser(user.Email.Trim(), user.Password.Trim(), null);
						// A return of -1 means no user was created, and the empty dictionary is
						// returned as is.
						if (newUserId != -1) // New user created
						{
							// logg inn brukeren
							dict = LogIn(user.Email.Trim(), user.Password.Trim(), acceptPrivacy);
						}
					}
				}
				catch (Exception ex)
				{
					var errorNumber = RescueController.CreateJiraIssue(new KomException("err24", ex));
					dict["errorMessage"] = String.Format(Resource.LoginFailed_SystemUnavailable, errorNumber);
					return dict;
				}
			}
		    return dict;
		}

		/// <summary>
		/// Continues to the form without logging in, which requires only the privacy checkbox to be
		/// posted; it records terms acceptance in the session.
		/// </summary>
		public void GoToForm()
		{
			if (Request.Form["acceptPrivacy_gotoform"] == null)
			{
				PropertyBag["GoToFormError"] = true;
				RenderView("Index");
			}
			else
			{
				SessionVariables.TermsAccepted = true;
				RedirectToUrl(GetLocalReturnUrl() ?? Context.ApplicationPath + "/" + Consumer.Username);
			}
		}

		[return: ViewerController.DictionaryJsonReturnBinder]
		public Dictionary<string, string> ForgottenPassword(string email)
		{
			var validationEmail = new Email();
			validationEmail.EmailAddress = email;
			var dict = new Dictionary<string, string>();
			if (!_runner.IsValid(validationEmail))
				_errors = _runner.GetErrorSummary(validationEmail);
			else
			{
				try
				{
					if (_umsService.UserExists(email.Trim()))
					{
						var siteRoot = GetFullSiteRoot(Context, true);

						// The link in the email points back to the consumer's bruker page on the
						// full site root.
						var returnUrl = siteRoot + "/" + Consumer.Username + "/bruker";
						
						// The {ApplicationName} placeholder is replaced in both body and subject,
						// and an empty resource is passed on unchanged.
						var emailBody = Resource.ForgottenPasswordEmailMessage;
					    if (!string.IsNullOrEmpty(emailBody))
					        emailBody = emailBody.Replace("{ApplicationName}", Resource.ApplicationName);

						var emailSubject = Resource.ForgottenPasswordEmailSubject;
						if (!string.IsNullOrEmpty(emailSubject))
							emailSubject = emailSubject.Replace("{ApplicationName}", Resource.ApplicationName);

                        _umsService.ResetPasswordAndSendEmail(email.Trim(), Request.QueryString.ToString(), emailSubject, emailBody, returnUrl);
						
						dict["ForgottenEmailAddress"] = email;
					}
					else
					{
						_errors.RegisterErrorMessage("", "Epostadressen er ikke registrert.");
					}
				}
				catch (Exception ex)
				{
					var errorNumber = RescueController.CreateJiraIssue(new KomException("err23", ex));
					dict["errorMessage"] = String.Format(Resource.LoginFailed_SystemUnavailable, errorNumber);
					return dict;
				}
			}

			// An unknown address or failed validation ends here as joined error text, while a
			// service exception has already returned above.
			if (_errors != null && _errors.ErrorsCount > 0)
			{
				var errorMessages = string.Empty;
				for (var i = 0; i < _errors.ErrorMessages.Length; i++)
				{
					errorMessages += _errors.ErrorMessages[i];
					if (i < (_errors.ErrorMessages.Length - 1))
						errorMessages += "<br/>";
				}
				dict["errorMessage"] = errorMessages;
			}
			CancelLayout();
            return dict;
        }

		/// <summary>
		/// Sets a new password for the holder of a valid reset code, then logs them in with the new
		/// password.
		/// </summary>
		public void ChangeForgottenPassword([DataBind("passwords", Validate = true)] Garnoto.Validation.Passwords passwords)
		{
			if (!_runner.IsValid(passwords))
			{
				_errors = _runner.GetErrorSummary(passwords);
				PropertyBag["ChangePasswordErrors"] = _errors;
			}
			else
			{
				Guid resetCode;
				// The reset code is read and checked again from the query string instead of being
				// trusted from the form.
				if (!GetResetCode(out resetCode))
				{
					_errors.RegisterErrorMessage("", Resource.ForgottenPasswordInvalidResetCodeFormat);
					PropertyBag["ChangePasswordErrors"] = _errors;
				}
				else
				{
					int userId;
					if (!GetUser(resetCode, out userId))
					{
						_errors.RegisterErrorMessage("", Resource.ForgottenPasswordNonExistentResetCode);
						PropertyBag["ChangePasswordErrors"] = _errors;
					}
					else
					{
						try
						{
							var user = _umsService.GetUser(userId);
							user.PWD = passwords.Password.Trim();
							// Along with the new password, the reset code and the disabled date
							// are set to null, failed logins are zeroed and the account is
							// re-enabled, so a locked-out user can sign in at once.
							user.SetResetCodeNull();
						    user.LastPasswordChange = DateTime.Now;
						    user.FailedLogins = 0; // Reset for å godta et ev. forsøk på å skrive feil passord under endring av passord
						    user.Disabled = false;
						    user.SetDisabledDateNull();
							_umsService.UpdateUser(user);

						    // The privacy flag is passed as true and skipCancelLayout keeps this
						    // view's layout; any login error is shown on the same form.
						    var dict = LogIn(user.Email_Work, passwords.Password.Trim(), true, true);
                            if (dict.ContainsKey("errorMessage"))
                            {
                                _errors.RegisterErrorMessage("", dict["errorMessage"]);
                                PropertyBag["ChangePasswordErrors"] = _errors;
                            }
                            else
                            {

							PropertyBag["ChangePasswordInfoMessage"] = true;
						    PropertyBag["ReturnToUrl"] = GetLocalReturnUrl() ?? Context.ApplicationPath + "/" + Consumer.Username;
                        }
                    }
						catch (Exception ex)
						{
							var errorNumber = RescueController.CreateJiraIssue(new KomException("err25", ex));
							_errors.RegisterErrorMessage("", errorNumber);
							PropertyBag["ChangePasswordErrors"] = _errors;
						}
					}
				}
			}

			RenderView("ChangeForgottenPassword");
		}

		/// <summary>
		/// A missing or malformed ResetCode query value makes the Guid constructor throw; this is
		/// reported and gives false, with resetCode left as Guid.Empty.
		/// </summary>
		private bool GetResetCode(out Guid resetCode)
		{
			resetCode = Guid.Empty;
			try
			{
				resetCode = new Guid(Request.QueryString["ResetCode"]);
				return true;
			}
			catch (Exception ex)
			{
				RescueController.CreateJiraIssue(new KomException("err26", ex));
			}
			return false;
		}

		/// <summary>
		/// A user id of 0 means the code matched no user, and this gives false without any report;
		/// a service exception is reported and also gives false.
		/// </summary>
		private bool GetUser(Guid resetCode, out int userId)
		{
			userId = 0;
			try
			{
				userId = _umsService.GetUserIdFromResetCode(resetCode);
			}
			catch (Exception ex)
			{
				RescueController.CreateJiraIssue(new KomException("err25", ex));
				return false;
			}
			if (userId == 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Changes the logged-in UMS user's password after checking the original one.
		/// </summary>
		public void ChangePassword(string origPassword, string password, string repeatPassword)
		{
			CancelLayout();
			var validationPassword = new Garnoto.Validation.Passwords();
			validationPassword.OrigPassword = origPassword;
			validationPassword.Password = password;
			validationPassword.RepeatPassword = repeatPassword;

			// Validation runs with RunWhen.Update, and on failure the following check is skipped
			// because the summary is no longer empty.
			if (!_runner.IsValid(validationPassword, RunWhen.Update))
			{
				_errors = _runner.GetErrorSummary(validationPassword);
				PropertyBag["ChangePasswordErrors"] = _errors;
			}
			if (_errors.ErrorsCount == 0)
			{
			try
			{
				var umsUser = _umsService.GetCurrentLoggedInUser();
				// The original password is checked only when one was entered: its SHA1 hash from
				// FormsAuthentication must equal the stored PWD value.
				if (!string.IsNullOrEmpty(validationPassword.OrigPassword))
				{
					var hashedOldPassword = FormsAuthentication.HashPasswordForStoringInConfigFile(validationPassword.OrigPassword, "sha1");
					if (hashedOldPassword != umsUser.PWD)
						_errors.RegisterErrorMessage("", Resource.IncorrectOrigPassword);
				}
				if (_errors.ErrorsCount > 0)
					PropertyBag["ChangePasswordErrors"] = _errors;
				else
				{
				    umsUser.PWD = validationPassword.Password.Trim();
                    umsUser.LastPasswordChange = DateTime.Now;
					_umsService.UpdateUser(umsUser);
					PropertyBag["ChangePasswordDone"] = true;
				}
			}
			catch (Exception ex)
			{
				var errorNumber = RescueController.CreateJiraIssue(new KomException("err25", ex));
				_errors.RegisterErrorMessage("", String.Format(Resource.LoginFailed_SystemUnavailable, errorNumber));
				PropertyBag["ChangePasswordErrors"] = _errors;
				}
			}
			RenderView("changepassword");
		}

		/// <summary>
		/// Sends the current user's submitted data as a downloadable JSON text attachment and
		/// renders no view.
		/// </summary>
		public void GetSubmitUserData()
		{
		    CancelView();
            CancelLayout();

            string userId = string.Empty;
			// The user id comes from the miniduser session entry for external sign-ins or from the
			// UMS user id; if neither yields one, an exception is thrown.
			if (UserType == UserFilter.Type.MinId)
				userId = HttpContext.Current.Session["miniduser"] as string;
			else if (UserType == UserFilter.Type.Ums)
			{
				if (_umsService.IsUserLoggedIn())
					userId = Convert.ToString(_umsService.GetCurrentLoggedInUserID());
			}
			if (string.IsNullOrEmpty(userId))
				throw new Exception(Resource.NoLoggedInUserError);

			var response = CoreService.Default.GetSubmitUserData(userId, string.Empty);
			if (!response.IsSuccess)
				throw new Exception(response.Message);

			Response.ContentType = "application/json";
			// The file name is the user id followed by the current tick count, so repeated
			// downloads get different names.
			Response.AppendHeader("Content-Disposition", String.Format("attachment; filename={0}-{1}.txt", userId, DateTime.Now.Ticks));
			Response.Write(response.Json);
		}

		/// <summary>
		/// Only UMS users get their current email preloaded; other logged-in users see the profile
		/// view with no Email.
		/// </summary>
		public void EditProfile()
		{
			if (!string.IsNullOrEmpty(User))
			{
				if (UserType == UserFilter.Type.Ums)
				{
					if (_umsService.IsUserLoggedIn())
					{
						var umsUser = _umsService.GetCurrentLoggedInUser();
						Garnoto.Validation.Email email = new Garnoto.Validation.Email();
						email.EmailAddress = umsUser.Email_Work;
						PropertyBag["Email"] = email;
					}
				}
				RenderView("editprofile");
			}
			else
			{
				RedirectToUrl(Context.ApplicationPath + "/" + Consumer.Username + "/bruker");
			}
		}

		/// <summary>
		/// Changes the logged-in user's email after a pattern check and a uniqueness check.
		/// </summary>
		public void EditEmail([DataBind("email", Validate = true)] Garnoto.Validation.Email validationEmail)
		{
			if (!string.IsNullOrEmpty(User))
			{
				var umsUser = new UmsService().GetCurrentLoggedInUser();
				
				var validEmailAddr = Regex.IsMatch(validationEmail.EmailAddress, @"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
				if (!validEmailAddr)
					_errors.RegisterErrorMessage("", Resource.EmailAddressNotValid);

				if (_errors.ErrorsCount > 0)
				{
					PropertyBag["EditEmailErrors"] = _errors;
				}
				else
				{
					// When the address is unchanged, nothing is saved and no flag is set, but the
					// view is still rendered with the submitted address.
					if (validationEmail.EmailAddress != umsUser.Email_Work)
					{
						if (_umsService.UserExists(validationEmail.EmailAddress.Trim()))
						{
							_errors.RegisterErrorMessage("", Resource.EmailAddressTaken);
							PropertyBag["EditEmailErrors"] = _errors;
						}
						else
						{
							umsUser.Email_Work = validationEmail.EmailAddress.Trim();
							_umsService.UpdateUser(umsUser);
							PropertyBag["EditEmailDone"] = true;
						}
					}
				}
				PropertyBag["Email"] = validationEmail;

				RenderView("editprofile");
			}
			else
			{
				RedirectToUrl(Context.ApplicationPath + "/" + Consumer.Username + "/bruker");
			}
		}

		/// <summary>
		/// Removes the user's submitted data through CoreService first, and the UMS account is
		/// deleted only if that succeeds and a UMS user is logged in.
		/// </summary>
		public void DeleteUser()
		{
			if (!string.IsNullOrEmpty(User))
			{
				try
				{
					string userId = null;
					// The same user id lookup as GetSubmitUserData, except that a missing id is
					// shown as a DeleteUserNotLoggedIn message rather than thrown.
					if (UserType == UserFilter.Type.MinId)
						userId = HttpContext.Current.Session["miniduser"] as string;
					else if (UserType == UserFilter.Type.Ums)
					{
						if (_umsService.IsUserLoggedIn())
							userId = Convert.ToString(_umsService.GetCurrentLoggedInUserID());
					}

					if (!string.IsNullOrEmpty(userId))
					{
						var response = CoreService.Default.DeleteSubmitUserData(userId, string.Empty);
						if (response.IsSuccess)
						{
							Log.Info(string.Format("Deleted profile for user={0}", userId));
							if (_umsService.IsUserLoggedIn())
							{
								// The {ApplicationName} placeholder is replaced in the subject and
								// body passed to DeleteUser along with the logged-in UMS user id.
								var emailSubject = Resource.UserDeletedEmailSubject;
                                if (!string.IsNullOrEmpty(emailSubject))
							        emailSubject = emailSubject.Replace("{ApplicationName}", Resource.ApplicationName);

								var emailBody = Resource.UserDeletedEmailBody;
                                if (!string.IsNullOrEmpty(emailBody))
                                    emailBody = emailBody.Replace("{ApplicationName}", Resource.ApplicationName);

								_umsService.DeleteUser(_umsService.GetCurrentLoggedInUserID(), true, emailSubject, emailBody);
							}
							RedirectToUrl(Context.ApplicationPath + "/" + Consumer.Username);
						}
						else
						{
							_errors.RegisterErrorMessage("", response.Message);
							PropertyBag["DeleteUserErrors"] = _errors;
						}
					}
					else
					{
						_errors.RegisterErrorMessage("", Resource.DeleteUserNotLoggedIn);
						PropertyBag["DeleteUserErrors"] = _errors;
					}
				}
				catch (Exception ex)
				{
					// The exception is reported through RescueController as is, and the returned
					// number is shown as the error text.
					var errorNumber = RescueController.CreateJiraIssue(ex);
					_errors.RegisterErrorMessage("", errorNumber);
						PropertyBag["DeleteUserErrors"] = _errors;
					}
				RenderView("editprofile");
			}
			else
			{
				RedirectToUrl(Context.ApplicationPath + "/" + Consumer.Username + "/bruker");
			}
		}    
	}
}
