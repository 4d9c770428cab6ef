/*
 * Works out who is logged in and publishes it for views and PromptFilter. It sets user, usertype,
 * LoggedInText and LoggedinUserEmail in the property bag and the numeric securitylevel in session.
 * The consumer's AdditionalModules string decides which login methods are offered. Sources are
 * tried in order: an authenticated request identity, then the session's miniduser when its module
 * is enabled, then UmsService. The first match wins; with none, LoggedInText is emptied. The
 * request always proceeds.
 */
using System;
using System.Web;
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using galneLin.Ums.Entities;
using Garnoto.Models;
using Garnoto.Resources;
using log4net;
using Bralenor.Ums.Services;
using SSP.MinID.Core;

namespace Garnoto.Filters
{
    public class UserFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            UmsService umsservice = new UmsService();
            string username = string.Empty;

            // An earlier filter must have put a Consumer in the property bag, since the cast is
            // unconditional.
            Consumer consumer = (Consumer)controllerContext.PropertyBag["consumer"];

            // Module checks are plain substring tests. canLogIn accepts either module, while
            // canCreateUser depends on umsAuthEnabled alone.
            bool idPortenAuthEnabled = !string.IsNullOrEmpty(consumer.AdditionalModules) && consumer.AdditionalModules.Contains("Kommune24-7.IdPortenAuth");
            bool umsAuthEnabled = !string.IsNullOrEmpty(consumer.AdditionalModules) && consumer.AdditionalModules.Contains("Kommune24-7.UmsAuth");

            context.CurrentControllerContext.PropertyBag["idPortenAuth"] = idPortenAuthEnabled;
            context.CurrentControllerContext.PropertyBag["umsAuth"] = umsAuthEnabled;
            context.CurrentControllerContext.PropertyBag["canLogIn"] = idPortenAuthEnabled || umsAuthEnabled;
            context.CurrentControllerContext.PropertyBag["canCreateUser"] = umsAuthEnabled;

           
            // An authenticated request identity takes precedence over every session-based login
            // and always gets level 1.
            if (context.CurrentUser != null &&
                ( context.CurrentUser.Identity != null ) &&
                context.CurrentUser.Identity.IsAuthenticated) {
                context.CurrentControllerContext.PropertyBag["user"] = context.CurrentUser.Identity.Name;
                context.CurrentControllerContext.PropertyBag["usertype"] = Type.WindowsAuthentication;
                context.CurrentControllerContext.PropertyBag["LoggedInText"] = context.CurrentUser.Identity.Name;
                context.CurrentControllerContext.PropertyBag[ "LoggedinUserEmail" ] = null;
                HttpContext.Current.Session["securitylevel"] = 1;
                return true;
            }

            if (context.Session.Contains("miniduser")) {
                if (idPortenAuthEnabled) {
                    username = context.Session["miniduser"] as string;
                    context.CurrentControllerContext.PropertyBag["usertype"] = Type.MinId;
                    context.CurrentControllerContext.PropertyBag["LoggedInText"] = (Resource.LoggedInWith + " " + Resource.Idporten);
                    // The session level is copied from idportensecuritylevel, so PromptFilter
                    // compares against the level recorded at that login.
                    context.Session["securitylevel"] = HttpContext.Current.Session["idportensecuritylevel"];
                    context.CurrentControllerContext.PropertyBag["user"] = username;
                    var args = HttpContext.Current.Session[ "idportenauthargs" ] as AuthenticatedArgs;
                    // An email is shown only when the stored args carry a non-empty one.
                    if ( args != null && !string.IsNullOrEmpty( args.email ) )
                        context.CurrentControllerContext.PropertyBag[ "LoggedinUserEmail" ] = args.email;
                    return true;
                }
                else {
                    // A leftover miniduser with its module disabled loses its level, and control
                    // falls through to the next source.
                    HttpContext.Current.Session["securitylevel"] = null;
                }
            }

            if (umsservice.IsUserLoggedIn()) {
                UmsDataSet.UserRow user = umsservice.GetCurrentLoggedInUser();
                // The username is the numeric user id formatted in invariant culture. The work
                // email serves as both display text and email, and the level is fixed at 1.
                username = user.UMSUserID.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var email = user.Email_Work;
                context.CurrentControllerContext.PropertyBag["usertype"] = Type.Ums;
                context.CurrentControllerContext.PropertyBag["LoggedInText"] = email;
                context.CurrentControllerContext.PropertyBag["LoggedinUserEmail"] = email;
                HttpContext.Current.Session["securitylevel"] = 1;
                context.CurrentControllerContext.PropertyBag["user"] = username;
                return true;
            }

            context.CurrentControllerContext.PropertyBag["LoggedInText"] = string.Empty;
            return true;
        }

        #region Nested type: Type

        /// <summary>
        /// Values stored as usertype; Perform never assigns None.
        /// </summary>
        public enum Type
        {
            None,
            Ums,
            MinId,
            WindowsAuthentication,
        }

        #endregion
    }
}
