using System;
using System.Web;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Diagnostics.CodeAnalysis;
using Brevity;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using eDocument.Core.Services.Service;

namespace Garnoto.Common
{
    // implementation that can load resource files that are not embedded.
    public class ResourceManager
    {
        private readonly Dictionary<CultureInfo, ResourceSet> _resources;
        private readonly bool _hasCheckedForFiles;

        public ResourceManager(string resourceBaseName)
        {
            // The field is always false in a new instance, so this never returns early.
            if (_hasCheckedForFiles)
                return;

            string[] filePaths = null;

            string cacheKey = string.Format("ResourceFiles({0})", resourceBaseName);
            // The file list is cached per base name in the ASP.NET cache; outside a request the
            // disk is scanned each time.
            if (HttpContext.Current != null)
                filePaths = (string[])HttpContext.Current.Cache[cacheKey];

            // An empty cached list counts as a miss, so the disk is searched again.
            if (filePaths == null || filePaths.Length == 0)
            {
                filePaths =
                    Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory.EnsureTrailing(@"\"),
                                       string.Format("{0}*.resx", resourceBaseName), SearchOption.AllDirectories);

                if (HttpContext.Current != null)
                    HttpContext.Current.Cache[cacheKey] = filePaths;
            }

            _hasCheckedForFiles = true;

            // With no files, _resources stays null and every lookup returns null.
            if (filePaths.Length == 0)
                return;

            _resources = new Dictionary<CultureInfo, ResourceSet>();

            foreach (var resourcePath in filePaths)
            {
                // Files named "<base>.<culture>.resx" get that culture. A file with no culture
                // part, or any other name that still matched the search, is stored as the
                // invariant culture.
                var regex = new Regex(
                    "^" + resourceBaseName + @"\.(?<culture>[^\.]+)\.resx$",
                    RegexOptions.IgnoreCase);
                var fileName = Path.GetFileName(resourcePath);
                var match = regex.Matches(fileName).GetEnumerator();

                var rsrcSet = new ResXResourceSet(resourcePath);
                var cultureInfo = CultureInfo.InvariantCulture;
                if (match.MoveNext() && match.Current != null)
                {
                    // An unknown culture name makes the CultureInfo constructor throw and stops
                    // the load.
                    cultureInfo = new CultureInfo(((Match)match.Current).Result("${culture}"));
                }

                // When several files map to the same culture, the last one wins.
                _resources[cultureInfo] = rsrcSet;
            }
        }

        /// <summary>
        /// Gets a specified resource from the resourceManager.
        /// 
        /// THe method uses the current culture.
        /// 
        /// If the specified resource is not found in the current culture, the culture parant is used to find the resource.
        /// If the specified resource is not found in the invariant culture, null is returned.
        /// </summary>
        /// <param name="key">The key that represents the resource.</param>
        /// <param name="fallbackKeys">Alternative resource keys to search for, if the primary one does not exist.</param>
        /// <returns>A string if the key exists, null otherwise.</returns>
        public string Get(string key, params string[] fallbackKeys)
        {
            return Get(key, Thread.CurrentThread.CurrentUICulture, fallbackKeys);
        }

        /// <summary>
        /// Gets a specified resource from the resourceManager.
        /// 
        /// If the specified resource is not found in the current culture, the culture parant is used to find the resource.
        /// If the specified resource is not found in the invariant culture, null is returned.
        /// </summary>
        /// <param name="key">The key that represents the resource.</param>
        /// <param name="culture">The target culture of the resource.</param>
        /// <param name="fallbackKeys">Alternative resource keys to search for, if the primary one does not exist.</param>
        /// <returns>A string if the key exists, null otherwise.</returns>
        private string Get(string key, CultureInfo culture, params string[] fallbackKeys)
        {
            if (_resources == null) return null;


            if (_resources.ContainsKey(culture))
            {
                // Fallback keys are tried only within the same culture before moving to the parent
                // culture.
                var value = _resources[culture].GetString(key);

                // if we found an empty string, check the fallbackkeys
                if (string.IsNullOrEmpty(value) && fallbackKeys != null && fallbackKeys.Length > 0)
                {
                    var keyEnum = fallbackKeys.GetEnumerator();

                    while (string.IsNullOrEmpty(value) && keyEnum.MoveNext())
                        value = _resources[culture].GetString((string)keyEnum.Current);
                }

                // The invariant culture ends the recursion; a hit in any culture returns at once.
                if (culture == CultureInfo.InvariantCulture || !string.IsNullOrEmpty(value))
                    return value;

                // Example: "nb-NO" misses, then "nb", then invariant.
                return Get(key, culture.Parent, fallbackKeys);
            }

            if (culture != CultureInfo.InvariantCulture)
                return Get(key, culture.Parent, fallbackKeys);

            if (_resources.ContainsKey(CultureInfo.InvariantCulture))
                return Get(key, CultureInfo.InvariantCulture, fallbackKeys);

            return null;
        }

    }

