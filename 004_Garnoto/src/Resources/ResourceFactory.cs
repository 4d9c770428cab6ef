/*
 * Builds MonoRail resources from descriptors. It resolves the descriptor's assembly and culture,
 * creates a ResourceManager over that assembly and wraps it in a ResourceFacade bound to that
 * culture.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Globalization;
using Castle.MonoRail.Framework.Resources;
using Castle.MonoRail.Framework.Descriptors;

namespace Garnoto.Resources
{
    /// Based on the resource factory in Castle MonoRail: Castle.MonoRail.Framework.Resources.DefaultResourceFactory
    /// This factory supports the neutral culture.
    public class ResourceFactory : IResourceFactory
    {
        public IResource Create(ResourceDescriptor descriptor, Assembly appAssembly)
        {
            var assembly = ResolveAssembly(descriptor.AssemblyName, appAssembly);
            var culture = ResolveCulture(descriptor.CultureName);

            var manager = new ResourceManager(descriptor.ResourceName, assembly, descriptor.ResourceType);
            return new ResourceFacade(manager, culture);
        }

        private static CultureInfo ResolveCulture(String name)
        {
            // The exact name "neutral" maps to the invariant culture and null means the current UI
            // culture. Other names go through CreateSpecificCulture, so "en" becomes en-US.
            if ("neutral".Equals(name))
                return CultureInfo.InvariantCulture;

            return name != null ? CultureInfo.CreateSpecificCulture(name) : CultureInfo.CurrentUICulture;
        }

        private static Assembly ResolveAssembly(String name, Assembly assembly)
        {
            // No assembly name uses the application assembly; otherwise the named assembly is
            // loaded.
            if (name == null) return assembly;
            return Assembly.Load(name);
        }
    }
}
