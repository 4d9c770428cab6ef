// Stand-in for Castle MonoRail (Castle.MonoRail.Framework): engine and controller contexts over System.Web's request, response and session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using Castle.MonoRail.Framework.Routing;
using Castle.MonoRail.Framework.Views.NVelocity;

namespace Castle.MonoRail.Framework
{
    internal class ControllerContext : IControllerContext
    {
        public ControllerContext(string name, string action)
        {
            Name = name;
            Action = action;
        }

        public string Name { get; }
        public string Action { get; set; }
        public string SelectedViewName { get; set; }
        public string[] LayoutNames { get; set; }
        public IDictionary<string, object> CustomActionParameters { get; set; } = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        public IDictionary PropertyBag { get; set; } = new HybridDictionary(true);
        public RouteMatch RouteMatch { get; set; }
        /// <summary>Helper instances by their type name ("ResHelper"), handed to the views.</summary>
        public IDictionary Helpers { get; } = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    }

    internal class EngineContext : IEngineContext
    {
        internal const string FlashSessionKey = "castle.monorail.flash";

        public EngineContext(HttpContext http, VelocityEngine views)
        {
            Http = http;
            Views = views;
            Request = new RequestAdapter(http.Request);
            Response = new ResponseAdapter(http.Response);
            HttpSessionState session = null;
            try { session = http.Session; } catch (Exception) { }
            Session = new SessionAdapter(session);
            Flash = new Flash(Session[FlashSessionKey] as IDictionary);
            ApplicationPath = AppPath(http);
        }

        public HttpContext Http { get; }
        public VelocityEngine Views { get; }
        public IRequest Request { get; }
        public IResponse Response { get; }
        public IDictionary Session { get; set; }
        public Flash Flash { get; set; }
        public IDictionary Items { get { return Http.Items; } }
        public string ApplicationPath { get; }
        public IController CurrentController { get; set; }
        public IControllerContext CurrentControllerContext { get; set; }

        public IPrincipal CurrentUser
        {
            get { return Http.User; }
            set { Http.User = value; }
        }

        /// <summary>Hands what the Flash got during this request to the next request (through the session).</summary>
        public void SaveFlash()
        {
            var next = Flash.ForNextRequest();
            if (next.Count > 0) Session[FlashSessionKey] = next;
            else Session.Remove(FlashSessionKey);
        }

        /// <summary>The application's virtual path without a trailing slash: "" for a site at the root.</summary>
        internal static string AppPath(HttpContext http)
        {
            string path = null;
            try { path = HttpRuntime.AppDomainAppVirtualPath; } catch (Exception) { }
            if (path == null)
                try { path = http.Request.ApplicationPath; } catch (Exception) { }
            return (path ?? "").TrimEnd('/');
        }
    }

    internal class RequestAdapter : IRequest
    {
        private readonly HttpRequest _request;

        public RequestAdapter(HttpRequest request) { _request = request; }

        public NameValueCollection QueryString { get { return _request.QueryString; } }
        public NameValueCollection Form { get { return _request.Form; } }
        public NameValueCollection Params { get { return _request.Params; } }
        public NameValueCollection Headers { get { return _request.Headers; } }
        public Uri Uri { get { return _request.Url; } }
        public string Url { get { return _request.RawUrl; } }
        public string UrlReferrer { get { return _request.Headers["Referer"]; } }
        public string UserAgent { get { return _request.UserAgent; } }
        public string[] UserLanguages { get { return _request.UserLanguages; } }

        public string ReadCookie(string name)
        {
            var cookie = _request.Cookies[name];
            return cookie != null ? cookie.Value : null;
        }
    }

    internal class ResponseAdapter : IResponse
    {
        private readonly HttpResponse _response;

        public ResponseAdapter(HttpResponse response) { _response = response; }

        public string ContentType { get { return _response.ContentType; } set { _response.ContentType = value; } }
        public int StatusCode { get { return _response.StatusCode; } set { _response.StatusCode = value; } }
        public Stream OutputStream { get { return _response.OutputStream; } }
        public TextWriter Output { get { return _response.Output; } }
        public bool WasRedirected { get; private set; }

        public void AppendHeader(string name, string value) { _response.AppendHeader(name, value); }
        public void BinaryWrite(byte[] buffer) { _response.BinaryWrite(buffer); }
        public void Write(string s) { _response.Write(s); }
        public void Clear() { _response.Clear(); }

        public void RedirectToUrl(string url) { RedirectToUrl(url, false); }

        /// <summary>Never ends the request with an exception; with endProcess the rest of the pipeline is skipped.</summary>
        public void RedirectToUrl(string url, bool endProcess)
        {
            WasRedirected = true;
            _response.Redirect(url, false);
            if (endProcess && HttpContext.Current != null && HttpContext.Current.ApplicationInstance != null)
                HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
    }

    /// <summary>
    /// The session as an IDictionary: case-insensitive keys, and Contains is false for a key holding null.
    /// Without an ASP.NET session (tests) it keeps the values in a private table.
    /// </summary>
    internal class SessionAdapter : IDictionary
    {
        private readonly HttpSessionState _session;
        private readonly Hashtable _local = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        public SessionAdapter(HttpSessionState session) { _session = session; }

        public object this[object key]
        {
            get { return _session != null ? _session[(string)key] : _local[key]; }
            set { if (_session != null) _session[(string)key] = value; else _local[key] = value; }
        }

        public bool Contains(object key) { return this[key] != null; }
        public void Add(object key, object value) { this[key] = value; }
        public void Remove(object key) { if (_session != null) _session.Remove((string)key); else _local.Remove(key); }
        public void Clear() { if (_session != null) _session.Clear(); else _local.Clear(); }
        public int Count { get { return _session != null ? _session.Count : _local.Count; } }
        public ICollection Keys { get { return Snapshot().Keys; } }
        public ICollection Values { get { return Snapshot().Values; } }
        public bool IsReadOnly { get { return false; } }
        public bool IsFixedSize { get { return false; } }
        public object SyncRoot { get { return this; } }
        public bool IsSynchronized { get { return false; } }
        public void CopyTo(Array array, int index) { Snapshot().CopyTo(array, index); }
        public IDictionaryEnumerator GetEnumerator() { return Snapshot().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private Hashtable Snapshot()
        {
            if (_session == null) return new Hashtable(_local, StringComparer.InvariantCultureIgnoreCase);
            var copy = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            foreach (string key in _session.Keys) copy[key] = _session[key];
            return copy;
        }
    }
}