    /// <summary>
    /// Saves every key and value on creation and writes them back on dispose, after the base class
    /// has removed the keys it set.
    /// </summary>
    public class ScopedPropertyBag : DisposablePropertyBag
    {
        private readonly IDictionary _propertyBag;
        private readonly IDictionary _state;

        public ScopedPropertyBag(IDictionary propertyBag)
            : base(propertyBag)
        {
            _propertyBag = propertyBag;
            _state = new Dictionary<string, object>();

            foreach (var key in _propertyBag.Keys)
            {
                _state.Add(key, _propertyBag[key]);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            foreach (var key in _state.Keys)
            {
                // Keys added during the scope are removed by the base class, and keys that existed
                // before get their earlier values back.
                _propertyBag[key] = _state[key];
            }
        }
    }

    internal static class StringModifiers
    {
        /// <summary>
        /// Example: "{Consumer.Name} – {id}" with ?id=5 becomes "Acme – 5". A query value that is
        /// missing or blank leaves its placeholder unchanged. Query values are HTML-encoded, but
        /// the consumer name is not.
        /// </summary>
        internal static string ModifySectionCaption(string caption, Consumer consumer)
        {
            var blocks = GetBlocks(caption);
            if (blocks != null && blocks.Count > 0)
            {
                foreach (var block in blocks)
                {
                    if (block == "Consumer.Name" && consumer != null)
                    {
                        caption = caption.Replace("{" + block + "}", consumer.Name);
                    }
                    else
                    {
                        // Needs a current HTTP request for any placeholder other than the consumer
                        // name.
                        var value = HttpContext.Current.Request.QueryString[block];
                        if (value != null && value.Trim().Length > 0)
                            caption = caption.Replace("{" + block + "}", HttpUtility.HtmlEncode(value));
                    }
                }
            }
            return caption;
        }

        private static System.Collections.Specialized.StringCollection GetBlocks(string caption)
        {
            var result = new System.Collections.Specialized.StringCollection();

            var blockStart = caption.IndexOf("{", System.StringComparison.Ordinal);
            while (blockStart != -1)
            {
                var blockEnd = caption.IndexOf("}", blockStart, System.StringComparison.Ordinal);
                if (blockEnd != -1)
                {
                    var fieldname = caption.Substring(blockStart + 1, blockEnd - blockStart - 1);
                    result.Add(fieldname);
                    // The search continues from the last "{", so "{a{b}" yields "a{b" and then
                    // "b".
                    blockStart = caption.IndexOf("{", blockStart + 1, System.StringComparison.Ordinal);
                }
                else
                {
                    break;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Removes every key it set with a non-null value when disposed; setting null stores null but
    /// is not tracked.
    /// </summary>
    public class DisposablePropertyBag : IDisposable
    {
        private readonly IDictionary _propertyBag;
        private readonly HashSet<string> _keys = new HashSet<string>();

        public DisposablePropertyBag(IDictionary propertyBag)
        {
            _propertyBag = propertyBag;
        }

        public virtual void Dispose()
        {
            foreach (var key in _keys)
                _propertyBag.Remove(key);
            _keys.Clear();
        }

        public void Set(string key, object value)
        {
            _propertyBag[key] = value;
            if (value != null)
                _keys.Add(key);
        }

        public void Set(string key)
        {
            Set(key, true);
        }

        public void Unset(string key)
        {
            Set(key, null);
        }

        public void Set(string key, object value, bool setOnlyIfNew)
        {
            // With setOnlyIfNew, an existing key, even one holding null, is left unchanged.
            if (setOnlyIfNew && _propertyBag.Contains(key))
                return;
            Set(key, value);
        }

        public void Set(string key, bool value)
        {
            // False is stored as null, so views test these flags by presence instead of by value.
            if (value)
                Set(key, (object)true);
            else
                Set(key, null);
        }
    }
}
