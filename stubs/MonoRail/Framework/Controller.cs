// Stand-in for Castle MonoRail (Castle.MonoRail.Framework): Controller and SmartDispatcherController with filters, layouts, rescues, helpers, resources and views.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web;
using Castle.MonoRail.Framework.Descriptors;
using Castle.MonoRail.Framework.Helpers;
using Castle.MonoRail.Framework.Resources;

namespace Castle.MonoRail.Framework
{
    public abstract class Controller : IController, IRedirectSupport
    {
        private EngineContext _context;
        private ControllerContext _controllerContext;

        public IDictionary PropertyBag { get { return _controllerContext.PropertyBag; } }
        public Flash Flash { get { return _context.Flash; } }
        protected IDictionary Session { get { return _context.Session; } }
        public IEngineContext Context { get { return _context; } }
        public IRequest Request { get { return _context.Request; } }
        public IResponse Response { get { return _context.Response; } }
        public IControllerContext ControllerContext { get { return _controllerContext; } }

        /// <summary>"name" is looked up in the controller's view folder, "/Folder/name" from the Views root.</summary>
        public void RenderView(string name)
        {
            _controllerContext.SelectedViewName = ViewPath(_controllerContext.Name, name);
        }

        /// <summary>Writes at once and cancels the view; several calls add up.</summary>
        public void RenderText(string contents)
        {
            CancelView();
            Response.Write(contents);
        }

        public void RenderText(string contents, params object[] args)
        {
            RenderText(string.Format(contents, args));
        }

        public void CancelLayout() { _controllerContext.LayoutNames = null; }

        public void CancelView() { _controllerContext.SelectedViewName = null; }

        /// <summary>Redirects without ending the request; the view is then not rendered.</summary>
        public void RedirectToUrl(string url) { Response.RedirectToUrl(url); }

        void IRedirectSupport.RedirectToUrl(string url, bool endProcess) { Response.RedirectToUrl(url, endProcess); }

        /// <summary>Renders a view (no layout) with the current PropertyBag into output, now.</summary>
        public void InPlaceRenderView(TextWriter output, string name)
        {
            _context.Views.Render(ViewPath(_controllerContext.Name, name), ViewVars(), output, _context);
        }

        // ------------------------------------------------------------ the request's work

        internal static string NameOf(Type controllerType)
        {
            var name = controllerType.Name;
            return name.EndsWith("Controller", StringComparison.Ordinal) && name.Length > 10 ? name.Substring(0, name.Length - 10) : name;
        }

        internal static string ViewPath(string folder, string name)
        {
            name = name.Replace('\\', '/');
            if (name.EndsWith(".vm", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 3);
            return name.StartsWith("/") ? name.TrimStart('/') : folder + "/" + name;
        }

        /// <summary>
        /// Runs one request on this (new) controller: BeforeAction filters (a false stops everything), resources,
        /// the action, its return binder, AfterAction filters, the view in its layouts, AfterRendering filters.
        /// An exception goes to the [Rescue] controller, if there is one.
        /// </summary>
        internal void Process(EngineContext context, ControllerContext controllerContext, bool isRescue = false)
        {
            _context = context;
            _controllerContext = controllerContext;
            var action = FindAction(GetType(), controllerContext.Action);
            if (action == null)
                throw new HttpException(404, "No action '" + controllerContext.Action + "' on controller '" + controllerContext.Name + "'");

            controllerContext.Action = action.Name;
            controllerContext.SelectedViewName = controllerContext.Name + "/" + action.Name;
            controllerContext.LayoutNames = Layouts(action);
            AddHelpers();
            try
            {
                var filters = Filters(action);
                if (!RunFilters(filters, ExecuteWhen.BeforeAction)) return;
                AddResources(action);
                var result = action.Invoke(this, BuildArguments(action));
                foreach (var binder in action.ReturnParameter.GetCustomAttributes(true).OfType<IReturnBinder>())
                    binder.Bind(context, this, controllerContext, action.ReturnType, result);
                if (!RunFilters(filters, ExecuteWhen.AfterAction)) return;
                if (controllerContext.SelectedViewName != null && !Response.WasRedirected && !context.Http.Response.IsRequestBeingRedirected)
                    RenderSelectedView();
                RunFilters(filters, ExecuteWhen.AfterRendering);
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                var rescue = (RescueAttribute)(action.GetCustomAttribute(typeof(RescueAttribute), true) ?? GetType().GetCustomAttribute(typeof(RescueAttribute), true));
                if (rescue == null || isRescue) ExceptionDispatchInfo.Capture(error).Throw();
                RunRescue(rescue.RescueController, error);
            }
        }

        /// <summary>The rescue controller gets a new context without route values; the engine context's current controller stays this one.</summary>
        private void RunRescue(Type rescueType, Exception error)
        {
            try { Response.StatusCode = 500; } catch (HttpException) { }
            var rescuer = (Controller)Activator.CreateInstance(rescueType);
            var rescueContext = new ControllerContext(NameOf(rescueType), "Rescue");
            rescueContext.CustomActionParameters["exception"] = error;
            rescueContext.CustomActionParameters["controller"] = this;
            rescueContext.CustomActionParameters["controllerContext"] = _controllerContext;
            rescuer.Process(_context, rescueContext, true);
        }

        internal static MethodInfo FindAction(Type type, string action)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => string.Equals(m.Name, action, StringComparison.OrdinalIgnoreCase) && !m.IsSpecialName && !m.IsGenericMethodDefinition
                            && m.DeclaringType != typeof(object) && m.DeclaringType != typeof(Controller) && m.DeclaringType != typeof(SmartDispatcherController))
                .OrderByDescending(m => m.GetParameters().Length)
                .FirstOrDefault();
        }

