/*
 * Keeps a per-session list of timestamped request URLs under the Trace key, appending one entry
 * per filtered request. The static helpers clear a trace, serialize one to JSON and read the
 * current referrer.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Brevity;
using Castle.MonoRail.Framework;

namespace Garnoto.Filters
{
    public class TraceFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext) {
            var traces = context.Session["Trace"] as List<Tuple<DateTime,string>>;

            // The referrer is recorded once, when the list is created on the first filtered
            // request of a session.
            if (traces == null) {
                traces = new List<Tuple<DateTime, string>>();
                context.Session["Trace"] = traces;
                string urlReferrer = context.Request.UrlReferrer;
                if (!string.IsNullOrEmpty(urlReferrer)) {
                    traces.Add(new Tuple<DateTime, string>(DateTime.Now, "Referrer = " + urlReferrer));
                }
            }
            traces.Add( new Tuple<DateTime, string>(DateTime.Now, context.Request.Url));

            return true;
        }

        public static void ResetTrace(IEngineContext context) {
            context.Session["trace"] = null;
        }

        public static string GetTrace(IEngineContext context) {
            var traces = context.Session["trace"] as List<Tuple<DateTime,string>>;

            return traces.ToJson();
        }

        /// <summary>
        /// Returns the original referrer string of the current HTTP request, or an empty string
        /// when there is no request context or no referrer.
        /// </summary>
        public static string GetReferrer() {
            if (HttpContext.Current != null && HttpContext.Current.Request.UrlReferrer != null)
                return HttpContext.Current.Request.UrlReferrer.OriginalString;

            return string.Empty;
        }
    }
}
