/*
 * Renders the shared privacy page with the full site root and the consumer username taken from
 * session.
 */
using System;
using Castle.MonoRail.Framework;
using Garnoto.Exceptions;
using Garnoto.Filters;
using Garnoto.Models;
using Garnoto.Common;
using eDocument.Core.Services;

namespace Garnoto.Controllers
{
    [Filter(ExecuteWhen.Always, typeof(DeviceDetectFilter), ExecutionOrder = 100)]
    public class PrivacyController : Controller
    {
        public void Index()
        {
            PropertyBag["fullsiteroot"] = GetFullSiteRoot(Context);
            PropertyBag["ConsumerUserName"] = SessionVariables.ConsumerUsername;
            RenderView("/Shared/privacy");
        }
    }
}