        /// <summary>The action's or the class's [Layout]; without one "layouts/&lt;controller&gt;" if that view exists.</summary>
        private string[] Layouts(MethodInfo action)
        {
            var layout = (LayoutAttribute)(action.GetCustomAttribute(typeof(LayoutAttribute), true) ?? GetType().GetCustomAttribute(typeof(LayoutAttribute), true));
            if (layout != null) return (string[])layout.LayoutNames.Clone();
            return _context.Views != null && _context.Views.HasView("layouts/" + _controllerContext.Name) ? new[] { _controllerContext.Name } : null;
        }

        /// <summary>
        /// The class's and the action's [Filter]s less the action's [SkipFilter] types, in ExecutionOrder;
        /// one new filter instance each.
        /// </summary>
        internal List<KeyValuePair<FilterAttribute, IFilter>> Filters(MethodInfo action)
        {
            var skip = new HashSet<Type>(action.GetCustomAttributes(typeof(SkipFilterAttribute), true).Concat(GetType().GetCustomAttributes(typeof(SkipFilterAttribute), true))
                .Cast<SkipFilterAttribute>().Select(a => a.FilterType));
            return GetType().GetCustomAttributes(typeof(FilterAttribute), true).Concat(action.GetCustomAttributes(typeof(FilterAttribute), true))
                .Cast<FilterAttribute>()
                .Where(a => !skip.Contains(a.FilterType))
                .OrderBy(a => a.ExecutionOrder)
                .Select(a => new KeyValuePair<FilterAttribute, IFilter>(a, (IFilter)Activator.CreateInstance(a.FilterType)))
                .ToList();
        }

        private bool RunFilters(List<KeyValuePair<FilterAttribute, IFilter>> filters, ExecuteWhen when)
        {
            foreach (var filter in filters)
                if ((filter.Key.When & when) != 0 && !filter.Value.Perform(when, _context, this, _controllerContext))
                    return false;
            return true;
        }

        private void AddHelpers()
        {
            foreach (HelperAttribute attribute in GetType().GetCustomAttributes(typeof(HelperAttribute), true))
            {
                var helper = Activator.CreateInstance(attribute.HelperType);
                var abstractHelper = helper as AbstractHelper;
                if (abstractHelper != null)
                {
                    abstractHelper.SetController(this, _controllerContext);
                    abstractHelper.SetContext(_context);
                }
                _controllerContext.Helpers[attribute.Name ?? attribute.HelperType.Name] = helper;
            }
        }

        /// <summary>[Resource(name, resourceName)] puts the resource into the PropertyBag under name (after the BeforeAction filters set the culture).</summary>
        private void AddResources(MethodInfo action)
        {
            var attributes = GetType().GetCustomAttributes(typeof(ResourceAttribute), true).Concat(action.GetCustomAttributes(typeof(ResourceAttribute), true));
            foreach (ResourceAttribute a in attributes)
            {
                var descriptor = new ResourceDescriptor(a.Name, a.ResourceName, a.AssemblyName, a.CultureName, a.ResourceType);
                _controllerContext.PropertyBag[a.Name] = DefaultResourceFactory.Current.Create(descriptor, GetType().Assembly);
            }
        }

