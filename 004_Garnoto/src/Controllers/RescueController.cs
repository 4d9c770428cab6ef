/*
 * Acts as the site-wide exception handler through IRescueController, rendering error pages and
 * opening issue-tracker entries. Rescue first clears viewer session state and the request trace.
 * It drops the layout for ajax calls. Then it branches: a KomException may redirect or show a
 * friendly error with its own status code, and any other exception becomes err0 on the exception
 * view. CreateJiraIssue is also called from other controllers. It returns the issue key, or null
 * when the tracker is not configured or creation fails. SetErrorProperties supplies the values
 * both error views share.
 */
using System;
using System.Configuration;
using System.Net;
using System.Web;
using Garnoto.Exceptions;
using Garnoto.Filters;
using Garnoto.Resources;
using Logira;
using Castle.MonoRail.Framework;
using log4net;
using log4net.Core;

namespace Garnoto.Controllers
{
    /// <summary>
    /// Culture, version and consumer filters run before the action in that order (0, 1, 2), because
    /// error pages need culture and consumer data; device detection runs on every request.
    /// </summary>
    [Layout("default"),
     Resource("res", "Garnoto.Resources.Resource"), 
     Resource("errors", "Garnoto.Resources.Errors"), 
     Helper(typeof(Helpers.ResHelper)), 
     Helper(typeof(Helpers.HtmlHelper)),
     Filter(ExecuteWhen.BeforeAction, typeof(CultureFilter), ExecutionOrder = 0), 
     Filter(ExecuteWhen.BeforeAction, typeof(VersionFilter), ExecutionOrder = 1),
     Filter(ExecuteWhen.BeforeAction, typeof(ConsumerFilter), ExecutionOrder = 2),
     Filter(ExecuteWhen.Always, typeof(DeviceDetectFilter), ExecutionOrder = 100)
        ]
    public class RescueController : SmartDispatcherController, IRescueController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RescueController).FullName);

        public void Rescue(Exception exception, IController controller, IControllerContext controllerContext)
        {
            // Remove any left over attachment streams from ViewerFilter (if those are doing server processing)
            ViewerFilter.RemoveSessionVariables();
            TraceFilter.ResetTrace(Context);

            // If an ajax-request, the layout is not supposed to be rendered
            if (Controller.IsAjax(Request.Headers["X-Requested-With"])) CancelLayout();

            // If it's one of our own exceptions, we're allowed to build nicer error messages. 
            var komException = exception as KomException;
            if (komException != null)
            {
                // A redirect URL on the exception takes priority over every other handling; no
                // issue is created and no error view is rendered.
                if (!string.IsNullOrEmpty(komException.RedirectToUrl))
                {
                    RedirectToUrl(komException.RedirectToUrl);
                }
                else
                {
                    // An issue is created only when the exception asks for one, and its key
                    // becomes the reference shown to the user.
                    if (komException.CreateJiraIssue) komException.ErrorReference = CreateJiraIssue(komException);

                    // Show a "friendly" error page
                    if (komException.HttpStatusCode.HasValue) Response.StatusCode = (int)komException.HttpStatusCode;
                    SetErrorProperties(komException);
                    RenderView("/Rescues/Error");
                }
            }
            else
            {
                // This shouldn't happen in production. 
                var jiraIssue = CreateJiraIssue(exception);
                // Foreign exceptions are wrapped as err0 with the issue key attached so the same
                // error properties can be set.
                SetErrorProperties(new KomException("err0", exception) {ErrorReference = jiraIssue});
                RenderView("/Rescues/Exception");
            }
        }

        internal static string CreateJiraIssue(Exception exception)
        {
            // Without tracker configuration the method logs at debug level and returns null, so
            // callers must accept a null reference.
            if (!Jira.IsConfigured)
            {
                Log.DebugFormat("Jira.IsConfigured == false. Skipping issue creation.");
                return null;
            }

            var context = Castle.MonoRail.Framework.EngineContextLocator.Instance.LocateCurrentContext();

            try
            {
                var projectKey = ConfigurationManager.AppSettings.Get("Garnoto.Jira.ProjectKey");

                var referrer = "no context";
                var userAgent = "no useragent";

                // Referrer comes from the trace filter when a MonoRail context exists. Otherwise
                // it comes from the raw HTTP request, and it stays "no context" when neither is
                // available.
                if (context != null)
                {
                    referrer = TraceFilter.GetReferrer();
                }
                else if (HttpContext.Current != null)
                {
                    if (HttpContext.Current.Request.UrlReferrer != null)
                        referrer = HttpContext.Current.Request.UrlReferrer.OriginalString;
                    else
                        referrer = "no referer";
                }

                if (HttpContext.Current != null && !string.IsNullOrEmpty(HttpContext.Current.Request.UserAgent))
                    userAgent = HttpContext.Current.Request.UserAgent;

                // Description lines collect URL, referrer, user agent, the exception and the
                // request trace. The trace is available only with a MonoRail context.
                Issue issue = new IssueBuilder()
                    .Project(projectKey)
                    .Summary(exception.Message)
                    .Description("URL: " + (HttpContext.Current != null ? HttpContext.Current.Request.RawUrl : "no context"))
                    .Description("Referrer: " + referrer)
                    .Description("UserAgent: " + userAgent)
                    .Description(exception)
                    .Description(new NoFormatMacro { Title = "Trace", Contents = context != null ? TraceFilter.GetTrace(context) : "no context" })
                    .Environment()
                    .FromClient(null)
                    .AffectsVersion()
                    .AssemblyInformationalVersion()
                    .Create();

                return issue.Key;
            }
            catch (Exception ex)
            {
                // Creation errors are logged and swallowed, so error handling never fails because
                // the tracker is unreachable.
                Log.Error("Failed to create JIRA issue.", ex);
                return null;
            }
        }

        /// <summary>
        /// Logs a message to log4net under the current controller's type (RescueController when there is none).
        /// </summary>        
        internal static void LogMessage(string message, Exception exception)
        {
            Type callerType = typeof(RescueController);
            IEngineContext context = Castle.MonoRail.Framework.EngineContextLocator.Instance.LocateCurrentContext();
            if (context != null && context.CurrentController != null)
            {
                // The active controller's type replaces the default, so log entries appear under
                // that controller's logger name.
                callerType = context.CurrentController.GetType();
            }
            // Have to call log4net Log wrapper logger object, otherwise the namespace of this class would be misleading in the log.
            Log.Logger.Log(callerType, Level.Error, message, exception);
        }

        private void SetErrorProperties(KomException komException)
        {
            PropertyBag["errorcode"] = komException.ErrorCode;
            PropertyBag["errormessage"] = komException.Message;
            PropertyBag["issue"] = komException.ErrorReference;
            PropertyBag["time"] = DateTime.Now;
            // Full site root is prefixed to the request URL for the error page's link.
            PropertyBag["url"] = Controller.GetFullSiteRoot(Context, false) + Request.Url;
            PropertyBag["referrer"] = TraceFilter.GetReferrer();
        }
    }
}
