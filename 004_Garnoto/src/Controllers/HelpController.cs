/*
 * Renders the shared help view for any request that reaches this controller, with
 * DeviceDetectFilter applied on every call.
 */
using Castle.MonoRail.Framework;
using Garnoto.Filters;

namespace Garnoto.Controllers
{
    [Filter(ExecuteWhen.Always, typeof(DeviceDetectFilter), ExecutionOrder = 100)]
    public class HelpController : Controller
    {
        public void Index()
        {
            RenderView("/Shared/help");
        }
    }
}