        /// <summary>The variables of a view: site values, helpers, the Flash, then the PropertyBag (which wins).</summary>
        internal IDictionary ViewVars()
        {
            var vars = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            vars["siteRoot"] = _context.ApplicationPath;
            try
            {
                var uri = Request.Uri;
                vars["fullSiteRoot"] = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port) + _context.ApplicationPath;
            }
            catch (Exception) { }
            vars["context"] = _context;
            vars["request"] = _context.Request;
            vars["response"] = _context.Response;
            vars["session"] = _context.Session;
            vars["controller"] = this;
            foreach (DictionaryEntry e in _controllerContext.Helpers) vars[e.Key] = e.Value;
            foreach (DictionaryEntry e in _context.Flash) vars[e.Key] = e.Value;
            foreach (DictionaryEntry e in _controllerContext.PropertyBag) vars[e.Key] = e.Value;
            return vars;
        }

        /// <summary>The selected view, then each layout (last to first) with the content so far as $childContent.</summary>
        private void RenderSelectedView()
        {
            var vars = ViewVars();
            var writer = new StringWriter();
            _context.Views.Render(_controllerContext.SelectedViewName, vars, writer, _context);
            var content = writer.ToString();
            var layouts = _controllerContext.LayoutNames;
            for (var i = (layouts != null ? layouts.Length : 0) - 1; i >= 0; i--)
            {
                if (string.IsNullOrEmpty(layouts[i])) continue;
                vars["childContent"] = content;
                writer = new StringWriter();
                _context.Views.Render("layouts/" + layouts[i], vars, writer, _context);
                content = writer.ToString();
            }
            Response.Output.Write(content);
        }

        /// <summary>A plain controller's actions get their parameters' defaults.</summary>
        protected virtual object[] BuildArguments(MethodInfo action)
        {
            return action.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : DefaultOf(p.ParameterType)).ToArray();
        }

        internal static object DefaultOf(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    /// <summary>Binds action parameters by name (case-insensitive) from the route values, then the query string, then the form.</summary>
    public abstract class SmartDispatcherController : Controller
    {
        protected override object[] BuildArguments(MethodInfo action)
        {
            var parameters = action.GetParameters();
            var args = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                var dataBind = p.GetCustomAttribute<DataBindAttribute>();
                if (dataBind != null)
                {
                    args[i] = BindObject(p.ParameterType, dataBind.Prefix);
                    continue;
                }
                object value;
                if (Find(p.Name, p.ParameterType, out value)) args[i] = Convert(value, p.ParameterType, p.Name);
                else args[i] = p.HasDefaultValue ? p.DefaultValue : DefaultOf(p.ParameterType);
            }
            return args;
        }

        private bool Find(string name, Type type, out object value)
        {
            if (ControllerContext.CustomActionParameters.TryGetValue(name, out value)) return true;
            foreach (var values in new[] { Request.QueryString, Request.Form })
            {
                if (values[name] == null) continue;
                value = type.IsArray ? (object)values.GetValues(name) : values[name];
                return true;
            }
            return false;
        }

        private static object Convert(object value, Type type, string name)
        {
            object result;
            if (ValueConverter.TryConvert(value, type, out result)) return result;
            throw new MonoRailException("Could not convert '" + value + "' to " + type.Name + " for parameter '" + name + "'");
        }

        /// <summary>A new instance whose writable properties get the form/query values "prefix.Property".</summary>
        private object BindObject(Type type, string prefix)
        {
            var instance = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var key = prefix + "." + property.Name;
                var value = Request.Form[key] ?? Request.QueryString[key];
                if (value != null) property.SetValue(instance, Convert(value, property.PropertyType, key), null);
            }
            return instance;
        }
    }

    /// <summary>The conversions used for action parameters, component parameters and view method arguments.</summary>
    internal static class ValueConverter
    {
        public static bool TryConvert(object value, Type type, out object result)
        {
            result = null;
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null) return !type.IsValueType || underlying != null;
            if (type.IsInstanceOfType(value)) { result = value; return true; }
            if (underlying != null)
            {
                if (value is string && ((string)value).Trim().Length == 0) return true;
                type = underlying;
            }
            if (type == typeof(string)) { result = System.Convert.ToString(value, CultureInfo.InvariantCulture); return true; }
            if (type.IsArray && value is string[])
            {
                var source = (string[])value;
                var array = Array.CreateInstance(type.GetElementType(), source.Length);
                for (var i = 0; i < source.Length; i++)
                {
                    object item;
                    if (!TryConvert(source[i], type.GetElementType(), out item)) return false;
                    array.SetValue(item, i);
                }
                result = array;
                return true;
            }
            var text = value as string;
            try
            {
                if (text != null)
                {
                    text = text.Trim();
                    if (type == typeof(bool))
                    {
                        var first = text.Split(',')[0].Trim().ToLowerInvariant();
                        result = first == "true" || first == "on" || first == "1" || first == "yes";
                        return result.Equals(true) || first == "false" || first == "off" || first == "0" || first == "no" || first == "";
                    }
                    if (text.Length == 0 && type.IsValueType) { result = Activator.CreateInstance(type); return true; }
                    if (type.IsEnum) { result = Enum.Parse(type, text, true); return true; }
                    if (type == typeof(Guid)) { result = new Guid(text); return true; }
                    if (type == typeof(DateTime)) { result = DateTime.Parse(text, CultureInfo.CurrentCulture); return true; }
                }
                if (type.IsEnum) { result = Enum.ToObject(type, value); return true; }
                if (value is IConvertible && (type.IsPrimitive || type == typeof(decimal)))
                {
                    result = System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            catch (ArgumentException) { }
            catch (InvalidCastException) { }
            return false;
        }
    }
}
