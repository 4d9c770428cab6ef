using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Castle.MonoRail.Framework;
using Castle.MonoRail.Framework.Routing;
using Castle.MonoRail.Framework.Views.NVelocity;
using Xunit;

namespace Enterprise.Tests.MonoRail
{
    public abstract class RecordingFilter : IFilter
    {
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            var log = (List<string>)controllerContext.PropertyBag["log"] ?? new List<string>();
            controllerContext.PropertyBag["log"] = log;
            log.Add(GetType().Name + (exec == ExecuteWhen.BeforeAction ? "" : ":" + exec));
            return !(this is StopFilter) || context.Request.QueryString["stop"] == null;
        }
    }

    public class FirstFilter : RecordingFilter { }
    public class SecondFilter : RecordingFilter { }
    public class LastFilter : RecordingFilter { }
    public class StopFilter : RecordingFilter { }

    public class FailureController : SmartDispatcherController, IRescueController
    {
        public void Rescue(Exception exception, IController controller, IControllerContext controllerContext)
        {
            PropertyBag["message"] = exception.Message + " in " + controllerContext.Action;
            RenderView("/Rescues/Error");
        }
    }

    [Layout("main")]
    [Rescue(typeof(FailureController))]
    [Filter(ExecuteWhen.BeforeAction, typeof(SecondFilter), ExecutionOrder = 5)]
    [Filter(ExecuteWhen.BeforeAction, typeof(FirstFilter), ExecutionOrder = 0)]
    public abstract class PortalBaseController : SmartDispatcherController { }

    [Filter(ExecuteWhen.Always, typeof(LastFilter))]
    [Filter(ExecuteWhen.BeforeAction, typeof(StopFilter), ExecutionOrder = 7)]
    public class ShopController : PortalBaseController
    {
        public void Index(string consumer, int count, bool gift, string note = "none")
        {
            PropertyBag["line"] = consumer + "/" + count + "/" + gift + "/" + note;
            ((List<string>)PropertyBag["log"]).Add("action");
            Flash["shown"] = "flash";
        }

        [SkipFilter(typeof(SecondFilter))]
        [SkipFilter(typeof(StopFilter))]
        public void Plain()
        {
            Session["gone"] = null;
            RenderText(string.Join(";", (List<string>)PropertyBag["log"]));
            RenderText(" {0}", Session.Contains("gone") ? "set" : "unset");
        }

        public void Broken(string consumer)
        {
            throw new InvalidOperationException("broken");
        }
    }

    /// <summary>The request pipeline without a web server: route, filters, binding, view in layout, rescue.</summary>
    public class ControllerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mrviews" + Guid.NewGuid().ToString("N"));

        public ControllerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Shop"));
            Directory.CreateDirectory(Path.Combine(_root, "Layouts"));
            Directory.CreateDirectory(Path.Combine(_root, "Rescues"));
            File.WriteAllText(Path.Combine(_root, "Shop", "index.vm"), "$line #foreach($l in $log)$l;#end $shown");
            File.WriteAllText(Path.Combine(_root, "Layouts", "main.vm"), "<main>$childContent</main>");
            File.WriteAllText(Path.Combine(_root, "Rescues", "Error.vm"), "Oops: $message");
        }

        public void Dispose() { Directory.Delete(_root, true); }

        private string Run(string url, string query = "")
        {
            var engine = new RoutingEngine();
            engine.Add(new PatternRoute("/<consumer>/shop/[action]").DefaultForController().Is("Shop").DefaultForAction().Is("Index"));
            var output = new StringWriter();
            var http = new HttpContext(new HttpRequest("", "http://localhost" + url + "?" + query, query), new HttpResponse(output));
            Dispatcher.Execute(http, engine.FindMatch(url), new VelocityEngine(_root));
            return output.ToString();
        }

        [Fact]
        public void FiltersRunByExecutionOrderAroundTheActionAndTheViewGetsItsLayout()
        {
            var page = Run("/9998/shop", "Count=4&GIFT=true,false");

            Assert.Equal("<main>9998/4/True/none FirstFilter;SecondFilter;StopFilter;LastFilter;action;LastFilter:AfterAction; flash</main>", page);
        }

        [Fact]
        public void AFilterReturningFalseStopsTheActionAndTheView()
        {
            Assert.Equal("", Run("/9998/shop/index", "stop=1"));
        }

        [Fact]
        public void SkipFilterRemovesFiltersAndRenderTextReplacesViewAndLayout()
        {
            Assert.Equal("FirstFilter;LastFilter unset", Run("/9998/shop/plain"));
        }

        [Fact]
        public void AnExceptionIsRescuedWithTheFailingContext()
        {
            Assert.Equal("Oops: broken in Broken", Run("/9998/shop/broken"));
        }
    }
}
