/*
 * Copies three version values from application state into Flash on every request so views can show
 * them, and never blocks. Missing application entries are copied as null.
 */
using Castle.MonoRail.Framework;
using System.Web;

namespace Garnoto.Filters {
	public class VersionFilter : IFilter {
		public bool Perform ( ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext ) {
			context.Flash[ "appversion" ] = HttpContext.Current.Application[ "appversion" ];
			context.Flash[ "appversionMobile" ] = HttpContext.Current.Application[ "appversionMobile" ];
			context.Flash[ "edocversion" ] = HttpContext.Current.Application[ "edocversion" ];

			return true;
		}
	}
}
