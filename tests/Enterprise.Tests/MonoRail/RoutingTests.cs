using Castle.MonoRail.Framework.Routing;
using Xunit;

namespace Enterprise.Tests.MonoRail
{
    /// <summary>A route table shaped like the portal's (Garnoto.aspx.cs ConfigureRoutes): the best score wins, not the first match.</summary>
    public class RoutingTests
    {
        private static PatternRoute R(string name, string pattern, string controller, string action = null)
        {
            var route = new PatternRoute(name, pattern).DefaultForArea().IsEmpty.DefaultForController().Is(controller);
            return action == null ? route : route.DefaultForAction().Is(action);
        }

        private static RoutingEngine Table()
        {
            var engine = new RoutingEngine();
            engine.Add(R("Debug", "/Debug/[action]", "Debug", "Index"));
            engine.Add(R("Root", "/", "Routing", "Index"));
            engine.Add(R("Rescue", "/<consumer>/Rescue/<action>", "Rescue"));
            engine.Add(R("Aspx", "/<filename>.aspx", "Routing", "Index"));
            engine.Add(R("FolderAspx", "/[foldername]/<filename>.aspx", "Routing", "Index"));
            engine.Add(R("Pdf", "/<consumer>/<shortname>/pdf/[culture]", "Pdf", "Index"));
            engine.Add(R("Home", "/<consumer>/", "Home", "Index"));
            engine.Add(R("Prompt", "/<consumer>/bruker/[action]", "UserManagement", "Index"));
            engine.Add(R("NewUser", "/<consumer>/bruker/ny", "UserManagement", "NewUser"));
            engine.Add(R("Resume", "/<consumer>/sak/<refid>/[action]", "Viewer", "Resume").Restrict("refid").ValidRegex("^[A-Z]{6}$"));
            engine.Add(R("New", "/<consumer>/<shortname>/[action]", "Viewer", "New"));
            engine.Add(R("NewVersion", "/<consumer>/<shortname>/<version>/[action]", "Viewer", "New").Restrict("version").ValidRegex("^\\d+$"));
            engine.Add(R("Receipt", "/<consumer>/kvittering/<refid>/[action]", "Receipt", "Receipt"));
            engine.Add(R("IdPortenLogin", "/minid/consumer.ashx", "IdPorten", "LogIn"));
            engine.Add(R("DownloadForm", "/<consumer>/<shortname>.edoc", "Download", "DownloadForm"));
            return engine;
        }

        [Theory]
        [InlineData("/", "Routing", "Index", "")]
        [InlineData("/Debug", "Debug", "Index", "")]
        [InlineData("/debug/ClearSession", "Debug", "ClearSession", "")]
        [InlineData("/9998/Rescue/Error", "Rescue", "Error", "consumer=9998")]
        [InlineData("/index.aspx", "Routing", "Index", "filename=index")]
        [InlineData("/skjema/viewer.aspx", "Routing", "Index", "foldername=skjema,filename=viewer")]
        [InlineData("/9998/", "Home", "Index", "consumer=9998")]
        [InlineData("/9998/bruker", "UserManagement", "Index", "consumer=9998")]
        [InlineData("/9998/bruker/ny", "UserManagement", "NewUser", "consumer=9998")]
        [InlineData("/9998/sak/ABCDEF", "Viewer", "Resume", "consumer=9998,refid=ABCDEF")]
        [InlineData("/9998/sak/abcdef", "Viewer", "abcdef", "consumer=9998,shortname=sak")]
        [InlineData("/9998/skjema", "Viewer", "New", "consumer=9998,shortname=skjema")]
        [InlineData("/9998/skjema/3", "Viewer", "New", "consumer=9998,shortname=skjema,version=3")]
        [InlineData("/9998/skjema/pdf", "Pdf", "Index", "consumer=9998,shortname=skjema")]
        [InlineData("/9998/kvittering/ABCDEF", "Receipt", "Receipt", "refid=ABCDEF")]
        [InlineData("/minid/consumer.ashx", "IdPorten", "LogIn", "")]
        [InlineData("/9998/skjema.edoc", "Download", "DownloadForm", "consumer=9998,shortname=skjema")]
        public void EachRouteFamilyReachesItsControllerAndAction(string url, string controller, string action, string values)
        {
            var match = Table().FindMatch(url);

            Assert.NotNull(match);
            Assert.Equal(controller, match.Controller);
            Assert.Equal(action, match.Action);
            foreach (var pair in values.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                Assert.Equal(pair.Split('=')[1], match.Parameters[pair.Split('=')[0]]);
        }

        [Fact]
        public void AStaticSegmentOutscoresANamedOneWhateverTheOrder()
        {
            var match = Table().FindMatch("/9998/bruker/ny");

            Assert.Equal("NewUser", match.Name);
            Assert.Equal(10000, match.Score);
            Assert.False(match.Parameters.ContainsKey("culture"));
        }
    }
}
