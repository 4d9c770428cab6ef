// Stand-in for the eDocument forms engine (eDocument.Viewer): the client of the core server
// (CoreService.Default) with the server's work done in-process over the data folder and the
// instance store. Like a remote server it answers failures with an error code, not an exception.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using eDocument.Core.Services.Service;

namespace eDocument.Core.Services
{
    public class CoreService : ICoreService
    {
        /// <summary>appSettings key of the data folder (consumers, categories, templates, forms).</summary>
        public const string DataPathKey = "eDocument.DataPath";

        /// <summary>appSettings key of the folder saved and submitted instances are written to.</summary>
        public const string InstancePathKey = "eDocument.InstancePath";

        /// <summary>appSettings key of the consumer GetConsumerContext() without a name answers for.</summary>
        public const string DefaultConsumerKey = "eDocument.DefaultConsumer";

        // Error codes of the server.
        internal const string ServerError = "EDOCSERVER-00";
        internal const string TemplateNotFound = "EDOCSERVER-05";
        internal const string ConsumerIdNotFound = "EDOCSERVER-08";
        internal const string TemplateBlocked = "EDOCSERVER-14";
        internal const string InstanceNotFound = "EDOCSERVER-21";
        // The code the portal's consumer filter takes for "no such consumer".
        internal const string ConsumerNotFound = "EDOCSERVER-38";

        private static readonly object DefaultLock = new object();
        private static CoreService _default;

        private readonly object _loadLock = new object();
        private readonly string _dataPath;
        private Catalog _catalog;

        public CoreService(string url, string dataPath, string instancePath)
        {
            _dataPath = dataPath;
            Store = new InstanceStore(instancePath);
            Url = url ?? new Uri(Path.GetFullPath(dataPath)).AbsoluteUri;
        }

        /// <summary>The service over the data folder and instance store the appSettings name.</summary>
        public static CoreService Default
        {
            get
            {
                lock (DefaultLock)
                {
                    if (_default == null)
                    {
                        var section = ConfigurationManager.GetSection("eDocument") as Config;
                        _default = new CoreService(section != null && section.Server != null ? section.Server.Url : null, Settings.DataPath, Settings.InstancePath);
                    }
                    return _default;
                }
            }
        }

        /// <summary>Where the server is reached; for the in-process server, the one the settings name or the data folder.</summary>
        public string Url { get; private set; }

        internal InstanceStore Store { get; private set; }

        internal Catalog Catalog
        {
            get
            {
                lock (_loadLock)
                {
                    return _catalog ?? (_catalog = Catalog.Load(_dataPath));
                }
            }
        }

