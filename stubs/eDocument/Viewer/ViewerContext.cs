// Stand-in for the eDocument forms engine (eDocument.Viewer): the context of a form being filled
// in (its template, document, model, position and errors), the per-session viewer state, and the
// factory the host creates contexts with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using eDocument.Controls;
using eDocument.Core;
using eDocument.Core.Model;
using eDocument.Core.Services.Service;
using eDocument.Viewer.Common;
using eDocument.Viewer.Events;
using eDocument.Viewer.Model;
using eDocument.Viewer.Model.Context;
using eDocument.Viewer.Services;
using eDocument.Viewer.Util;

namespace eDocument.Viewer.Model.Context
{
    /// <summary>What executables run with inside the viewer.</summary>
    public class ViewerExecutionContext : IExecutionContext
    {
        public int? SecurityLevel { get; set; }

        public object Container { get; set; }

        public object Consumer { get; set; }

        public SubscriptionContext Subscription { get; set; }
    }

    public class ViewerContext
    {
        private static readonly Dictionary<string, object> NoSession = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _clickHelp = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _focusHelp = new Dictionary<string, string>();
        private List<ValidateResult> _validationErrors = new List<ValidateResult>();

        // The viewer's state kept in the user's session.

        /// <summary>The short name (new form) or reference number (saved form) being shown.</summary>
        public static string Id
        {
            get { return (string)Get("Id"); }
            set { Put("Id", value); }
        }

        public static int? Version
        {
            get { return (int?)Get("Version"); }
            set { Put("Version", value); }
        }

        public static string QueryString
        {
            get { return (string)Get("QueryString"); }
            set { Put("QueryString", value); }
        }

        public static ViewerMode Mode
        {
            get { return (ViewerMode?)Get("Mode") ?? ViewerMode.Unknown; }
            set { Put("Mode", value); }
        }

        public static bool IsShowingSummaryPage
        {
            get { return (bool?)Get("IsShowingSummaryPage") ?? false; }
            set { Put("IsShowingSummaryPage", value); }
        }

        public static bool HasVisitedSummaryPage
        {
            get { return (bool?)Get("HasVisitedSummaryPage") ?? false; }
            set { Put("HasVisitedSummaryPage", value); }
        }

        public ViewerMode ViewerMode { get; set; }

        /// <summary>The template version the form is built from.</summary>
        public eDocumentTemplate Template { get; set; }

        public eDocumentIterator Iterator { get; set; }

        public ICoreModel CoreModel { get; set; }

        public ConsumerContext ConsumerContext { get; set; }

        public SubscriptionContext SubscriptionContext { get; set; }

        public IExecutionContext ExecutionContext { get; set; }

        /// <summary>The ID-porten security level the user has, null when not logged in through it.</summary>
        public int? SecurityLevel { get; set; }

        /// <summary>The saved instance being shown, null for a new form.</summary>
        public Instance Instance { get; set; }

        /// <summary>The languages the form is available in.</summary>
        public List<Resource> AvailableResources { get; set; }

        public List<ValidateResult> ValidationErrors
        {
            get { return _validationErrors; }
            set { _validationErrors = value ?? new List<ValidateResult>(); }
        }

        public bool HasValidationErrors()
        {
            return ValidationErrors.Count > 0;
        }

        /// <summary>Help shown when the element is clicked, by element id.</summary>
        public IDictionary<string, string> ClickHelp
        {
            get { return _clickHelp; }
        }

        /// <summary>Help shown when the element gets focus, by element id.</summary>
        public IDictionary<string, string> FocusHelp
        {
            get { return _focusHelp; }
        }

        public void RegisterClickHelp(string id, string text)
        {
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(text)) _clickHelp[id] = text;
        }

        public void RegisterFocusHelp(string id, string text)
        {
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(text)) _focusHelp[id] = text;
        }

        public List<Resource> GetAvailableResources()
        {
            if (AvailableResources != null) return AvailableResources;
            var culture = CoreModel != null ? CoreModel.EffectiveUICulture : null;
            return culture == null ? new List<Resource>() : new List<Resource> { new Resource { CultureInfo = new CultureInfo(culture) } };
        }

        // In the session; per request where there is no session; in a plain store outside a web request.
        private static object Get(string key)
        {
            var context = HttpContext.Current;
            if (context != null) return context.Session != null ? context.Session["____viewer." + key] : context.Items["____viewer." + key];
            lock (NoSession)
            {
                object value;
                return NoSession.TryGetValue(key, out value) ? value : null;
            }
        }

        private static void Put(string key, object value)
        {
            var context = HttpContext.Current;
            if (context != null && context.Session != null) context.Session["____viewer." + key] = value;
            else if (context != null) context.Items["____viewer." + key] = value;
            else lock (NoSession) NoSession[key] = value;
        }
    }
}

namespace eDocument.Viewer
{
    /// <summary>The request the viewer makes to the core server when it opens a form.</summary>
    public class ViewerRequest
    {
        public string Referrer { get; set; }
    }

    /// <summary>Creates the context of a form for a request, calling back into the host when the form needs a login or authorization.</summary>
    public class ViewerContextFactory
    {
        public ViewerContextFactory(ViewerSettings settings, Func<RequiresHigherSecurityLevelArgs, bool> requiresHigherSecurityLevel,
            Action<AuthorizeEventArgs> requiresAuthorization, Action<ViewerContext> contextCreated, Action<ViewerRequest> configureRequest)
        {
            Settings = settings;
            RequiresHigherSecurityLevel = requiresHigherSecurityLevel;
            RequiresAuthorization = requiresAuthorization;
            ContextCreated = contextCreated;
            ConfigureRequest = configureRequest;
        }

        public ViewerSettings Settings { get; private set; }

        public Func<RequiresHigherSecurityLevelArgs, bool> RequiresHigherSecurityLevel { get; private set; }

        public Action<AuthorizeEventArgs> RequiresAuthorization { get; private set; }

        public Action<ViewerContext> ContextCreated { get; private set; }

        public Action<ViewerRequest> ConfigureRequest { get; private set; }

        /// <summary>
        /// The context of the form with the id (a short name for a new form, a reference number for a
        /// saved one); initializeCoreModel starts a fresh model rather than the session's.
        /// </summary>
        public ViewerContext Create(ViewerMode mode, bool initializeCoreModel, string userId, string onBehalfOf, ConsumerShareMode shareMode,
            CultureInfo culture, Action<IErrorInformation> raiseError, string id, int? version, Guid consumerId, string copyFromReferenceNumber,
            Uri requestUri, CopySettings copySettings, bool readOnly, int? securityLevel, Device device, IDictionary<string, string> prefillValues,
            string consumerUsername)
        {
            throw new NotImplementedException();
        }
    }
}
