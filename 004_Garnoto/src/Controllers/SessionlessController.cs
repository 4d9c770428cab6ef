/*
 * Root controller that sets the shared helpers, resources, default layout and rescue controller,
 * and turns sessions off. Its before-action filters run by ExecutionOrder: browser detection,
 * culture, version, consumer, return URL, then iframe. Controller fits its trace and user filters
 * into the gaps at 2 and 5.
 */
using Castle.MonoRail.Framework;
using Garnoto.Filters;
using Garnoto.Helpers;

namespace Garnoto.Controllers
{
    [HelperAttribute(typeof(ResHelper))]
    [HelperAttribute(typeof(ConfigHelper))]
    [HelperAttribute(typeof(HtmlHelper))]
    [Resource("res", "Garnoto.Resources.Resource")]
    [Layout("default")]
    [Rescue(typeof(RescueController))]
    [ControllerDetails(Sessionless = true)]
    [Filter(ExecuteWhen.BeforeAction, typeof(BrowserDetectFilter), ExecutionOrder = 0)]
    [Filter(ExecuteWhen.BeforeAction, typeof(CultureFilter), ExecutionOrder = 1)]
    [Filter(ExecuteWhen.BeforeAction, typeof(VersionFilter), ExecutionOrder = 3)]
    [Filter(ExecuteWhen.BeforeAction, typeof(ConsumerFilter), ExecutionOrder = 4)]
    [Filter(ExecuteWhen.BeforeAction, typeof(ReturnUrlFilter), ExecutionOrder = 6)]
    [Filter(ExecuteWhen.BeforeAction, typeof(IFrameFilter), ExecutionOrder = 7)]
    public class SessionlessController : SmartDispatcherController { }
}
