using System;

namespace Garnoto.Helpers
{
    using System.Globalization;
    using System.Threading;

    using Castle.MonoRail.Framework;
    using Castle.MonoRail.Framework.Helpers;

    using WURFL;

    /// <summary>
    /// Use WURFL to detect devices and browsers and return 
    /// desired capabilities.
    /// </summary>
    public class DeviceHelper : AbstractHelper
    {
        /// <summary>
        /// This is as "default" constructor.
        /// Required by some Castle IoC containers.
        /// </summary>
        /// <remarks>
        /// Remember to set its CurrentContext property
        /// before using it.
        /// </remarks>
        public DeviceHelper()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="DeviceHelper"/> class.
        /// <see cref="engineContext">IEngineContext</see>
        /// </summary>
        /// <param name="engineContext">The engine context.</param>
        public DeviceHelper(IEngineContext engineContext)
            : base(engineContext)
        {
        }

        /// <summary>
        /// Any value other than "true" (case-insensitive), including null, counts as not mobile.
        /// </summary>
        public bool IsMobileDevice()
        {
            var device = GetDevice();
            var capability = device.GetCapability("is_wireless_device");
            return "true".Equals(capability, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSafariOnIos()
        {
            var os = GetDeviceOs();
            var browser = GetMobileBrowser();
            // Both comparisons are ordinal and case-sensitive, so WURFL must report exactly "iOS"
            // and "Safari".
            return string.CompareOrdinal(os, "iOS") == 0 && string.CompareOrdinal(browser, "Safari") == 0;
        }

        public bool IsOperaMobile()
        {
            var browser = GetMobileBrowser();
            return string.CompareOrdinal(browser, "Opera Mobi") == 0;
        }

        public bool IsChromeOnAndroid()
        {
            var browser = GetMobileBrowser();
            return string.CompareOrdinal(browser, "Android Webkit") == 0;
        }

        public bool IsFennec()
        {
            return string.CompareOrdinal(GetMobileBrowser(), "Fennec") == 0;
        }
        
        public bool SupportsDateInputType()
        {
            // Only these four mobile browsers are treated as having a native date picker; all
            // others get the fallback input.
            return IsOperaMobile() || IsSafariOnIos() || IsChromeOnAndroid() || IsFennec();
        }

        public string GetMobileBrowser()
        {
            var device = GetDevice();
            return device.GetCapability("mobile_browser");
        }

        /// <summary>
        /// Convert a string value of a DateTime to the proper WireFormat which is yyyy-mm-dd.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public string ToDateTimeWireFormat(string value, string format)
        {
            // Unparseable input is returned unchanged so the user's text is not lost. Example:
            // "31.12.2015" with format "dd.MM.yyyy" becomes "2015-12-31".
            if(string.IsNullOrEmpty(value)) return value;
            DateTime date;
            var parsed = DateTime.TryParseExact(value, format, Thread.CurrentThread.CurrentCulture, DateTimeStyles.None, out date);
            if (!parsed) return value;
            return date.ToString("yyyy-MM-dd", Thread.CurrentThread.CurrentCulture);
        }

        private string GetDeviceOs()
        {
            return GetDevice().GetCapability("device_os");
        }

        private IDevice GetDevice()
        {
            // Reads the device stored by the detection filter; it is null when detection did not
            // run, and callers above would then throw.
            return CurrentContext.CurrentControllerContext.PropertyBag["wurflDevice"] as IDevice;
        }
    }
}
