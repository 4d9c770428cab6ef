// Stand-in for the eDocument forms engine (eDocument.Viewer): the core server's data (consumers,
// categories, templates with their versions and form definitions, devices), read once from the
// XML files of the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eDocument.Core.Services.Service;

namespace eDocument.Core.Services
{
    internal class TemplatePublication
    {
        public string Consumer;
        public DateTime? From;
        public DateTime? To;
        /// <summary>Whether the consumer has the form signed before it is submitted (difiSign="true").</summary>
        public bool DifiSign;

        /// <summary>Whether today is within the publication's dates (both days included).</summary>
        public bool IsCurrent(DateTime now)
        {
            return (From == null || From.Value <= now) && (To == null || now < To.Value.AddDays(1));
        }
    }

    internal class TemplateVersion
    {
        public int Number;
        public Guid Id;
        public string File;
        public bool Blocked;
    }

    internal class TemplateEntry
    {
        public Guid Id;
        public string ShortName, Name, FormID, DeviceName, ParentShortName, ExternalLinkUrl;
        public int OperationModel = -1;
        public int? RequiredSecurityLevel;
        public bool FriendlyPDFPrint;
        public List<string> CategoryCodes = new List<string>();
        public List<TemplatePublication> Publications = new List<TemplatePublication>();
        public List<TemplateVersion> Versions = new List<TemplateVersion>();
        public Flow Flow;

        /// <summary>The newest version that is not blocked.</summary>
        public TemplateVersion CurrentVersion
        {
            get { return Versions.Where(v => !v.Blocked).OrderByDescending(v => v.Number).FirstOrDefault(); }
        }

        public TemplatePublication PublicationFor(string consumerUsername)
        {
            return Publications.FirstOrDefault(p => p.Consumer == "*" || string.Equals(p.Consumer, consumerUsername, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The data folder: consumers.xml, categories.xml, templates.xml, devices.xml and forms/*.xml.</summary>
    internal class Catalog
    {
        public string DataPath;
        public string DefaultConsumer;
        public List<Consumer> Consumers = new List<Consumer>();
        public List<eDocumentTemplateCategory> Categories = new List<eDocumentTemplateCategory>();
        public List<TemplateEntry> Templates = new List<TemplateEntry>();
        public List<Device> Devices = new List<Device>();

        public static Catalog Load(string dataPath)
        {
            if (!Directory.Exists(dataPath))
                throw new DirectoryNotFoundException("eDocument data folder not found: " + dataPath);

            var catalog = new Catalog { DataPath = dataPath };

            var consumers = Read(dataPath, "consumers.xml");
            catalog.DefaultConsumer = (string)consumers.Root.Attribute("default");
            foreach (var e in consumers.Root.Elements("consumer"))
            {
                catalog.Consumers.Add(new Consumer
                {
                    ConsumerID = (Guid)e.Attribute("id"),
                    Username = (string)e.Attribute("username"),
                    Name = (string)e.Attribute("name"),
                    OrgNo = (string)e.Attribute("orgNo"),
                    Vpn = (string)e.Attribute("logo"),
                    Unavailable = (bool?)e.Attribute("unavailable") ?? false,
                    OperationModel = (int?)e.Attribute("operationModel") ?? 0,
                    AdditionalModules = (string)e.Attribute("modules"),
                    AvailableCultures = Split((string)e.Attribute("cultures"), ' '),
                    PropertyBag = TrimLines((string)e.Element("properties"))
                });
            }

            foreach (var e in Read(dataPath, "categories.xml").Root.Elements("category"))
            {
                catalog.Categories.Add(new eDocumentTemplateCategory
                {
                    eDocumentTemplateCategoryID = (Guid)e.Attribute("id"),
                    Code = (string)e.Attribute("code"),
                    Caption = (string)e.Attribute("caption")
                });
            }

            foreach (var e in Read(dataPath, "templates.xml").Root.Elements("template"))
            {
                var template = new TemplateEntry
                {
                    Id = (Guid)e.Attribute("id"),
                    ShortName = (string)e.Attribute("shortname"),
                    Name = (string)e.Attribute("name"),
                    FormID = (string)e.Attribute("formId"),
                    OperationModel = (int?)e.Attribute("operationModel") ?? -1,
                    RequiredSecurityLevel = (int?)e.Attribute("securityLevel"),
                    FriendlyPDFPrint = (bool?)e.Attribute("friendlyPdfPrint") ?? false,
                    DeviceName = (string)e.Attribute("device"),
                    ParentShortName = (string)e.Attribute("parent"),
                    ExternalLinkUrl = (string)e.Attribute("externalUrl"),
                    CategoryCodes = Split((string)e.Attribute("categories"), ' ')
                };
                foreach (var p in e.Elements("publish"))
                    template.Publications.Add(new TemplatePublication { Consumer = (string)p.Attribute("consumer"), From = Date(p, "from"), To = Date(p, "to"), DifiSign = (bool?)p.Attribute("difiSign") ?? false });
                foreach (var v in e.Elements("version"))
                    template.Versions.Add(new TemplateVersion { Number = (int)v.Attribute("number"), Id = (Guid)v.Attribute("id"), File = (string)v.Attribute("file"), Blocked = (bool?)v.Attribute("blocked") ?? false });
                var flow = e.Element("flow");
                if (flow != null)
                {
                    template.Flow = new Flow
                    {
                        Rules = flow.Elements("rule").Select(r => new FlowRule
                        {
                            Name = (string)r.Attribute("name"),
                            FromStatus = new FlowStatus { Name = (string)r.Attribute("from") },
                            ToStatus = new FlowStatus { Name = (string)r.Attribute("to") },
                            ConditionField = (string)r.Attribute("field"),
                            ConditionValue = (string)r.Attribute("value")
                        }).ToList()
                    };
                }
                catalog.Templates.Add(template);
            }

            if (File.Exists(Path.Combine(dataPath, "devices.xml")))
            {
                foreach (var e in Read(dataPath, "devices.xml").Root.Elements("device"))
                    catalog.Devices.Add(new Device { Id = (Guid)e.Attribute("id"), Name = (string)e.Attribute("name"), Capabilites = TrimLines(e.Value) });
            }

            return catalog;
        }

        public Consumer FindConsumer(string username)
        {
            return Consumers.FirstOrDefault(c => string.Equals(c.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        public Consumer FindConsumer(Guid consumerId)
        {
            return Consumers.FirstOrDefault(c => c.ConsumerID == consumerId);
        }

        public TemplateEntry FindTemplate(string shortName)
        {
            return Templates.FirstOrDefault(t => string.Equals(t.ShortName, shortName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The bytes of a version's form definition.</summary>
        public byte[] ReadDefinition(TemplateVersion version)
        {
            return File.ReadAllBytes(Path.Combine(DataPath, version.File.Replace('/', Path.DirectorySeparatorChar)));
        }

        private static XDocument Read(string dataPath, string name)
        {
            return XDocument.Load(Path.Combine(dataPath, name));
        }

        private static DateTime? Date(XElement e, string name)
        {
            var text = (string)e.Attribute(name);
            if (string.IsNullOrEmpty(text)) return null;
            return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static List<string> Split(string text, char separator)
        {
            return (text ?? "").Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        /// <summary>Element text as lines without the indentation of the XML file.</summary>
        internal static string TrimLines(string text)
        {
            if (text == null) return null;
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join("\n", lines);
        }
    }
}
