/*
 * Puts an HTML-encoded returnUrl into the property bag and always lets the request continue. When
 * a retur value is passed, that value is used; otherwise the current request URL is used. Only in
 * that second case is absoluteReturnUrl also built from the scheme and host.
 */
using Brevity;
using Castle.MonoRail.Framework;
using Garnoto.Helpers;

namespace Garnoto.Filters
{
    public class ReturnUrlFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            // This is a substring test on the raw query, so any query text containing "retur"
            // takes this branch.
            if ( context.Request.Uri.Query.Contains("retur") ) {
                context.CurrentControllerContext.PropertyBag["returnUrl"] = HtmlHelper.EncodeStatic( context.Request.QueryString["retur"] );
            } else {
                context.CurrentControllerContext.PropertyBag["returnUrl"] = HtmlHelper.EncodeStatic(context.Request.Url);
                context.CurrentControllerContext.PropertyBag["absoluteReturnUrl"] = "{0}://{1}{2}".FormatWith(context.Request.Uri.Scheme, context.Request.Uri.Host, HtmlHelper.EncodeStatic( context.Request.Url ) );
            }
            
            return true;
        }
    }
}
