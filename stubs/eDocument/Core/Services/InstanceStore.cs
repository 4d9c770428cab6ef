// Stand-in for the eDocument forms engine (eDocument.Viewer): the core server's store of saved
// and submitted form instances and of users' prefill values, plain XML files in a folder that is
// written at run time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eDocument.Core.Services.Service;

namespace eDocument.Core.Services
{
    /// <summary>
    /// One file per instance, "&lt;ReferenceNumber&gt;.xml": an &lt;instance&gt; element whose attributes are
    /// the instance's properties, with &lt;meta&gt; (key=value lines) and &lt;data&gt; (the form model's values,
    /// as CoreModel.ExtractXml gives them) inside. Prefill values live in "prefill/&lt;user&gt;.xml".
    /// </summary>
    internal class InstanceStore
    {
        private static readonly object Lock = new object();
        private static readonly Random Random = new Random();
        private readonly string _path;

        public InstanceStore(string path)
        {
            _path = path;
        }

        public string Path
        {
            get { return _path; }
        }

        public IEnumerable<Instance> All()
        {
            if (!Directory.Exists(_path)) return new Instance[0];
            return Directory.GetFiles(_path, "*.xml").Select(f => ToInstance(XDocument.Load(f).Root)).ToList();
        }

        public Instance Find(string referenceNumber)
        {
            var file = FileOf(referenceNumber);
            return file != null && File.Exists(file) ? ToInstance(XDocument.Load(file).Root) : null;
        }

        public Instance Find(Guid instanceId)
        {
            return All().FirstOrDefault(i => i.InstanceID == instanceId);
        }

        /// <summary>The stored form data of an instance (a &lt;data&gt; element), null when it has none.</summary>
        public XElement LoadData(string referenceNumber)
        {
            var file = FileOf(referenceNumber);
            return file != null && File.Exists(file) ? XDocument.Load(file).Root.Element("data") : null;
        }

        /// <summary>Writes an instance, giving a new one its id and reference number.</summary>
        public Instance Save(Instance instance, XElement data)
        {
            lock (Lock)
            {
                Directory.CreateDirectory(_path);
                var now = DateTime.Now;
                if (instance.InstanceID == Guid.Empty) instance.InstanceID = Guid.NewGuid();
                if (string.IsNullOrEmpty(instance.ReferenceNumber)) instance.ReferenceNumber = NextReferenceNumber(now);
                if (instance.CreatedOn == DateTime.MinValue) instance.CreatedOn = now;
                instance.UpdatedOn = now;

                var e = new XElement("instance",
                    new XAttribute("id", instance.InstanceID),
                    new XAttribute("referenceNumber", instance.ReferenceNumber),
                    new XAttribute("status", instance.IsSubmitted ? "submitted" : "saved"),
                    Attr("shortname", instance.ShortName),
                    Attr("formId", instance.FormID),
                    new XAttribute("version", instance.VersionNumber),
                    Attr("name", instance.InstanceName),
                    Attr("namePostfix", instance.InstanceNamePostfix),
                    Attr("user", instance.UserId),
                    new XAttribute("consumerId", instance.ConsumerID),
                    Attr("consumerName", instance.SubmittedByConsumerName),
                    Attr("consumerUsername", instance.SubmittedByConsumerUsername),
                    new XAttribute("createdOn", instance.CreatedOn.ToString("s", CultureInfo.InvariantCulture)),
                    new XAttribute("updatedOn", instance.UpdatedOn.ToString("s", CultureInfo.InvariantCulture)),
                    Attr("securityLevel", instance.SavedWithSecurityLevel == null ? null : instance.SavedWithSecurityLevel.Value.ToString(CultureInfo.InvariantCulture)),
                    Attr("authorizationType", instance.FlowAuthorizationType),
                    new XElement("meta", instance.Meta ?? ""),
                    data ?? new XElement("data"));
                new XDocument(e).Save(FileOf(instance.ReferenceNumber));
                return instance;
            }
        }

        public bool Delete(string referenceNumber)
        {
            var file = FileOf(referenceNumber);
            if (file == null || !File.Exists(file)) return false;
            File.Delete(file);
            return true;
        }

        public PrefillData[] GetPrefill(string user)
        {
            var file = PrefillFile(user);
            if (!File.Exists(file)) return new PrefillData[0];
            return XDocument.Load(file).Root.Elements("value").Select(v => new PrefillData((string)v.Attribute("key"), v.Value)).ToArray();
        }

        /// <summary>Adds or replaces the user's prefill values by key.</summary>
        public void SetPrefill(string user, IEnumerable<PrefillData> values)
        {
            lock (Lock)
            {
                var all = GetPrefill(user).ToDictionary(p => p.Key, p => p.Value);
                foreach (var value in values) all[value.Key] = value.Value;
                Directory.CreateDirectory(System.IO.Path.Combine(_path, "prefill"));
                new XDocument(new XElement("prefill", new XAttribute("user", user),
                    all.Select(p => new XElement("value", new XAttribute("key", p.Key), p.Value ?? "")))).Save(PrefillFile(user));
            }
        }

        public bool DeletePrefill(string user)
        {
            var file = PrefillFile(user);
            if (!File.Exists(file)) return false;
            File.Delete(file);
            return true;
        }

        private string NextReferenceNumber(DateTime now)
        {
            // Six capital letters (the portal's case addresses take no other), drawn until unused.
            string reference;
            do reference = new string(Enumerable.Range(0, 6).Select(i => (char)('A' + Random.Next(26))).ToArray());
            while (File.Exists(FileOf(reference)));
            return reference;
        }

        private string FileOf(string referenceNumber)
        {
            if (string.IsNullOrEmpty(referenceNumber) || referenceNumber.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || referenceNumber.Contains(".."))
                return null;
            return System.IO.Path.Combine(_path, referenceNumber + ".xml");
        }

        private string PrefillFile(string user)
        {
            var safe = new string((user ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            return System.IO.Path.Combine(_path, "prefill", safe + ".xml");
        }

        private static XAttribute Attr(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        private static Instance ToInstance(XElement e)
        {
            return new Instance
            {
                InstanceID = (Guid)e.Attribute("id"),
                ReferenceNumber = (string)e.Attribute("referenceNumber"),
                IsSubmitted = (string)e.Attribute("status") == "submitted",
                ShortName = (string)e.Attribute("shortname"),
                FormID = (string)e.Attribute("formId"),
                VersionNumber = (int?)e.Attribute("version") ?? 0,
                InstanceName = (string)e.Attribute("name"),
                InstanceNamePostfix = (string)e.Attribute("namePostfix"),
                UserId = (string)e.Attribute("user"),
                ConsumerID = (Guid?)e.Attribute("consumerId") ?? Guid.Empty,
                SubmittedByConsumerName = (string)e.Attribute("consumerName"),
                SubmittedByConsumerUsername = (string)e.Attribute("consumerUsername"),
                CreatedOn = (DateTime?)e.Attribute("createdOn") ?? DateTime.MinValue,
                UpdatedOn = (DateTime?)e.Attribute("updatedOn") ?? DateTime.MinValue,
                SavedWithSecurityLevel = (int?)e.Attribute("securityLevel"),
                FlowAuthorizationType = (string)e.Attribute("authorizationType"),
                Meta = Catalog.TrimLines((string)e.Element("meta"))
            };
        }
    }
}
