/*
 * Base class for the viewer's view components. It exposes the ViewerContext read from the property
 * bag and wraps bag writes so that keys given non-null values can later be removed together. It
 * also offers conditional section rendering and buffered view rendering.
 */
using System;
using System.Collections.Generic;
using Castle.MonoRail.Framework;
using eDocument.Viewer.Model.Context;
using log4net;
using eDocument.Core.Services.Service;

namespace Garnoto.Components
{
    public abstract class ViewerComponent : ViewComponent
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ViewerComponent).FullName);

        private ViewerContext _viewerContext;
        public ViewerContext ViewerContext
        {
            // Read from the bag on first access and cached; a missing entry gives null and is
            // looked up again on the next access.
            get
            {
                if (_viewerContext == null)
                    _viewerContext = PropertyBag["viewerContext"] as ViewerContext;

                return _viewerContext;
            }
        }

        /// <summary>
        /// Keys set with non-null values; Unset() removes each of them from the bag and forgets
        /// them.
        /// </summary>
        private readonly HashSet<string> _keys = new HashSet<string>();
        protected void Unset()
        {
            foreach (var key in _keys)
                PropertyBag.Remove(key);
            _keys.Clear();
        }

        protected void Set(string key, object value)
        {
            Log.DebugFormat("ViewerComponent, key: {0}, value: {1}", key, value);
            PropertyBag[key] = value;
            if (value != null)
                _keys.Add(key);
        }

        protected void Set(string key)
        {
            Set(key, true);
        }

        /// <summary>
        /// Stores null under the key instead of removing it; a key recorded earlier stays tracked
        /// for Unset().
        /// </summary>
        protected void Unset(string key)
        {
            Set(key, null);
        }

        protected void Set(string key, object value, bool setOnlyIfNew)
        {
            if (setOnlyIfNew && PropertyBag.Contains(key))
                return;
            Set(key, value);
        }

        /// <summary>
        /// false is stored as null, so views see either true or nothing.
        /// </summary>
        protected void Set(string key, bool value)
        {
            if (value)
                Set(key, (object)true);
            else
                Set(key, null);
        }

        /// <summary>
        /// Renders the section only when the view defines it.
        /// </summary>
        protected void RenderSectionIfExists(string sectionName)
        {
            if (HasSection(sectionName))
                RenderSection(sectionName);
        }

        /// <summary>
        /// Renders the view into a string buffer and emits the result through RenderText.
        /// </summary>
        protected void RenderViewNow(string viewName)
        {
            var sb = new System.Text.StringBuilder();
            var writer = new System.IO.StringWriter(sb);
            RenderView(viewName, writer);
            writer.Flush();
            RenderText(sb.ToString());
        }
    }
}
