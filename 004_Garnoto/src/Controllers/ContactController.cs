/*
 * Looks up the consumer context for the consumer named in the URL and renders the shared
 * contact-info view with that consumer in the PropertyBag. The device filter's ExecutionOrder of
 * 100 makes it run after all the lower-numbered base filters.
 */
using System;
using System.Linq;
using Castle.MonoRail.Framework;
using Garnoto.Filters;
using eDocument.Core;
using Garnoto.Helpers;
using CoreService = eDocument.Core.Services;

namespace Garnoto.Controllers
{
    /// <summary>
    /// Shows the contact information of the consumer the URL names (PropertyBag "SubmittedConsumer")
    /// </summary>
    [Helper(typeof(DeviceHelper))]
    [Filter(ExecuteWhen.BeforeAction | ExecuteWhen.AfterAction, typeof(DeviceDetectFilter), ExecutionOrder = 100)]
    public class ContactController : Controller
    {
        public void Index(string consumer)
        {
            var consumerContextResponse = CoreService.CoreService.Default.GetConsumerContext(consumer);
            PropertyBag["SubmittedConsumer"] = consumerContextResponse.ConsumerContext.Consumer;
            RenderView("/Shared/contactinfo");
        }
    }
}
