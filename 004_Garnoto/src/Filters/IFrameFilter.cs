/*
 * Copies embedding options from the query string into the property bag for views and later
 * filters, and never blocks the request. iframe becomes true only for the exact value "1".
 * privacyurl, iframeurl and loginurl are set only when non-empty, so an absent key leaves no
 * entry.
 */
using System.Web;
using Castle.MonoRail.Framework;

namespace Garnoto.Filters
{
    public class IFrameFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            controllerContext.PropertyBag["iframe"] = context.Request.QueryString["iframe"] == "1";

            if (!string.IsNullOrEmpty(context.Request.QueryString["privacyurl"]))
                controllerContext.PropertyBag["privacyurl"] = context.Request.QueryString["privacyurl"];

            // Only iframeurl is passed through UrlDecode; the other two values are stored as read.
            if (!string.IsNullOrEmpty(context.Request.QueryString["iframeurl"]))
                controllerContext.PropertyBag["iframeurl"] = HttpUtility.UrlDecode(context.Request.QueryString["iframeurl"]);

            if (!string.IsNullOrEmpty(context.Request.QueryString["loginurl"]))
                controllerContext.PropertyBag["loginurl"] = context.Request.QueryString["loginurl"];

            return true;
        }
    }
}
