/*
 * Before a MonoRail action, puts "IE=edge" under "X-UA-Compatible" in the flash when the browser
 * is reported as "IE" or "InternetExplorer"; the request always continues.
 */
namespace Garnoto.Filters
{
    using System.Web;
    using System.Collections;

    using Castle.MonoRail.Framework;

    public class BrowserDetectFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            if (HttpContext.Current.Request.Browser.Browser == "IE" || HttpContext.Current.Request.Browser.Browser == "InternetExplorer")
                ((Hashtable)context.Flash)["X-UA-Compatible"] = "IE=edge";

            return true;
        }
    }
}
