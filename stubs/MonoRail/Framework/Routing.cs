// Stand-in for Castle MonoRail (Castle.MonoRail.Framework.Routing): pattern routes chosen by best score, the routing HttpModule and the handler it hands requests to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using Castle.MonoRail.Framework.Views.NVelocity;

namespace Castle.MonoRail.Framework.Routing
{
    public class RouteMatch
    {
        public string Name { get; internal set; }
        /// <summary>All named parts and defaults (controller, action, area and the rest), case-insensitive.</summary>
        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        public int Score { get; internal set; }
        public string Controller { get { return Value("controller"); } }
        public string Action { get { return Value("action"); } }
        public string Area { get { return Value("area"); } }

        private string Value(string key)
        {
            string value;
            return Parameters.TryGetValue(key, out value) ? value : null;
        }
    }

    public interface IRoutingRule
    {
        string RouteName { get; }
        /// <summary>The score of url (application-relative path, no query) against this rule, or -1; fills match.</summary>
        int Matches(string url, RouteMatch match);
    }

    public class RoutingEngine
    {
        private readonly List<IRoutingRule> _rules = new List<IRoutingRule>();

        public void Add(IRoutingRule rule)
        {
            lock (_rules) _rules.Add(rule);
        }

        public bool IsEmpty { get { return _rules.Count == 0; } }

