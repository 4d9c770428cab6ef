/*
 * Chooses the request's UI culture, sets it on the current thread and remembers it in a persistent
 * "cult" cookie. Sources are tried in order: the posted preferences field, the culture query
 * parameter, the cookie, then the browser's first language. The neutral culture's name is
 * published as uiculture for views.
 */
using log4net;
using System;
using System.Web;

namespace Garnoto.Filters
{
    using System.Globalization;
    using System.Threading;

    using Castle.MonoRail.Framework;

    public class CultureFilter : IFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CultureFilter).FullName);

        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            var ui = context.Request.Form["______cult"];
            var query = context.Request.QueryString["culture"];

            // Expires = DateTime.MaxValue makes the cookie persistent. It is only sent when a
            // branch below sets its value.
            var cookie = new HttpCookie("cult") { Expires = DateTime.MaxValue };

            // Via preferencies
            if (ui != null)
            {
                controllerContext.PropertyBag["forcedFocusId"] = "______cult";
                cookie.Value = ui;
                HttpContext.Current.Response.SetCookie(cookie);
            }
            // Via query string
            else if (!string.IsNullOrEmpty(query) && query != context.Request.ReadCookie("cult"))
            {
                ui = query;
                cookie.Value = ui;
                HttpContext.Current.Response.SetCookie(cookie);
            }
            // Via cookie
            else
                ui = context.Request.ReadCookie("cult");

            // Via web browser
            if (string.IsNullOrEmpty(ui))
            {
                ui = GetUserLanguage(context.Request);
                cookie.Value = ui;
                HttpContext.Current.Response.SetCookie(cookie);
            }

            // An unknown culture name (from the query, the form, the cookie or the browser) keeps
            // the culture the request started with, the site's default (web.config).
            if (!string.IsNullOrEmpty(ui))
                try { Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(ui); }
                catch (CultureNotFoundException) { }

            var uiculture = Thread.CurrentThread.CurrentUICulture;
            // Views get the neutral culture: a specific culture such as nb-NO is replaced by its
            // parent nb, and a neutral one is kept as is.
            if (!Thread.CurrentThread.CurrentUICulture.IsNeutralCulture)
                uiculture = Thread.CurrentThread.CurrentUICulture.Parent;
            controllerContext.PropertyBag["uiculture"] = uiculture.Name;

            Log.DebugFormat("UICulture is {0}", ui);

            return true;
        }

        private static string GetUserLanguage(IRequest request)
        {
            // No language entries gives null, which leaves the thread's culture unchanged.
            if (request.UserLanguages == null || request.UserLanguages.Length < 1) return null;

            var lang = request.UserLanguages[0];

            // Only the first entry is used. nb and no-bok map to nb-NO, and nn and no-nyn map to
            // nn-NO, compared case-sensitively. Any other tag is returned unchanged.
            if (string.CompareOrdinal(lang, "nb") == 0) lang = "nb-NO";
            else if (string.CompareOrdinal(lang, "nn") == 0) lang = "nn-NO";
            else if (string.CompareOrdinal(lang, "no-bok") == 0) lang = "nb-NO";
            else if (string.CompareOrdinal(lang, "no-nyn") == 0) lang = "nn-NO";

            return lang;
        }
    }
}
