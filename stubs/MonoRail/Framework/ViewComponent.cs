// Stand-in for Castle MonoRail (Castle.MonoRail.Framework): view components, their parameters, sections and views.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Castle.MonoRail.Framework
{
    public interface IViewComponentContext
    {
        TextWriter Writer { get; }
        /// <summary>The calling view's variables: what a component sets there is seen by the rest of the page.</summary>
        IDictionary ContextVars { get; }
        IDictionary ComponentParameters { get; }
        string ViewToRender { get; set; }
        bool HasSection(string sectionName);
        void RenderSection(string sectionName);
        void RenderBody();
        void RenderView(string name, TextWriter writer);
    }

    public class ViewComponentException : MonoRailException
    {
        public ViewComponentException(string message) : base(message) { }
    }

    public abstract class ViewComponent
    {
        private IViewComponentContext _context;
        private IEngineContext _engineContext;

        public IViewComponentContext Context { get { return _context; } }
        protected IEngineContext EngineContext { get { return _engineContext; } }
        protected IRequest Request { get { return _engineContext != null ? _engineContext.Request : null; } }
        protected IDictionary PropertyBag { get { return _context.ContextVars; } }

        /// <summary>Without an override: renders the component's "default" view.</summary>
        public virtual void Render()
        {
            RenderView("default");
        }

        /// <summary>True for the sections named in [ViewComponentDetails(Sections=..)], whether or not the view wrote them.</summary>
        public virtual bool SupportsSection(string name)
        {
            var details = GetType().GetCustomAttribute<ViewComponentDetailsAttribute>();
            return details != null && details.Sections != null &&
                   details.Sections.Split(',').Any(s => string.Equals(s.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The view is rendered after Render returns ("name" from Views/components/&lt;component&gt;/, "/x/y" from Views/).</summary>
        protected void RenderView(string name) { _context.ViewToRender = name; }

        /// <summary>Renders the view now into writer.</summary>
        protected void RenderView(string name, TextWriter writer) { _context.RenderView(name, writer); }

        protected void CancelView() { _context.ViewToRender = null; }

        protected void RenderText(string content) { _context.Writer.Write(content); }

        protected bool HasSection(string sectionName) { return _context.HasSection(sectionName); }

        /// <summary>Does nothing when the view did not write that section.</summary>
        protected void RenderSection(string sectionName) { _context.RenderSection(sectionName); }

        protected void RenderBody() { _context.RenderBody(); }

        internal static string NameOf(Type type)
        {
            var details = type.GetCustomAttribute<ViewComponentDetailsAttribute>();
            if (details != null && !string.IsNullOrEmpty(details.Name)) return details.Name;
            return type.Name.EndsWith("Component") && type.Name.Length > 9 ? type.Name.Substring(0, type.Name.Length - 9) : type.Name;
        }

        /// <summary>Sets the [ViewComponentParam] properties from the parameters, then renders.</summary>
        internal void Run(IEngineContext engineContext, IViewComponentContext context)
        {
            _engineContext = engineContext;
            _context = context;
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var param = property.GetCustomAttribute<ViewComponentParamAttribute>();
                if (param == null) continue;
                var name = param.ParamName ?? property.Name;
                var value = context.ComponentParameters[name];
                if (value == null)
                {
                    if (param.Required) throw new ViewComponentException("View component '" + NameOf(GetType()) + "' needs the parameter '" + name + "'");
                    continue;
                }
                object converted;
                if (!ValueConverter.TryConvert(value, property.PropertyType, out converted))
                    throw new ViewComponentException("View component '" + NameOf(GetType()) + "': parameter '" + name + "' is not a " + property.PropertyType.Name);
                property.SetValue(this, converted, null);
            }
            Render();
        }
    }
}
