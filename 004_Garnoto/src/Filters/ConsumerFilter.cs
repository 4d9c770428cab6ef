/*
 * Resolves the consumer named by the "consumer" route parameter and publishes it, with related
 * flags, to the property bag for views and later filters. A missing or empty parameter throws. A
 * failed core-service lookup redirects and stops the action. On success the filter stores the
 * consumer and tracks the session's consumer username to flag a switch. It also fills a default
 * Vpn image and sets ResponsiveSupport.
 */
using log4net;
using System;
using System.IO;
using System.Web;

namespace Garnoto.Filters
{
    using Castle.MonoRail.Framework;

    using Brevity;

    using Exceptions;

    using eDocument.Core.Services.Service;

    using Models;

    using System.Linq;

    using Common;
    using eDocument.Core.Services;

    using Controllers;

    using ICoreService = eDocument.Core.Services.Service.ICoreService;

    public class ConsumerFilter : IFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConsumerFilter).FullName);
        private readonly ICoreService _service;

	    /// <summary>
	    /// Null until the first request, then holds whether Custom\Custom.css existed at that
	    /// moment, so the file is checked once per application domain and shared by all instances.
	    /// </summary>
	    private static bool? _hasCustomCss;

        public ConsumerFilter(ICoreService service)
        {
            _service = service;
        }

        public ConsumerFilter()
        {
            _service = new Service();
        }

        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            if (Global.IsProd(context.Request)) controllerContext.PropertyBag["isProd"] = true;

            if (!_hasCustomCss.HasValue) _hasCustomCss = File.Exists(AppDomain.CurrentDomain.BaseDirectory.EnsureTrailing(@"\") + @"Custom\Custom.css");
            controllerContext.PropertyBag["customCss"] = _hasCustomCss;

            // Every request through this filter must carry a consumer route parameter; a missing
            // or empty one throws. The rescue of a route without one (/difi/signering, /<file>.aspx)
            // shows its error page for the default consumer.
            if (controller is RescueController && !context.CurrentControllerContext.CustomActionParameters.ContainsKey("consumer")) context.CurrentControllerContext.CustomActionParameters["consumer"] = CoreService.Default.GetConsumerContext().ConsumerContext.Consumer.Username;
            if (!context.CurrentControllerContext.CustomActionParameters.ContainsKey("consumer")) throw new KomException("err2");

            // A non-string parameter value becomes null through the as-cast and fails the next
            // check just like a missing one.
            var consumerUsername = context.CurrentControllerContext.CustomActionParameters["consumer"] as string;
            if (string.IsNullOrEmpty(consumerUsername)) throw new KomException("err2");

            var response = _service.GetConsumerContext(consumerUsername);
            if (!response.IsSuccess)
            {
                string redirectUrl;
                // Error code "EDOCSERVER-38" sends the user to <app>/<consumer>/ukjent, and any
                // other failure to <app>/<consumer>/utilgjengelig. The exception goes to
                // RescueController.CreateJiraIssue before the redirect, and returning false stops
                // the action.
                if (response.ErrorCode == "EDOCSERVER-38")
                    redirectUrl = string.Format("{0}/{1}/ukjent", context.ApplicationPath, consumerUsername);
                else
                    redirectUrl = string.Format("{0}/{1}/utilgjengelig", context.ApplicationPath, consumerUsername);
                RescueController.CreateJiraIssue(new CoreServiceException(response) { RedirectToUrl = redirectUrl });
                context.Response.RedirectToUrl(redirectUrl);
                return false;
            }
            
            context.CurrentControllerContext.PropertyBag["consumer"] = response.ConsumerContext.Consumer;
            controllerContext.PropertyBag["consumer"] = response.ConsumerContext.Consumer;

            // Compared case-insensitively. For example, session "abc" with route consumer "xyz"
            // keeps "abc" and sets IsConsumerChange. Session "ABC" with response "abc" stores
            // "abc".
            if (!string.IsNullOrEmpty(SessionVariables.ConsumerUsername) &&
                !SessionVariables.ConsumerUsername.Equals(response.ConsumerContext.Consumer.Username, StringComparison.CurrentCultureIgnoreCase))
            {
                Log.DebugFormat("IsConsumerChange in ConsumerFilter. SessionVariables.ConsumerUsername: {0}, response.ConsumerContext.Consumer.Username: {1}", SessionVariables.ConsumerUsername, response.ConsumerContext.Consumer.Username);
                controllerContext.PropertyBag["IsConsumerChange"] = true;
            }
            else
                SessionVariables.ConsumerUsername = response.ConsumerContext.Consumer.Username;

            // An empty Vpn is replaced on the returned consumer object with the application's
            // kommune.gif path.
            if (string.IsNullOrEmpty(response.ConsumerContext.Consumer.Vpn)) response.ConsumerContext.Consumer.Vpn = context.ApplicationPath + "/Content/Img/kommune.gif";

            controllerContext.PropertyBag["ResponsiveSupport"] = KundeHarTilgangPåResponsivtDesign(response.ConsumerContext.Consumer);

            return true;
        }

        /// <summary>
        /// True only when the consumer exists and its AdditionalModules text contains
        /// "Kommune24-7.ResponsivtDesign" as a substring.
        /// </summary>
        private bool KundeHarTilgangPåResponsivtDesign(Consumer consumer)
        {
            return consumer != null &&
                   !string.IsNullOrEmpty(consumer.AdditionalModules) &&
                   consumer.AdditionalModules.Contains("Kommune24-7.ResponsivtDesign");
        }
    }
}
