/*
 * Looks up localized text for views, trying a device-specific key before the plain one. Each key
 * passes through resource sets in a fixed order: form-specific custom, custom, per-host, then
 * default. The device name comes from the property bag filled by DeviceDetectFilter, and the form
 * short name comes from the session.
 */
using System.Collections.Generic;
using Brevity;
using Castle.MonoRail.Framework;
using Castle.MonoRail.Framework.Helpers;
using Castle.MonoRail.Framework.Resources;
using Garnoto.Common;
using Garnoto.Models;
using System.Threading;
using eDocument.Core.Resources;
using eDocument.Core.Services.Service;

namespace Garnoto.Helpers
{
    public class ResHelper : AbstractHelper
    {
        private readonly ResourceManager _resourceManager;
        private readonly ResourceManager _customResourceManager;
        /// <summary>
        /// One ResourceManager per host name, created on first use and kept for the life of this
        /// helper instance.
        /// </summary>
        private readonly Dictionary<string, ResourceManager> _hostResourceManagers;

        public ResHelper() : base()
        {
            _customResourceManager = new ResourceManager(@"Custom");
            _resourceManager = new ResourceManager(@"Resource");
            _hostResourceManagers = new Dictionary<string, ResourceManager>();
        }

        public ResHelper(IEngineContext engineContext) : base(engineContext)
        {
            _customResourceManager = new ResourceManager(@"Custom");
            _resourceManager = new ResourceManager(@"Resource");
            _hostResourceManagers = new Dictionary<string, ResourceManager>();
        }

        public string Get(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var deviceName = ControllerContext.PropertyBag["DeviceName"] as string;

            // Device specfic
            if (!string.IsNullOrEmpty(deviceName))
            {
                // Example: key "Title" with device "Small" tries "TitleSmall" first and falls back
                // to "Title" when that is empty.
                var val = GetResourceValue(text + deviceName);
                if (!string.IsNullOrEmpty(val)) return val;
            }

            return GetResourceValue(text);
        }

        public string Get(string text, string fallback)
        {
            var value = Get(text);
            // Null and empty both count as missing, so an empty key also returns the fallback.
            if (!string.IsNullOrEmpty(value)) return value;
            return fallback;
        }

        private string GetResourceValue(string resourceKey)
        {
            var serverName = CurrentContext.Request.Uri.Host;

            ResourceManager hostResourceManager = null;
            if (!string.IsNullOrEmpty(serverName))
            {
                serverName = serverName.Remove("lab.");
                if (!_hostResourceManagers.ContainsKey(serverName))
                {
                    _hostResourceManagers.Add(serverName, new ResourceManager(serverName));
                }

                hostResourceManager = _hostResourceManagers[serverName];
            }

            // Lookup order: custom key prefixed with the form's short name, plain custom key, host
            // resources, then default resources; the first non-empty value wins.
            string result;
            var shortName = SessionVariables.Shortname;
            if (!string.IsNullOrEmpty(shortName))
            {
                // Example: short name "ABC" with key "Title" looks up "{ABC}Title" in the custom
                // resources.
                var key = "{" + shortName + "}";
                var fullKey = string.Format("{0}{1}", key, resourceKey);
                result = _customResourceManager.Get(fullKey);
                if (!string.IsNullOrEmpty(result)) return result;
            }
            result = _customResourceManager.Get(resourceKey);
            if (!string.IsNullOrEmpty(result)) return result;

            // Without a host name the host step is skipped while result still holds the empty
            // custom value, so the default resources answer.
            if (hostResourceManager != null) result = hostResourceManager.Get(resourceKey);
            if (!string.IsNullOrEmpty(result)) return result;
            return _resourceManager.Get(resourceKey);
        }

        public string GetValidationMessage(string name)
        {
            // Uses the thread's UI culture, which CultureFilter sets per request.
            return ValidationMessages.ResourceManager.GetString(name, Thread.CurrentThread.CurrentUICulture);
        }

    }
}
