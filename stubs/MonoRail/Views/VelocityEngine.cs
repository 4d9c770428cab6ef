// Stand-in for the NVelocity view engine of Castle MonoRail: files, caching, components and the render state.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Castle.MonoRail.Framework.Routing;

namespace Castle.MonoRail.Framework.Views.NVelocity
{
    /// <summary>
    /// Renders .vm templates found under a root folder (the web root's Views/). Names are relative to the root,
    /// without ".vm", e.g. "home/index"; file and folder names are matched case-insensitively.
    /// </summary>
    public class VelocityEngine
    {
        private readonly ConcurrentDictionary<string, string> _paths = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Tuple<DateTime, List<Node>>> _templates = new ConcurrentDictionary<string, Tuple<DateTime, List<Node>>>();
        private static Dictionary<string, Type> _components;

        public VelocityEngine(string viewsRoot) { ViewsRoot = viewsRoot; }

        public string ViewsRoot { get; }

        public bool HasView(string name) { return Resolve(name) != null; }

        public void Render(string viewName, IDictionary vars, TextWriter writer, IEngineContext engineContext = null)
        {
            RenderInto(viewName, new RenderState(this, vars, engineContext), writer);
        }

        /// <summary>Renders template text (not a file); #parse and component views still come from the root.</summary>
        public string RenderString(string template, IDictionary vars, IEngineContext engineContext = null)
        {
            var writer = new StringWriter();
            Node.RenderAll(new Parser(template, "(string)").ParseTemplate(), new RenderState(this, vars, engineContext), writer);
            return writer.ToString();
        }

        internal void RenderInto(string viewName, RenderState state, TextWriter writer)
        {
            var path = Resolve(viewName);
            if (path == null) throw new MonoRailException("View '" + viewName + "' not found under " + ViewsRoot);
            if (++state.Depth > 64) throw new MonoRailException("Views nested too deep at '" + viewName + "'");
            try { Node.RenderAll(Load(path), state, writer); }
            finally { state.Depth--; }
        }

        private List<Node> Load(string path)
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            Tuple<DateTime, List<Node>> cached;
            if (_templates.TryGetValue(path, out cached) && cached.Item1 == stamp) return cached.Item2;
            var nodes = new Parser(File.ReadAllText(path), path).ParseTemplate();
            _templates[path] = Tuple.Create(stamp, nodes);
            return nodes;
        }

        /// <summary>The file of a view name ("Shared/help", "/Shared/help.vm", "layouts\default"), or null.</summary>
        internal string Resolve(string name)
        {
            var relative = name.Replace('\\', '/').Trim('/');
            if (!relative.EndsWith(".vm", StringComparison.OrdinalIgnoreCase)) relative += ".vm";
            string path;
            if (_paths.TryGetValue(relative, out path) && File.Exists(path)) return path;
            path = Path.Combine(ViewsRoot, relative);
            if (!File.Exists(path))
            {
                path = ViewsRoot;
                var parts = relative.Split('/');
                for (var i = 0; i < parts.Length && path != null; i++)
                {
                    if (!Directory.Exists(path)) return null;
                    var entries = i < parts.Length - 1 ? Directory.GetDirectories(path) : Directory.GetFiles(path);
                    path = entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase));
                }
                if (path == null) return null;
            }
            _paths[relative] = path;
            return path;
        }

        /// <summary>A view component type by its [ViewComponentDetails] name, class name, or class name less "Component".</summary>
        internal static Type FindComponent(string name)
        {
            if (_components == null)
                _components = TypeScan.Subclasses(typeof(ViewComponent), t => new[] { ViewComponent.NameOf(t), t.Name, t.Name.EndsWith("Component") ? t.Name.Substring(0, t.Name.Length - 9) : t.Name });
            Type type;
            return _components.TryGetValue(name, out type) ? type : null;
        }
    }

    internal class RenderState
    {
        public RenderState(VelocityEngine engine, IDictionary vars, IEngineContext engineContext)
        {
            Engine = engine;
            Vars = vars ?? new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            EngineContext = engineContext;
        }

        public VelocityEngine Engine { get; }
        public IDictionary Vars { get; }
        public IEngineContext EngineContext { get; }
        public int Depth { get; set; }
    }

    /// <summary>What a view component sees of the #component / #blockcomponent that called it.</summary>
    internal class ComponentContext : IViewComponentContext
    {
        private readonly RenderState _state;
        private readonly ComponentNode _node;
        private readonly string _componentName;

        public ComponentContext(RenderState state, TextWriter writer, ComponentNode node, IDictionary parameters, string componentName)
        {
            _state = state;
            _node = node;
            _componentName = componentName;
            Writer = writer;
            ComponentParameters = parameters;
        }

        public TextWriter Writer { get; }
        public IDictionary ContextVars { get { return _state.Vars; } }
        public IDictionary ComponentParameters { get; }
        public string ViewToRender { get; set; }

        public bool HasSection(string sectionName) { return _node.Sections.ContainsKey(sectionName); }

        public void RenderSection(string sectionName)
        {
            List<Node> section;
            if (_node.Sections.TryGetValue(sectionName, out section)) Node.RenderAll(section, _state, Writer);
        }

        public void RenderBody()
        {
            if (_node.Body == null) throw new MonoRailException("View component '" + _componentName + "' has no body: call it with #blockcomponent");
            Node.RenderAll(_node.Body, _state, Writer);
        }

        public void RenderView(string name, TextWriter writer) { _state.Engine.RenderInto(ViewPath(name), _state, writer); }

        /// <summary>"/x/y(.vm)" from the views root; "name" from components/&lt;component&gt;/.</summary>
        public string ViewPath(string name)
        {
            return Controller.ViewPath("components/" + _componentName, name);
        }
    }
}
