/*
 * Base class for controllers that need a session. It adds trace and user filters to the
 * sessionless base and exposes the values those filters leave in the PropertyBag. Its static
 * helpers redirect to the message and session-timeout pages, detect AJAX calls, build the site
 * root and vet the return URL. The redirect helpers take the consumer from the current action
 * parameters, so they need a route that carries one.
 */
using System;
using System.Linq;
using System.Web;
using Castle.MonoRail.Framework;
using Garnoto.Filters;
using log4net;
using eDocument.Core;
using CoreService = eDocument.Core.Services;

namespace Garnoto.Controllers
{
    /// <summary>
    /// Turns sessions back on after SessionlessController switched them off. The orders fit between
    /// the base filters (0,1,3,4,6,7), so tracing runs after culture and the user lookup runs right
    /// after the consumer filter.
    /// </summary>
    [ControllerDetails(Sessionless = false)]
    [Filter(ExecuteWhen.BeforeAction, typeof(TraceFilter), ExecutionOrder = 2)]
    [Filter(ExecuteWhen.BeforeAction, typeof(UserFilter), ExecutionOrder = 5)]
    public abstract class Controller : SessionlessController
    {
        /// <summary>
        ///  Get current Consumer (set by ConsumerFilter)
        /// </summary>
        protected CoreService.Service.Consumer Consumer { get { return (CoreService.Service.Consumer)PropertyBag["consumer"]; } }

        /// <summary>
        /// Get the current user id (set by UserFilter)
        /// </summary>
        protected string User { get { return PropertyBag["user"] as string; } }

        /// <summary>
        /// Get the current user type (set by UserFilter)
        /// </summary>
        protected UserFilter.Type UserType
        {
            get
            {
                var val = PropertyBag["usertype"];
                // If the user filter stored nothing, the result is None rather than a failing
                // unboxing cast.
                if (val == null) return UserFilter.Type.None;
                return (UserFilter.Type)val;
            }
        }

        public static void CreateMessage(IEngineContext context, string message)
        {
            // Tell the MessageController which message to show
            context.Flash["message"] = message;

            // Example: application path /app and consumer acme give /app/acme/Message.
            string redirectUrl = string.Format("{0}/{1}/Message", context.ApplicationPath, context.CurrentControllerContext.CustomActionParameters["consumer"]);

            context.Response.RedirectToUrl(redirectUrl);
        }

        public static void CreateSessionTimeoutMessage(IEngineContext context)
        {
            var device = context.Request.QueryString["device"];
            if (!string.IsNullOrEmpty(device)) device = "&device=" + device;

            var iframe = "";
            if (context.Request.QueryString["iframe"] == "1")
                iframe = "iframe=1&";

            // The query puts the iframe flag first, then the page from the UserHasActiveForm
            // cookie, then the device, e.g.
            // /app/acme/SessionTimeout?iframe=1&url=%2Fform&device=mobile.
            string redirectUrl = string.Format("{0}/{1}/SessionTimeout?{2}url={3}{4}", context.ApplicationPath, context.CurrentControllerContext.CustomActionParameters["consumer"], iframe, HttpUtility.UrlEncode(context.Request.ReadCookie("UserHasActiveForm")), device);

            // A cookie that expired an hour ago tells the browser to delete it along with this
            // redirect.
            HttpCookie cookie = new HttpCookie("UserHasActiveForm");
            cookie.Expires = DateTime.Now.AddHours(-1);
            HttpContext.Current.Response.SetCookie(cookie);

            context.Response.RedirectToUrl(redirectUrl);
        }

        internal static bool IsAjax(string xRequestedWith)
        {
            if (xRequestedWith == "XMLHttpRequest")
            {
                return true;
            }
            return false;
        }

        internal static string GetFullSiteRoot(IEngineContext context, bool includeApplicationPath = true)
        {
            return context.Request.Uri.Scheme + "://" + context.Request.Uri.Host + (context.Request.Uri.IsDefaultPort ? string.Empty : ":" + context.Request.Uri.Port) + (includeApplicationPath ? context.ApplicationPath : null);
        }

        /// <summary>
        /// The "retur" query parameter when it points into this site (a local path or this host), else null
        /// </summary>
        protected string GetLocalReturnUrl()
        {
            var url = Request.QueryString["retur"];
            // A null or empty value is returned unchanged.
            if (string.IsNullOrEmpty(url))
                return url;
            Uri absolute;
            if (!url.StartsWith("/") && Uri.TryCreate(url, UriKind.Absolute, out absolute)) // Mono takes "/path" for an absolute file: URI
            {
                // An absolute URL is kept only if it is http or https and its host matches the
                // request host, ignoring case.
                var isWebScheme = absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps;
                return isWebScheme && string.Equals(absolute.Host, Request.Uri.Host, StringComparison.OrdinalIgnoreCase) ? url : null;
            }
            // Protocol-relative and backslash-led values could point a browser at another host, so
            // they are rejected, as is any value with control characters.
            if (url.StartsWith("//") || url.StartsWith("\\") || url.StartsWith("/\\") || url.Any(char.IsControl))
                return null;
            return url;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(Controller).FullName);
    }
}