        public GetServerVersionResponse GetServerVersion()
        {
            return Run<GetServerVersionResponse>(r =>
            {
                var answering = Catalog; // the server answers only when its data can be read
                r.InformationalVersion = typeof(CoreService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            });
        }

        /// <summary>The consumer this installation runs for (appSetting eDocument.DefaultConsumer, else the data's default).</summary>
        public GetConsumerContextResponse GetConsumerContext()
        {
            var name = ConfigurationManager.AppSettings[DefaultConsumerKey];
            if (string.IsNullOrEmpty(name))
            {
                try { name = Catalog.DefaultConsumer ?? Catalog.Consumers.Select(c => c.Username).FirstOrDefault(); }
                catch (Exception ex) { return new GetConsumerContextResponse().Fail<GetConsumerContextResponse>(ServerError, ex.Message); }
            }
            return GetConsumerContext(name);
        }

        public GetConsumerContextResponse GetConsumerContext(string consumerUsername)
        {
            return Run<GetConsumerContextResponse>(r =>
            {
                var consumer = Catalog.FindConsumer(consumerUsername);
                if (consumer == null) r.Fail<Response>(ConsumerNotFound, string.Format("Cannot find Consumer with username '{0}'.", consumerUsername));
                else if (consumer.Unavailable) r.Fail<Response>(ServerError, string.Format("Consumer '{0}' is unavailable.", consumerUsername));
                else r.ConsumerContext = new ConsumerContext { Consumer = consumer.Clone() };
            });
        }

        public GetConsumerContextResponse GetConsumerContext(Guid consumerId)
        {
            return Run<GetConsumerContextResponse>(r =>
            {
                var consumer = Catalog.FindConsumer(consumerId);
                if (consumer == null) r.Fail<Response>(ConsumerIdNotFound, string.Format("Cannot find the specified ConsumerID [{0}]", consumerId));
                else r.ConsumerContext = new ConsumerContext { Consumer = consumer.Clone() };
            });
        }

        /// <summary>The categories that hold at least one template the consumer publishes now, by caption.</summary>
        public GetCategoriesResponse GetCategories(Guid consumerId)
        {
            return Run<GetCategoriesResponse>(r =>
            {
                var consumer = Catalog.FindConsumer(consumerId);
                if (consumer == null) { r.Fail<Response>(ConsumerIdNotFound, string.Format("Cannot find the specified ConsumerID [{0}]", consumerId)); return; }
                var codes = new HashSet<string>(Published(consumer, true).SelectMany(t => t.CategoryCodes), StringComparer.OrdinalIgnoreCase);
                r.Categories = Catalog.Categories.Where(c => codes.Contains(c.Code)).OrderBy(c => c.Caption)
                    .Select(c => new eDocumentTemplateCategory { eDocumentTemplateCategoryID = c.eDocumentTemplateCategoryID, Code = c.Code, Caption = c.Caption }).ToArray();
            });
        }

        /// <summary>
        /// The templates the consumer publishes: all of them for an empty category, else those in the
        /// category; notInCategory turns that round (no category at all, or not in the category).
        /// </summary>
        public GetTemplatesResponse GetTemplates(Guid consumerId, Guid categoryId, bool notInCategory, bool checkConsumerPublishedFromAndToDate)
        {
            return Run<GetTemplatesResponse>(r =>
            {
                var consumer = Catalog.FindConsumer(consumerId);
                if (consumer == null) { r.Fail<Response>(ConsumerIdNotFound, string.Format("Cannot find the specified ConsumerID [{0}]", consumerId)); return; }
                var category = Catalog.Categories.FirstOrDefault(c => c.eDocumentTemplateCategoryID == categoryId);
                Func<TemplateEntry, bool> inCategory = t => categoryId == Guid.Empty
                    ? (notInCategory ? t.CategoryCodes.Count == 0 : true)
                    : (category != null && t.CategoryCodes.Contains(category.Code, StringComparer.OrdinalIgnoreCase)) != notInCategory;
                r.Templates = Published(consumer, checkConsumerPublishedFromAndToDate)
                    .Where(t => t.DeviceName == null && inCategory(t))
                    .Select(t => new eDocumentTemplateListItem
                    {
                        eDocumentTemplateID = t.Id,
                        ShortName = t.ShortName,
                        Name = t.Name,
                        FormID = t.FormID,
                        OperationModel = t.OperationModel,
                        IsExternalLink = !string.IsNullOrEmpty(t.ExternalLinkUrl),
                        ExternalLinkUrl = t.ExternalLinkUrl
                    }).ToArray();
            });
        }

        /// <summary>The device variants of templates, with the template each one varies.</summary>
        public GetTemplatesWithDeviceResponse GetTemplatesWithDevice()
        {
            return Run<GetTemplatesWithDeviceResponse>(r =>
            {
                r.TemplatesWithDevices = Catalog.Templates.Where(t => t.DeviceName != null)
                    .Select(t => new TemplateWithDevice { ShortName = t.ShortName, ParentShortName = t.ParentShortName, DeviceName = t.DeviceName }).ToArray();
            });
        }

        public IEnumerable<Device> GetDevices()
        {
            return Catalog.Devices.Select(d => new Device { Id = d.Id, Name = d.Name, Capabilites = d.Capabilites }).ToList();
        }

        /// <summary>The current version of a template, whoever publishes it.</summary>
        public GetEDocumentTemplateResponse GetEDocumentTemplate(string shortName)
        {
            return GetEDocumentTemplate(shortName, (string)null);
        }

        /// <summary>The current version of a template; with a consumer, only a template that consumer publishes.</summary>
        public GetEDocumentTemplateResponse GetEDocumentTemplate(string shortName, string consumerUsername)
        {
            return GetEDocumentTemplate(shortName, consumerUsername, null);
        }

        /// <summary>A version of a template (by its number; null: the current one); with a consumer, only a template that consumer publishes.</summary>
        public GetEDocumentTemplateResponse GetEDocumentTemplate(string shortName, string consumerUsername, int? versionNumber)
        {
            return Run<GetEDocumentTemplateResponse>(r =>
            {
                var template = Catalog.FindTemplate(shortName);
                if (template != null && consumerUsername != null && template.PublicationFor(consumerUsername) == null) template = null;
                if (template == null) { r.Fail<Response>(TemplateNotFound, string.Format("Cannot find template '{0}'.", shortName)); return; }
                var version = versionNumber == null ? template.CurrentVersion : template.Versions.FirstOrDefault(v => v.Number == versionNumber);
                if (version == null && versionNumber != null) { r.Fail<Response>(TemplateNotFound, string.Format("Cannot find instance of schema with name {0} and version {1}.", shortName, versionNumber)); return; }
                if (version == null) { r.Fail<Response>(TemplateBlocked, string.Format("Schema {0} is blocked and cannot be used to create new documents", shortName)); return; }
                r.eDocumentTemplate = ToTemplate(template, version);
            });
        }

        /// <summary>A template by the id of the template (its current version) or of one of its versions.</summary>
        public GetEDocumentTemplateResponse GetEDocumentTemplate(Guid templateId)
        {
            return Run<GetEDocumentTemplateResponse>(r =>
            {
                foreach (var template in Catalog.Templates)
                {
                    var version = template.Id == templateId ? template.CurrentVersion : template.Versions.FirstOrDefault(v => v.Id == templateId);
                    if (version == null && template.Id != templateId) continue;
                    if (version == null) { r.Fail<Response>(TemplateBlocked, string.Format("Schema {0} is blocked and cannot be used to create new documents", template.ShortName)); return; }
                    r.eDocumentTemplate = ToTemplate(template, version);
                    return;
                }
                r.Fail<Response>(TemplateNotFound, string.Format("Cannot find template [{0}].", templateId));
            });
        }

        /// <summary>The ID-porten security level a template needs (null when none).</summary>
        public GetRequiredSecurityLevelResponse GetRequiredSecurityLevel(string shortName, string consumerUsername)
        {
            return Run<GetRequiredSecurityLevelResponse>(r =>
            {
                var template = Catalog.FindTemplate(shortName);
                if (template == null || (consumerUsername != null && template.PublicationFor(consumerUsername) == null))
                    r.Fail<Response>(TemplateNotFound, string.Format("Cannot find template '{0}'.", shortName));
                else
                    r.RequiredSecurityLevel = template.RequiredSecurityLevel;
            });
        }

        public GetInstanceResponse GetInstance(Guid instanceId)
        {
            return Run<GetInstanceResponse>(r =>
            {
                r.Instance = Store.Find(instanceId);
                if (r.Instance == null) r.Fail<Response>(InstanceNotFound, string.Format("Cannot find specified document [{0}]", instanceId));
            });
        }

        public GetInstanceMetaResponse GetInstanceMeta(string referenceNumber)
        {
            return GetInstanceMeta(referenceNumber, Guid.Empty);
        }

        /// <summary>An instance without its data; with a consumer, only one of that consumer's instances.</summary>
        public GetInstanceMetaResponse GetInstanceMeta(string referenceNumber, Guid consumerId)
        {
            return Run<GetInstanceMetaResponse>(r =>
            {
                var instance = Store.Find(referenceNumber);
                if (instance == null || (consumerId != Guid.Empty && instance.ConsumerID != consumerId))
                    r.Fail<Response>(InstanceNotFound, string.Format("Cannot find specified document [{0}]", referenceNumber));
                else
                    r.Instance = instance;
            });
        }

        public GetInstancesResponse GetSavedInstances(string user)
        {
            return Run<GetInstancesResponse>(r => r.Instances = InstancesOf(user, false));
        }

        public GetInstancesResponse GetSubmittedInstances(string user)
        {
            return Run<GetInstancesResponse>(r => r.Instances = InstancesOf(user, true));
        }

        /// <summary>Deletes one of the user's instances; an empty consumer id means any consumer.</summary>
        public DeleteInstanceResponse DeleteInstance(string referenceNumber, string user, Guid consumerId)
        {
            return Run<DeleteInstanceResponse>(r =>
            {
                var instance = Store.Find(referenceNumber);
                if (instance == null || instance.UserId != user || (consumerId != Guid.Empty && instance.ConsumerID != consumerId))
                    r.Fail<Response>(InstanceNotFound, string.Format("Cannot find specified document [{0}]", referenceNumber));
                else
                    Store.Delete(referenceNumber);
            });
        }

        /// <summary>Keeps values for the user that new forms fill into the fields of the same name.</summary>
        public SetPrefillDataResponse SetPrefillData(string user, string shortName, PrefillData[] data, Guid consumerId)
        {
            return Run<SetPrefillDataResponse>(r =>
            {
                if (string.IsNullOrEmpty(user)) { r.Fail<Response>(ServerError, "No user given."); return; }
                Store.SetPrefill(user, data ?? new PrefillData[0]);
            });
        }

        /// <summary>Everything the server keeps about a user, as JSON: the prefill values and the instances.</summary>
        public GetSubmitUserDataResponse GetSubmitUserData(string userId, string token)
        {
            return Run<GetSubmitUserDataResponse>(r =>
            {
                var instances = Store.All().Where(i => i.UserId == userId).OrderBy(i => i.CreatedOn).Select(i => new Dictionary<string, object>
                {
                    { "ReferenceNumber", i.ReferenceNumber }, { "ShortName", i.ShortName }, { "Name", i.InstanceName },
                    { "Status", i.IsSubmitted ? "submitted" : "saved" }, { "CreatedOn", i.CreatedOn.ToString("s") }, { "UpdatedOn", i.UpdatedOn.ToString("s") },
                    { "Values", ValuesOf(Store.LoadData(i.ReferenceNumber)) }
                }).ToList();
                var prefill = Store.GetPrefill(userId).ToDictionary(p => p.Key, p => p.Value);
                r.Json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "User", userId }, { "Prefill", prefill }, { "Instances", instances } });
            });
        }

        /// <summary>Deletes everything the server keeps about a user.</summary>
        public DeleteSubmitUserDataResponse DeleteSubmitUserData(string userId, string token)
        {
            return Run<DeleteSubmitUserDataResponse>(r =>
            {
                if (string.IsNullOrEmpty(userId)) { r.Fail<Response>(ServerError, "No user given."); return; }
                foreach (var instance in Store.All().Where(i => i.UserId == userId)) Store.Delete(instance.ReferenceNumber);
                Store.DeletePrefill(userId);
            });
        }

        /// <summary>The blank form as a PDF: a page's caption over its fields, each with a box to write in (choices list their options).</summary>
        public GetTemplatePdfResponse GetTemplatePdf(string shortName, Guid consumerId, int? version, string culture)
        {
            return Run<GetTemplatePdfResponse>(r =>
            {
                var consumer = Catalog.FindConsumer(consumerId);
                var template = Catalog.FindTemplate(shortName);
                if (consumer == null || template == null || template.PublicationFor(consumer.Username) == null) { r.Fail<Response>(TemplateNotFound, string.Format("Cannot find template '{0}'.", shortName)); return; }
                var v = version == null ? template.CurrentVersion : template.Versions.FirstOrDefault(x => x.Number == version && !x.Blocked);
                if (v == null) { r.Fail<Response>(TemplateBlocked, string.Format("Schema {0} {1} is blocked and cannot be used to create new documents", shortName, version)); return; }
                var document = eDocument.DOM.DefinitionReader.Read(Catalog.ReadDefinition(v));
                var sections = new List<PdfSection> { new PdfSection(null).Add("Skjema", (template.FormID ?? template.ShortName) + ", versjon " + v.Number) };
                sections.AddRange(document.Sections.Select(s => { var p = new PdfSection(s.Caption); BlankLines(s.Fields, "", p); return p; }));
                r.PdfBinary = PdfWriter.Write(document.Caption ?? template.Name, sections);
                r.FormID = template.FormID;
                r.TemplateName = template.Name;
            });
        }

        private static void BlankLines(IEnumerable<eDocument.Controls.Field> fields, string prefix, PdfSection section)
        {
            foreach (var field in fields.Where(f => !(f is eDocument.Controls.INonVisual)))
            {
                var label = prefix + (field.Caption ?? field.Name);
                var panel = field as eDocument.Controls.Panel;
                var grid = field as eDocument.Controls.DataGrid;
                var choice = field as eDocument.Controls.MultipleChoiceControl;
                if (panel != null) BlankLines(panel.GetFields(), label + ": ", section);
                else if (grid != null) BlankLines(grid.RowTemplate.RowColumns.Select(c => c.Field), label + ": ", section);
                else if (choice != null) section.Add(label, string.Join(" ", choice.Options.Select(o => "[ ] " + o.Caption)));
                else section.Add(label, field is eDocument.Controls.DataLabel ? "" : null);
            }
        }

        /// <summary>One of the user's instances as a page of its own: its shown pages with each shown field's caption and value.</summary>
        public GetInstanceHtmlResponse GetInstanceHtml(string referenceNumber, string user, string token, Guid consumerId, string cssUrl, string culture)
        {
            return Run<GetInstanceHtmlResponse>(r =>
            {
                string title;
                var sections = Filled(referenceNumber, user, consumerId, null, culture, r, out title);
                if (sections == null) return;
                Func<string, string> e = System.Net.WebUtility.HtmlEncode;
                var html = new System.Text.StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>" + e(title) + "</title>\n");
                if (!string.IsNullOrEmpty(cssUrl)) html.Append("<link rel=\"stylesheet\" href=\"" + e(cssUrl) + "\">\n");
                html.Append("</head>\n<body>\n<h1>" + e(title) + "</h1>\n");
                foreach (var section in sections)
                {
                    if (!string.IsNullOrEmpty(section.Heading)) html.Append("<h2>" + e(section.Heading) + "</h2>\n");
                    html.Append("<dl>\n");
                    foreach (var line in section.Lines) html.Append("<dt>" + e(line.Label) + "</dt><dd>" + e(line.Value).Replace("\n", "<br>") + "</dd>\n");
                    html.Append("</dl>\n");
                }
                r.Html = html.Append("</body>\n</html>\n").ToString();
            });
        }

        /// <summary>An instance as a PDF: with xml, of those values (the form being filled in), else of the user's stored instance.</summary>
        public GetInstancePdfResponse GetInstancePdf(string referenceNumber, string user, string token, Guid consumerId, string xml, string workflowEndpointName)
        {
            return Run<GetInstancePdfResponse>(r =>
            {
                string title;
                var sections = Filled(referenceNumber, user, consumerId, xml, null, r, out title);
                if (sections == null) return;
                if (!string.IsNullOrEmpty(workflowEndpointName)) sections[0].Add("Behandlingssteg", workflowEndpointName);
                r.ReferenceNumber = referenceNumber;
                r.PdfBinary = PdfWriter.Write(title, sections);
            });
        }

        /// <summary>
        /// A filled-in instance by sections: its reference and date first, then each shown page with its shown fields
        /// (a panel's or grid's rows one by one). Without xml only the user's own instance; null (r failed) otherwise.
        /// </summary>
        private List<PdfSection> Filled(string referenceNumber, string user, Guid consumerId, string xml, string culture, Response r, out string title)
        {
            title = null;
            var instance = Store.Find(referenceNumber);
            if (instance == null || (consumerId != Guid.Empty && instance.ConsumerID != consumerId) || (xml == null && (string.IsNullOrEmpty(user) || instance.UserId != user)))
            {
                r.Fail<Response>(InstanceNotFound, string.Format("Cannot find specified document [{0}]", referenceNumber));
                return null;
            }
            var template = Catalog.FindTemplate(instance.ShortName);
            var version = template == null ? null : template.Versions.FirstOrDefault(v => v.Number == instance.VersionNumber);
            if (version == null)
            {
                r.Fail<Response>(TemplateNotFound, string.Format("Cannot find instance of schema with name {0} and version {1}.", instance.ShortName, instance.VersionNumber));
                return null;
            }
            var model = eDocument.Core.Model.CoreModel.FromXml(xml != null ? XElement.Parse(xml) : Store.LoadData(referenceNumber) ?? new XElement("data"));
            var document = eDocument.DOM.DefinitionReader.Read(eDocument.DOM.DefinitionReader.Load(Catalog.ReadDefinition(version)), culture ?? model.EffectiveUICulture);
            title = document.Caption ?? instance.InstanceName;
            var sections = new List<PdfSection> { new PdfSection(null).Add("Referansenummer", instance.ReferenceNumber)
                .Add(instance.IsSubmitted ? "Innsendt" : "Lagret", instance.UpdatedOn.ToString("dd.MM.yyyy HH:mm")) };
            foreach (var page in document.Sections.Where(s => s.EvaluateVisible(model)))
            {
                var section = new PdfSection(page.Caption);
                Values(page.Fields, model, null, "", section);
                sections.Add(section);
            }
            return sections;
        }

        private static void Values(IEnumerable<eDocument.Controls.Field> fields, eDocument.Core.Model.ICoreModel model, eDocument.Core.Model.IFieldIdentificator container, string prefix, PdfSection section)
        {
            foreach (var field in fields.Where(f => f is eDocument.Controls.IInput && !(f is eDocument.Controls.INonVisual) && f.EvaluateVisible(model, container, false)))
            {
                var label = prefix + (field.Caption ?? field.Name);
                var panel = field as eDocument.Controls.Panel;
                var grid = field as eDocument.Controls.DataGrid;
                IEnumerable<eDocument.Core.Model.IFieldIdentificator> rows = null;
                if (panel != null) rows = panel.GetPanelRowInstances(model).Where(row => !row.IsEmpty(model, null));
                if (grid != null) rows = grid.GetRowInstances(model).Where(row => !row.IsEmpty(model, null));
                if (rows == null) { section.Add(label, field.GetPresentationStringValue(model, container) ?? ""); continue; }
                var n = 0;
                foreach (var row in rows)
                    Values(panel != null ? panel.GetFields() : grid.RowTemplate.RowColumns.Select(c => c.Field), model, row, label + " " + ++n + ": ", section);
            }
        }

        private Instance[] InstancesOf(string user, bool submitted)
        {
            if (string.IsNullOrEmpty(user)) return new Instance[0];
            return Store.All().Where(i => i.UserId == user && i.IsSubmitted == submitted).OrderByDescending(i => i.UpdatedOn).ToArray();
        }

        private static Dictionary<string, string> ValuesOf(XElement data)
        {
            var values = new Dictionary<string, string>();
            if (data == null) return values;
            foreach (var v in data.Elements("value"))
            {
                var container = (string)v.Attribute("container");
                values[(string.IsNullOrEmpty(container) ? "" : container + "/") + (string)v.Attribute("field")] = v.Value;
            }
            return values;
        }

        private IEnumerable<TemplateEntry> Published(Consumer consumer, bool checkDates)
        {
            var now = DateTime.Now;
            return Catalog.Templates.Where(t =>
            {
                var publication = t.PublicationFor(consumer.Username);
                return publication != null && (!checkDates || publication.IsCurrent(now)) && (t.CurrentVersion != null || t.ExternalLinkUrl != null);
            });
        }

        private eDocumentTemplate ToTemplate(TemplateEntry template, TemplateVersion version)
        {
            var device = template.DeviceName == null ? null : Catalog.Devices.FirstOrDefault(d => string.Equals(d.Name, template.DeviceName, StringComparison.OrdinalIgnoreCase));
            return new eDocumentTemplate
            {
                eDocumentTemplateID = template.Id,
                eDocumentTemplateVersionID = version.Id,
                ShortName = template.ShortName,
                Name = template.Name,
                FormID = template.FormID,
                VersionNumber = version.Number,
                VersionBinary = Catalog.ReadDefinition(version),
                RequiredSecurityLevel = template.RequiredSecurityLevel,
                FriendlyPDFPrint = template.FriendlyPDFPrint,
                DeviceName = template.DeviceName,
                DeviceId = device != null ? device.Id : Guid.Empty,
                ParentShortName = template.ParentShortName,
                Flow = template.Flow
            };
        }

        /// <summary>Runs a call the way the server would: any failure becomes an error response.</summary>
        private static T Run<T>(Action<T> call) where T : Response, new()
        {
            var response = new T();
            try
            {
                call(response);
            }
            catch (Exception ex)
            {
                response = new T();
                response.Fail<Response>(ServerError, ex.Message);
            }
            return response;
        }
    }

    /// <summary>The appSettings the in-process server reads, with their defaults.</summary>
    internal static class Settings
    {
        /// <summary>
        /// eDocument.DataPath, else the "eDocumentData" folder the build copies beside this assembly
        /// (looked for where the assembly was loaded from, in bin and in the base folder).
        /// </summary>
        public static string DataPath
        {
            get
            {
                var configured = ConfigurationManager.AppSettings[CoreService.DataPathKey];
                if (!string.IsNullOrEmpty(configured)) return Resolve(configured);
                var candidates = new List<string>();
                var codeBase = typeof(CoreService).Assembly.CodeBase;
                if (!string.IsNullOrEmpty(codeBase)) candidates.Add(Path.Combine(Path.GetDirectoryName(new Uri(codeBase).LocalPath), "eDocumentData"));
                candidates.Add(Resolve("bin/eDocumentData"));
                candidates.Add(Resolve("eDocumentData"));
                return candidates.FirstOrDefault(Directory.Exists) ?? candidates.Last();
            }
        }

        /// <summary>eDocument.InstancePath, else App_Data/eDocument/instances under the base folder (the web root).</summary>
        public static string InstancePath
        {
            get
            {
                var configured = ConfigurationManager.AppSettings[CoreService.InstancePathKey];
                return Resolve(string.IsNullOrEmpty(configured) ? "App_Data/eDocument/instances" : configured);
            }
        }

        /// <summary>A path relative to the application's base folder ("~/" allowed), or an absolute one.</summary>
        public static string Resolve(string path)
        {
            if (path.StartsWith("~/") || path.StartsWith("~\\")) path = path.Substring(2);
            path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
