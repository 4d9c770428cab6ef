/*
 * Selects device-specific views for customers with the mobile module. Before the action it finds
 * the request's device through the WURFL manager in application state. It then picks a configured
 * Device by the "device" query parameter, by the session, or by capability matching, and keeps it
 * in the session. After the action it reads that session device back and swaps in view and layout
 * files carrying the device's name when they exist.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WURFL;

namespace Garnoto.Filters
{
    using Castle.MonoRail.Framework;

    using Brevity;

    using System.IO;

    using eDocument.Core.Services;

    using eDocument.Core.Services.Service;

    public class DeviceDetectFilter : IFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DeviceDetectFilter).FullName);

        public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
        {
            // Only the before and after phases do work; the filter never stops the request.
            switch (exec)
            {
                case ExecuteWhen.BeforeAction:
                    BeforeAction(context, controllerContext);
                    break;

                case ExecuteWhen.AfterAction:
                    AfterAction(context, controllerContext);
                    break;
            }

            return true;
        }

        private void BeforeAction(IEngineContext context, IControllerContext controllerContext)
        {
            var device = controllerContext.PropertyBag["wurflDevice"] as IDevice;
            if (device == null)
            {
                // Without a WURFL manager or a device for the user agent, the method returns
                // before the module check, so a session device stored on an earlier request stays
                // in place.
                var manager = HttpContext.Current.Application["wurfl"] as IWURFLManager;
                if (manager == null) return;

                device = manager.GetDeviceForRequest(context.Request.UserAgent);
                if (device == null) return;

                if (Log.IsDebugEnabled)
                {
                    var isMobile = Convert.ToBoolean(device.GetCapability("is_wireless_device"));
                    if (isMobile)
                        Log.DebugFormat("os = '{0}', browser = '{1}'", device.GetCapability("device_os"), device.GetCapability("mobile_browser"));
                }

                controllerContext.PropertyBag["wurfldevice"] = device;
            }

            // Customers without the mobile module lose any stored device, so AfterAction keeps the
            // normal views.
            if (!KundeHarTilgangPåMobilVersjon(controllerContext))
            {
                context.Session.Remove("device");
                return;
            }

            var devices = CoreService.Default.GetDevices();

            if (devices == null || !devices.Any())
                return;

            Device mobiledevice = null;
            // The query parameter overrides the session: an empty value clears it, and a name is
            // matched case-insensitively against the configured devices. An unknown name stores
            // null.
            if (context.Request.QueryString.AllKeys.Contains("device"))
            {
                var deviceName = context.Request.QueryString.Get("device");
                if (string.IsNullOrEmpty(deviceName))
                    context.Session.Remove("device");
                else
                {
                    mobiledevice = devices.FirstOrDefault(d => string.Compare(deviceName, d.Name, StringComparison.OrdinalIgnoreCase) == 0);
                    context.Session["device"] = mobiledevice;
                }
            }
            else
            {
                // Without the parameter, a device chosen earlier in the session is reused. A
                // capability match is computed and cached only when none is stored.
                mobiledevice = context.Session["device"] as Device;
                if (mobiledevice == null)
                {
                    mobiledevice = GetDevice(devices, device);
                    if (mobiledevice != null)
                    {
                        context.Session["device"] = mobiledevice;
                    }
                }
            }

            if (mobiledevice != null)
                controllerContext.PropertyBag["DeviceName"] = mobiledevice.Name;
        }

        private static void AfterAction(IEngineContext context, IControllerContext controllerContext)
        {
            var device = context.Session["device"] as Device;

            if (device == null)
            {
                controllerContext.PropertyBag["DeviceName"] = null;
                return;
            }

            // Example: view "form/index" with device "Small" becomes "form/indexSmall" only if
            // ~/Views/form/indexSmall.vm exists. Only the first layout gets the same treatment
            // under ~/Views/Layouts.
            var viewname = controllerContext.SelectedViewName + device.Name;
            if (File.Exists(HttpContext.Current.Server.MapPath("~/Views/" + viewname + ".vm")))
                controllerContext.SelectedViewName = viewname;

            if (controllerContext.LayoutNames != null && controllerContext.LayoutNames.Length > 0)
            {
                var layoutname = controllerContext.LayoutNames[0] + device.Name;
                if (File.Exists(HttpContext.Current.Server.MapPath("~/Views/Layouts/" + layoutname + ".vm")))
                    controllerContext.LayoutNames[0] = layoutname;
            }

            controllerContext.PropertyBag["DeviceName"] = device.Name;
        }

        /// <summary>
        /// Returns the device with the most hits. The strict comparison means a tie keeps the
        /// earlier device and a zero score is never chosen, so no match gives null.
        /// </summary>
        private Device GetDevice(IEnumerable<Device> devices, IDevice wurflDevice)
        {
            var maxHits = 0;
            Device device = null;
            foreach (var mobiledevice in devices)
            {
                var caps = mobiledevice.Capabilites.ToDictionary("=", "\n", "#");
                var hits = GetHits(caps, wurflDevice);
                if (hits > maxHits)
                {
                    device = mobiledevice;
                    maxHits = hits;
                }
            }
            return device;
        }

        /// <summary>
        /// All-or-nothing: the score is the number of capabilities, but a single ordinal mismatch
        /// returns 0. Example: {device_os=iOS, is_wireless_device=true} scores 2 on a device
        /// reporting both, and 0 if it reports device_os=Android. An empty set scores 0.
        /// </summary>
        private static int GetHits(IDictionary<string, string> capabilities, IDevice wurflDevice)
        {
            var hits = 0;
            foreach (var key in capabilities.Keys)
            {
                if (string.CompareOrdinal(wurflDevice.GetCapability(key), capabilities[key]) == 0)
                {
                    hits++;
                }
                else
                {
                    return 0;
                }
            }
            return hits;
        }

        /// <summary>
        /// Reads the consumer that ConsumerFilter puts in the property bag. If it is absent, or its
        /// AdditionalModules lacks "Kommune24-7.MobilVersjon", this returns false.
        /// </summary>
        private bool KundeHarTilgangPåMobilVersjon(IControllerContext controllerContext)
        {
            var consumer = controllerContext.PropertyBag["consumer"] as Consumer;
            return consumer != null &&
                   !string.IsNullOrEmpty(consumer.AdditionalModules) &&
                   consumer.AdditionalModules.Contains("Kommune24-7.MobilVersjon");
        }
    }
}
