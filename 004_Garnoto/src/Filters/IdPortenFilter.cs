/*
 * When the "idporten" query parameter asks for a higher authentication level than the session
 * holds, calls Manager.Instance.Authenticate with a return URL and stops the action. Otherwise the
 * request continues.
 */
using log4net;
using System;
using System.Configuration;
using SSP.MinID;

namespace Garnoto.Filters
{
    using Castle.MonoRail.Framework;

    using Brevity;

    public class IdPortenFilter : IFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IdPortenFilter).FullName);
        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            var value = context.Request.QueryString["idporten"];

            if (!string.IsNullOrEmpty(value))
            {
                var level = value.ToInt();
                // Clamped to 3..4, so "2" becomes 3 and "7" becomes 4.
                if (level < 3) level = 3;
                else if (level > 4) level = 4;

                int? currLevel = null;
                if (context.Session.Contains("idportensecuritylevel"))
                    currLevel = (int)context.Session["idportensecuritylevel"];

                // Example: session level 4 with requested 3 passes through. Session 3 with
                // requested 4, or no stored level, triggers authentication.
                if (currLevel == null || currLevel < level)
                {
                    // The configured Garnoto.IdPortenReturnHost takes precedence over the request
                    // host. The scheme and the request's Url are kept.
                    var returnHost = ConfigurationManager.AppSettings.Get("Garnoto.IdPortenReturnHost");
                    if (string.IsNullOrEmpty(returnHost))
                        returnHost = context.Request.Uri.Host;

                    var returnUrl = new Uri(context.Request.Uri.Scheme + "://" + returnHost + context.Request.Url);

                    Log.DebugFormat("ReturnUrl ID-porten: {0}", returnUrl);
                    var consumerUsername = controllerContext.CustomActionParameters["consumer"] as string;

                    Log.DebugFormat("Context.Request.Uri.Host: {0}", context.Request.Uri.Host);

                    // Only preprod and prod pass "ssp" plus the consumer route parameter as the
                    // third argument.
                    if (Global.IsPreprodOrProd(context.Request))
                        Manager.Instance.Authenticate(returnUrl, level, "ssp" + consumerUsername, null);
                    else
                        Manager.Instance.Authenticate(returnUrl, level, null, null);
                    return false;
                }
            }

            return true;
        }
    }
}
