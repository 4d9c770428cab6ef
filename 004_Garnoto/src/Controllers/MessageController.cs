/*
 * Renders the shared message view and the session-timeout view, with device detection before and
 * after each action.
 */
using Castle.MonoRail.Framework;
using Garnoto.Filters;

namespace Garnoto.Controllers
{
    [Filter(ExecuteWhen.BeforeAction | ExecuteWhen.AfterAction, typeof(DeviceDetectFilter))]
    public class MessageController : Controller
    {
        /// <summary>
        /// Create a message page dynamically.
        /// Type of message is set in controller API (see Controller.cs)
        /// </summary>
        [SkipFilter(typeof(BrowserDetectFilter))]
        public void Index()
        {
            RenderView("/Shared/message");
        }

        public void SessionTimeoutMessage()
        {
            if (Controller.IsAjax(Request.Headers["X-Requested-With"]))
            {
                // An AJAX request gets the page without the layout and with a narrower grid class.
                PropertyBag["grid"] = "grid_6";
                CancelLayout();
            }
            // The url value is HTML-encoded before the view prints it.
            PropertyBag["url"] = System.Web.HttpUtility.HtmlEncode(Request.QueryString["url"]);
            RenderView("/Shared/sessionTimeout");
        }
    }
}
