// Stand-in for the WURFL .NET API: WURFLManagerBuilder, IWURFLManager, IDevice and WURFL.Config.InMemoryConfigurer.
// Reads a device file: a zip holding one wurfl.xml (or a bare .xml) of
//   <wurfl><devices><device id=".." user_agent=".." fall_back=".."><capability name=".." value=".."/></device></devices></wurfl>
// A device inherits every capability it lacks from its fall_back chain; the root device has fall_back "root".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using WURFL.Config;

namespace WURFL
{
    public interface IDevice
    {
        string Id { get; }
        string UserAgent { get; }
        /// <summary>The capability's value, inherited through fall_back; null when no device in the chain defines it.</summary>
        string GetCapability(string name);
    }

    public interface IWURFLManager
    {
        /// <summary>The device that best matches the User-Agent; the root device when nothing matches.</summary>
        IDevice GetDeviceForRequest(string userAgent);
    }

    public static class WURFLManagerBuilder
    {
        public static IWURFLManager Build(IWURFLConfigurer configurer)
        {
            if (configurer == null) throw new ArgumentNullException("configurer");
            if (string.IsNullOrEmpty(configurer.MainFilePath)) throw new InvalidOperationException("No WURFL main file was configured.");
            return new WurflManager(DeviceFile.Load(configurer.MainFilePath));
        }
    }

    internal class WurflDevice : IDevice
    {
        internal readonly Dictionary<string, string> Own = new Dictionary<string, string>(StringComparer.Ordinal);
        internal WurflDevice Parent;
        public string Id { get; internal set; }
        public string UserAgent { get; internal set; }
        public string FallBack { get; internal set; }

        public string GetCapability(string name)
        {
            string value;
            for (var d = this; d != null; d = d.Parent)
                if (name != null && d.Own.TryGetValue(name, out value)) return value;
            return null;
        }

        public override string ToString() { return Id; }
    }

    internal static class DeviceFile
    {
        public static List<WurflDevice> Load(string path)
        {
            XDocument xml;
            if (string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
                xml = XDocument.Load(path);
            else
                using (var zip = ZipFile.OpenRead(path))
                {
                    var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("wurfl.xml", StringComparison.OrdinalIgnoreCase))
                                ?? zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new InvalidDataException("No wurfl.xml in " + path);
                    using (var stream = entry.Open()) xml = XDocument.Load(stream);
                }

            var devices = xml.Descendants("device").Select(d => new WurflDevice
            {
                Id = (string)d.Attribute("id"),
                UserAgent = (string)d.Attribute("user_agent") ?? "",
                FallBack = (string)d.Attribute("fall_back"),
            }.With(d)).ToList();
            var byId = new Dictionary<string, WurflDevice>(StringComparer.Ordinal);
            foreach (var device in devices)
            {
                if (string.IsNullOrEmpty(device.Id)) throw new InvalidDataException("A device without id in " + path);
                if (byId.ContainsKey(device.Id)) throw new InvalidDataException("Device id '" + device.Id + "' occurs twice in " + path);
                byId.Add(device.Id, device);
            }
            foreach (var device in devices.Where(d => !string.IsNullOrEmpty(d.FallBack) && d.FallBack != "root"))
            {
                if (!byId.TryGetValue(device.FallBack, out device.Parent))
                    throw new InvalidDataException("Device '" + device.Id + "' falls back to unknown device '" + device.FallBack + "'");
                var seen = new HashSet<WurflDevice>();
                for (var d = device; d != null; d = d.Parent)
                    if (!seen.Add(d)) throw new InvalidDataException("The fall_back chain of device '" + device.Id + "' loops");
            }
            if (!devices.Any(d => d.Parent == null)) throw new InvalidDataException("No root device in " + path);
            return devices;
        }

        private static WurflDevice With(this WurflDevice device, XElement element)
        {
            foreach (var cap in element.Descendants("capability"))
                device.Own[(string)cap.Attribute("name")] = (string)cap.Attribute("value") ?? "";
            return device;
        }
    }

    internal class WurflManager : IWURFLManager
    {
        private readonly List<WurflDevice> _devices;
        private readonly WurflDevice _root;
        private readonly Dictionary<string, WurflDevice> _cache = new Dictionary<string, WurflDevice>(StringComparer.Ordinal);

        public WurflManager(List<WurflDevice> devices)
        {
            _devices = devices.Where(d => d.UserAgent.Length > 0).ToList();
            _root = devices.First(d => d.Parent == null);
        }

        public IDevice GetDeviceForRequest(string userAgent)
        {
            userAgent = (userAgent ?? "").Trim();
            lock (_cache)
            {
                WurflDevice device;
                if (!_cache.TryGetValue(userAgent, out device))
                {
                    if (_cache.Count >= 10000) _cache.Clear();
                    _cache[userAgent] = device = Match(userAgent);
                }
                return device;
            }
        }

        /// <summary>
        /// Exact match first; otherwise the device whose User-Agent shares the longest prefix with the request's,
        /// provided the shared prefix reaches past the device's first product token inside the parentheses
        /// (e.g. "Mozilla/5.0 (iPhone"), so only User-Agents of the same kind of device match.
        /// </summary>
        private WurflDevice Match(string userAgent)
        {
            if (userAgent.Length == 0) return _root;
            // The WURFL API normalizes the User-Agent and hands it to matchers chosen by device
            // family, but this stub only looks for an exact string and then the longest shared
            // prefix, so the two can pick different devices for the same request.
            var exact = _devices.FirstOrDefault(d => d.UserAgent == userAgent);
            if (exact != null) return exact;
            WurflDevice best = null;
            var bestLength = 0;
            foreach (var device in _devices)
            {
                var common = 0;
                var max = Math.Min(userAgent.Length, device.UserAgent.Length);
                while (common < max && userAgent[common] == device.UserAgent[common]) common++;
                if (common >= Tolerance(device.UserAgent) && common > bestLength)
                {
                    best = device;
                    bestLength = common;
                }
            }
            return best ?? _root;
        }

        private static int Tolerance(string ua)
        {
            var open = ua.IndexOf('(');
            if (open < 0) return ua.IndexOf('/') < 0 ? ua.Length : ua.IndexOf('/') + 1;
            var end = ua.IndexOfAny(new[] { ';', ')' }, open);
            return end < 0 ? ua.Length : end;
        }
    }
}

namespace WURFL.Config
{
    public interface IWURFLConfigurer
    {
        string MainFilePath { get; }
    }

    /// <summary>Configuration given in code: the path of the device file (a zip with wurfl.xml, or the xml itself).</summary>
    public class InMemoryConfigurer : IWURFLConfigurer
    {
        public string MainFilePath { get; private set; }

        public InMemoryConfigurer MainFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            if (!File.Exists(path)) throw new FileNotFoundException("WURFL main file not found", path);
            MainFilePath = path;
            return this;
        }
    }
}
