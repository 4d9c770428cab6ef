/*
 * After the action, copies the viewer's current section location into the property bag for the
 * view, when a viewer context exists. It never stops processing.
 */
using Castle.MonoRail.Framework;
using eDocument.Viewer.Model.Context;

namespace Garnoto.Filters
{
    public class ViewerPostFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            var viewerContext = controllerContext.PropertyBag["viewerContext"] as ViewerContext;
            if(viewerContext != null) controllerContext.PropertyBag["currentLocation"] = viewerContext.Iterator.SectionLocation.ToString();
            return true;
        }
    }
}
