// Stand-in for Castle MonoRail (Castle.MonoRail.Framework.Helpers, .Resources, .Descriptors): helpers' base class, pagination, resources.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using Castle.Components.Pagination;
using Castle.MonoRail.Framework.Descriptors;

namespace Castle.MonoRail.Framework.Helpers
{
    /// <summary>Base of view helpers; a helper named by [Helper] gets the controller and the engine context before the view runs.</summary>
    public abstract class AbstractHelper
    {
        protected AbstractHelper() { }

        protected AbstractHelper(IEngineContext engineContext)
        {
            if (engineContext == null) return;
            SetController(engineContext.CurrentController, engineContext.CurrentControllerContext);
            SetContext(engineContext);
        }

        public IEngineContext CurrentContext { get; set; }
        public IControllerContext ControllerContext { get; private set; }

        /// <summary>
        /// This stub ignores the controller argument and keeps only the controller context, while
        /// MonoRail's AbstractHelper also stores the controller and exposes it through its
        /// Controller property.
        /// </summary>
        public virtual void SetController(IController controller, IControllerContext controllerContext)
        {
            ControllerContext = controllerContext;
        }

        public virtual void SetContext(IEngineContext context) { CurrentContext = context; }
    }

    public static class PaginationHelper
    {
        /// <summary>The page currentPage (1-based) of pageSize items of datasource.</summary>
        public static IPaginatedPage<T> CreatePagination<T>(ICollection<T> datasource, int pageSize, int currentPage)
        {
            return new Page<T>(datasource, currentPage, pageSize);
        }
    }
}

namespace Castle.MonoRail.Framework.Descriptors
{
    public class ResourceDescriptor
    {
        public ResourceDescriptor(string name, string resourceName, string assemblyName, string cultureName, Type resourceType)
        {
            Name = name;
            ResourceName = resourceName;
            AssemblyName = assemblyName;
            CultureName = cultureName;
            ResourceType = resourceType;
        }

        public string Name { get; }
        public string ResourceName { get; }
        public string AssemblyName { get; }
        public string CultureName { get; }
        public Type ResourceType { get; }
    }
}

namespace Castle.MonoRail.Framework.Resources
{
    /// <summary>A resource in a view: $res.Key (or $res.GetString("Key")).</summary>
    public interface IResource
    {
        object this[string key] { get; }
        string GetString(string key);
        object GetObject(string key);
    }

    public interface IResourceFactory
    {
        IResource Create(ResourceDescriptor descriptor, Assembly appAssembly);
    }

    public class ResourceFacade : IResource
    {
        private readonly System.Resources.ResourceManager _manager;
        private readonly CultureInfo _culture;

        public ResourceFacade(System.Resources.ResourceManager resourceManager, CultureInfo culture)
        {
            _manager = resourceManager;
            _culture = culture;
        }

        public object this[string key] { get { return GetObject(key); } }
        public string GetString(string key) { return _manager.GetString(key, _culture); }
        public object GetObject(string key) { return _manager.GetObject(key, _culture); }
    }

    /// <summary>
    /// Resources from the controller's assembly (or AssemblyName) in the current UI culture (or CultureName).
    /// The appSetting "castle.monorail.resourceFactory" may name another IResourceFactory type.
    /// </summary>
    public class DefaultResourceFactory : IResourceFactory
    {
        private static IResourceFactory _current;

        internal static IResourceFactory Current
        {
            get
            {
                if (_current == null)
                {
                    var typeName = ConfigurationManager.AppSettings["castle.monorail.resourceFactory"];
                    _current = string.IsNullOrEmpty(typeName) ? new DefaultResourceFactory() : (IResourceFactory)Activator.CreateInstance(Type.GetType(typeName, true));
                }
                return _current;
            }
        }

        public IResource Create(ResourceDescriptor descriptor, Assembly appAssembly)
        {
            var assembly = descriptor.AssemblyName != null ? Assembly.Load(descriptor.AssemblyName) : appAssembly;
            var culture = descriptor.CultureName != null ? CultureInfo.CreateSpecificCulture(descriptor.CultureName) : CultureInfo.CurrentUICulture;
            return new ResourceFacade(new System.Resources.ResourceManager(descriptor.ResourceName, assembly, descriptor.ResourceType), culture);
        }
    }
}