        /// <summary>The rule with the highest score wins; on a tie the first added.</summary>
        public RouteMatch FindMatch(string url)
        {
            RouteMatch best = null;
            lock (_rules)
            {
                foreach (var rule in _rules)
                {
                    var match = new RouteMatch { Name = rule.RouteName };
                    var score = rule.Matches(url, match);
                    if (score < 0 || (best != null && score <= best.Score)) continue;
                    match.Score = score;
                    best = match;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// "/static/&lt;named&gt;/[optional]" with parts like "&lt;name&gt;.edoc". Score: 4000 a static part,
    /// 2000 a named part (6000 for "&lt;name&gt;.ext"), 1 an optional part the URL leaves out.
    /// </summary>
    public class PatternRoute : IRoutingRule
    {
        private class Part
        {
            public string Name;          // the named part, or null for a static segment
            public bool Optional;
            public Regex Regex;          // for a segment with a name and text around it
            public string Text;          // a static segment
            public int Score;
        }

        private readonly List<Part> _parts = new List<Part>();
        private readonly Dictionary<string, string> _defaults = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<string, Regex> _restrictions = new Dictionary<string, Regex>(StringComparer.InvariantCultureIgnoreCase);

        public PatternRoute(string pattern) : this(null, pattern) { }

        public PatternRoute(string name, string pattern)
        {
            RouteName = name;
            Pattern = pattern;
            foreach (var segment in pattern.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                _parts.Add(ParsePart(segment));
        }

        public string RouteName { get; }
        public string Pattern { get; }

        private static Part ParsePart(string segment)
        {
            var named = Regex.Match(segment, @"^(?<pre>[^<\[]*)(?:<(?<req>\w+)>|\[(?<opt>\w+)\])(?<post>.*)$");
            if (!named.Success) return new Part { Text = segment, Score = 4000 };
            var name = named.Groups["req"].Success ? named.Groups["req"].Value : named.Groups["opt"].Value;
            var pre = named.Groups["pre"].Value;
            var post = named.Groups["post"].Value;
            var part = new Part { Name = name, Optional = named.Groups["opt"].Success, Score = 2000 + (pre.Length + post.Length > 0 ? 4000 : 0) };
            if (part.Score > 2000)
                part.Regex = new Regex("^" + Regex.Escape(pre) + "(?<v>.+?)" + Regex.Escape(post) + "$", RegexOptions.IgnoreCase);
            return part;
        }

        public DefaultConfigurer DefaultForArea() { return new DefaultConfigurer(this, "area"); }
        public DefaultConfigurer DefaultForController() { return new DefaultConfigurer(this, "controller"); }
        public DefaultConfigurer DefaultForAction() { return new DefaultConfigurer(this, "action"); }
        public DefaultConfigurer DefaultFor(string part) { return new DefaultConfigurer(this, part); }
        public RestrictionConfigurer Restrict(string namedPatternPart) { return new RestrictionConfigurer(this, namedPatternPart); }

        public int Matches(string url, RouteMatch match)
        {
            var segments = (url ?? "").Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length > _parts.Count) return -1;
            var score = 0;
            for (var i = 0; i < _parts.Count; i++)
            {
                var part = _parts[i];
                if (i >= segments.Length)
                {
                    if (!part.Optional) return -1;
                    score += 1;
                    continue;
                }
                var segment = segments[i];
                if (part.Name == null)
                {
                    if (!string.Equals(part.Text, segment, StringComparison.OrdinalIgnoreCase)) return -1;
                }
                else
                {
                    var value = segment;
                    if (part.Regex != null)
                    {
                        var m = part.Regex.Match(segment);
                        if (!m.Success) return -1;
                        value = m.Groups["v"].Value;
                    }
                    Regex restriction;
                    if (_restrictions.TryGetValue(part.Name, out restriction) && !restriction.IsMatch(value)) return -1;
                    match.Parameters[part.Name] = value;
                }
                score += part.Score;
            }
            foreach (var entry in _defaults)
                if (!match.Parameters.ContainsKey(entry.Key)) match.Parameters[entry.Key] = entry.Value;
            return score;
        }

        public class DefaultConfigurer
        {
            private readonly PatternRoute _route;
            private readonly string _part;

            internal DefaultConfigurer(PatternRoute route, string part)
            {
                _route = route;
                _part = part;
            }

            public PatternRoute Is(string value)
            {
                _route._defaults[_part] = value;
                return _route;
            }

            public PatternRoute IsEmpty { get { return Is(""); } }
        }

        public class RestrictionConfigurer
        {
            private readonly PatternRoute _route;
            private readonly string _part;

            internal RestrictionConfigurer(PatternRoute route, string part)
            {
                _route = route;
                _part = part;
            }

            public PatternRoute ValidRegex(string regex)
            {
                _route._restrictions[_part] = new Regex(regex);
                return _route;
            }
        }
    }

    /// <summary>
    /// Register in web.config (system.web/httpModules). A request whose path is not an existing file and matches
    /// a route of Engine is handed to MonoRailHttpHandler (with the session); other requests go on as usual.
    /// </summary>
    public class RoutingModuleEx : IHttpModule
    {
        internal const string MatchKey = "castle.monorail.routematch";

        public static RoutingEngine Engine { get; } = new RoutingEngine();

        public void Init(HttpApplication application)
        {
            application.PostResolveRequestCache += (sender, e) => Route(((HttpApplication)sender).Context);
        }

        public void Dispose() { }

        private static void Route(HttpContext http)
        {
            var request = http.Request;
            try
            {
                if (File.Exists(request.PhysicalPath)) return;
            }
            catch (Exception) { }
            var appPath = EngineContext.AppPath(http);
            var path = request.Path;
            if (appPath.Length > 0 && path.StartsWith(appPath, StringComparison.OrdinalIgnoreCase)) path = path.Substring(appPath.Length);
            var match = Engine.FindMatch(path);
            if (match == null || string.IsNullOrEmpty(match.Controller)) return;
            http.Items[MatchKey] = match;
            http.RemapHandler(new MonoRailHttpHandler());
        }
    }

    /// <summary>Runs the controller of the route the module matched; one controller instance per request.</summary>
    public class MonoRailHttpHandler : IHttpHandler, IRequiresSessionState
    {
        private static VelocityEngine _views;

        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            var match = context.Items[RoutingModuleEx.MatchKey] as RouteMatch;
            if (match == null) throw new HttpException(404, "No route matched " + context.Request.Path);
            if (_views == null) _views = new VelocityEngine(Path.Combine(HttpRuntime.AppDomainAppPath, "Views"));
            Dispatcher.Execute(context, match, _views);
        }
    }

    internal static class Dispatcher
    {
        public static void Execute(HttpContext http, RouteMatch match, VelocityEngine views)
        {
            // The controller is looked up by name only, and the route's area takes no part in the
            // choice; MonoRail's own controller tree keys controllers by area and name.
            var type = ControllerTree.Find(match.Controller);
            if (type == null) throw new HttpException(404, "No controller '" + match.Controller + "'");
            var engineContext = new EngineContext(http, views);
            var controller = (Controller)Activator.CreateInstance(type);
            var controllerContext = new ControllerContext(Controller.NameOf(type), string.IsNullOrEmpty(match.Action) ? "Index" : match.Action) { RouteMatch = match };
            foreach (var p in match.Parameters)
                if (!p.Key.Equals("controller", StringComparison.OrdinalIgnoreCase) && !p.Key.Equals("action", StringComparison.OrdinalIgnoreCase) && !p.Key.Equals("area", StringComparison.OrdinalIgnoreCase))
                    controllerContext.CustomActionParameters[p.Key] = p.Value;
            engineContext.CurrentController = controller;
            engineContext.CurrentControllerContext = controllerContext;
            EngineContextLocator.Set(engineContext);
            try
            {
                controller.Process(engineContext, controllerContext);
            }
            finally
            {
                engineContext.SaveFlash();
                EngineContextLocator.Set(null);
            }
        }
    }

    /// <summary>Controllers by name ("Home" for HomeController), from the loaded assemblies (the web app's bin).</summary>
    internal static class ControllerTree
    {
        private static Dictionary<string, Type> _controllers;

        public static Type Find(string name)
        {
            if (_controllers == null) _controllers = TypeScan.Subclasses(typeof(Controller), t => new[] { Controller.NameOf(t) });
            Type type;
            return _controllers.TryGetValue(name, out type) ? type : null;
        }
    }

    internal static class TypeScan
    {
        /// <summary>The non-abstract subclasses of baseType in the loaded assemblies, under each of their names (the first found wins).</summary>
        public static Dictionary<string, Type> Subclasses(Type baseType, Func<Type, string[]> namesOf)
        {
            try { System.Web.Compilation.BuildManager.GetReferencedAssemblies(); } catch (Exception) { }
            var result = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var type in types)
                    if (!type.IsAbstract && baseType.IsAssignableFrom(type))
                        foreach (var name in namesOf(type))
                            if (!result.ContainsKey(name)) result[name] = type;
            }
            return result;
        }
    }
}
