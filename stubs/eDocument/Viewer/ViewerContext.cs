// Stand-in for the eDocument forms engine (eDocument.Viewer): the context of a form being filled
// in (its template, document, model, position and errors), the per-session viewer state, and the
// factory the host creates contexts with.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using eDocument.Controls;
using eDocument.Controls.Calculation;
using eDocument.Core;
using eDocument.Core.Model;
using eDocument.Core.Services;
using eDocument.DOM;
using eDocument.Core.Services.Service;
using eDocument.Viewer.Common;
using eDocument.Viewer.Events;
using eDocument.Viewer.Model;
using eDocument.Viewer.Model.Context;
using eDocument.Viewer.Services;
using eDocument.Viewer.Util;

namespace eDocument.Viewer.Model.Context
{
    /// <summary>What executables run with inside the viewer.</summary>
    public class ViewerExecutionContext : IExecutionContext
    {
        public int? SecurityLevel { get; set; }

        public object Container { get; set; }

        public object Consumer { get; set; }

        public SubscriptionContext Subscription { get; set; }
    }

    public class ViewerContext
    {
        private static readonly Dictionary<string, object> NoSession = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _clickHelp = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _focusHelp = new Dictionary<string, string>();
        private List<ValidateResult> _validationErrors = new List<ValidateResult>();

        // The viewer's state kept in the user's session.

        /// <summary>The short name (new form) or reference number (saved form) being shown.</summary>
        public static string Id
        {
            get { return (string)Get("Id"); }
            set { Put("Id", value); }
        }

        public static int? Version
        {
            get { return (int?)Get("Version"); }
            set { Put("Version", value); }
        }

        public static string QueryString
        {
            get { return (string)Get("QueryString"); }
            set { Put("QueryString", value); }
        }

        public static ViewerMode Mode
        {
            get { return (ViewerMode?)Get("Mode") ?? ViewerMode.Unknown; }
            set { Put("Mode", value); }
        }

        public static bool IsShowingSummaryPage
        {
            get { return (bool?)Get("IsShowingSummaryPage") ?? false; }
            set { Put("IsShowingSummaryPage", value); }
        }

        public static bool HasVisitedSummaryPage
        {
            get { return (bool?)Get("HasVisitedSummaryPage") ?? false; }
            set { Put("HasVisitedSummaryPage", value); }
        }

        public ViewerMode ViewerMode { get; set; }

        /// <summary>The template version the form is built from.</summary>
        public eDocumentTemplate Template { get; set; }

        public eDocumentIterator Iterator { get; set; }

        public ICoreModel CoreModel { get; set; }

        public ConsumerContext ConsumerContext { get; set; }

        public SubscriptionContext SubscriptionContext { get; set; }

        public IExecutionContext ExecutionContext { get; set; }

        /// <summary>The ID-porten security level the user has, null when not logged in through it.</summary>
        public int? SecurityLevel { get; set; }

        /// <summary>The saved instance being shown, null for a new form.</summary>
        public Instance Instance { get; set; }

        /// <summary>The languages the form is available in.</summary>
        public List<Resource> AvailableResources { get; set; }

        /// <summary>The card payment made for the form; saving or submitting writes it to the instance's meta (payment={json}).</summary>
        public eDocument.Integration.Dibs.DibsPaymentInfo Payment { get; set; }

        /// <summary>The form as signed (PAdES); submitting keeps it in the store's attachments as &lt;reference&gt;.signed.pdf.</summary>
        public byte[] SignedDocument { get; set; }

        public List<ValidateResult> ValidationErrors
        {
            get { return _validationErrors; }
            set { _validationErrors = value ?? new List<ValidateResult>(); }
        }

        public bool HasValidationErrors()
        {
            return ValidationErrors.Count > 0;
        }

        /// <summary>Help shown when the element is clicked, by element id.</summary>
        public IDictionary<string, string> ClickHelp
        {
            get { return _clickHelp; }
        }

        /// <summary>Help shown when the element gets focus, by element id.</summary>
        public IDictionary<string, string> FocusHelp
        {
            get { return _focusHelp; }
        }

        public void RegisterClickHelp(string id, string text)
        {
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(text)) _clickHelp[id] = text;
        }

        public void RegisterFocusHelp(string id, string text)
        {
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(text)) _focusHelp[id] = text;
        }

        // The model of the form being filled in is kept in the session under this key; the viewer's
        // place in it (page, saved instance) is kept in the model's meta values.
        internal const string CoreModelKey = "____coremodel";
        internal const string LocationKey = "edoc:Viewer.Location";
        internal const string ReferenceKey = "edoc:Viewer.ReferenceNumber";
        internal const string StatusKey = "edoc:Workflow.CurrentStatus";
        internal const string EndpointKey = "edoc:Workflow.CurrentEndpoint";

        /// <summary>
        /// Takes the values posted for the fields of the current page (a field's input is named by its id,
        /// a panel row's fields by row_field; several values of a check-box list are joined by ';'; a file
        /// is kept in the store's attachments, the field holding its name), then runs the executables whose input changed.
        /// </summary>
        public void PostValues(NameValueCollection form, HttpFileCollectionBase files)
        {
            foreach (var field in Iterator.CurrentSection.Fields.OfType<InputField>())
            {
                var panel = field as Panel;
                var grid = field as DataGrid;
                if (panel != null)
                    foreach (var row in panel.GetPanelRowInstances(CoreModel))
                        foreach (var inner in panel.GetFields().OfType<InputField>()) Post(inner, row, form, files);
                else if (grid != null)
                    foreach (var row in grid.GetRowInstances(CoreModel))
                        foreach (var column in grid.RowTemplate.RowColumns.Select(c => c.Field).OfType<InputField>()) Post(column, row, form, files);
                else Post(field, null, form, files);
            }
            RunCalculations();
            RunExecutables();
        }

        /// <summary>Computes the calculations of the current page (per row in panels and grids) and the sums under grid columns.</summary>
        private void RunCalculations()
        {
            foreach (var field in Iterator.CurrentSection.Fields)
            {
                var panel = field as Panel;
                var grid = field as DataGrid;
                if (field is Calculation) ((Calculation)field).Execute(ExecutionContext, CoreModel);
                if (panel != null)
                    foreach (var row in panel.GetPanelRowInstances(CoreModel))
                        foreach (var calculation in panel.GetFields().OfType<Calculation>()) calculation.Execute(ExecutionContext, CoreModel, row);
                if (grid == null) continue;
                var rows = grid.GetRowInstances(CoreModel);
                foreach (var row in rows)
                    foreach (var calculation in grid.RowTemplate.RowColumns.Select(c => c.Field).OfType<Calculation>()) calculation.Execute(ExecutionContext, CoreModel, row);
                foreach (var column in grid.FooterRow != null ? grid.FooterRow.FooterColumns : new List<FooterColumn>())
                {
                    var sum = new Calculation { OutputFields = { column.Field } };
                    sum.CalculationUnits.AddRange(rows.Select(r => new Number((IInput)column.RowColumn.Field, new FieldIdentificator(r.RowInstanceID))));
                    sum.UpdateOutputFields(CoreModel);
                }
            }
        }

        /// <summary>
        /// Adds a row to a panel or grid of the current page ("add:&lt;id&gt;"), or deletes or moves one
        /// ("delete|up|down:&lt;row id&gt;"); gives the id of the element around that panel or grid.
        /// </summary>
        public string ChangeRows(string command)
        {
            var parts = (command ?? "").Split(':');
            if (parts.Length != 2) return null;
            foreach (var field in Iterator.CurrentSection.Fields)
            {
                var panel = field as Panel;
                var grid = field as DataGrid;
                var rows = panel != null ? panel.GetPanelRowInstances(CoreModel).Select(r => r.OuterGuid) : grid != null ? grid.GetRowInstances(CoreModel).Select(r => r.OuterGuid) : null;
                if (rows == null || (parts[0] == "add" ? field.OuterGuid != parts[1] : !rows.Contains(parts[1]))) continue;
                if (panel != null) panel.ChangeRows(CoreModel, parts[0], parts[1]);
                else grid.ChangeRows(CoreModel, parts[0], parts[1]);
                return field.InnerGuid;
            }
            return null;
        }

        private void Post(InputField field, IFieldIdentificator container, NameValueCollection form, HttpFileCollectionBase files)
        {
            if (field.IsHidden || field is Panel || field is DataGrid || field is DataLabel || !field.EvaluateEnabled(CoreModel, container)) return;
            var name = container == null ? field.OuterGuid : container.OuterGuid + "_" + field.OuterGuid;
            if (!(field is FileBox))
            {
                var values = form.GetValues(name);
                field.SetStringValue(values == null ? null : string.Join(";", values), CoreModel, container);
                return;
            }
            if (form[name + "_remove"] != null) field.SetStringValue(null, CoreModel, container);
            var file = files != null ? files[name] : null;
            if (file == null || file.ContentLength == 0) return;
            var id = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(CoreService.Default.Store.Path, "attachments");
            Directory.CreateDirectory(folder);
            file.SaveAs(Path.Combine(folder, id));
            field.SetStringValue(Path.GetFileName(file.FileName.Replace('\\', '/')), CoreModel, container);
            CoreModel.SetValue(field.OuterGuid + ".attachment", container, id);
        }

        /// <summary>Runs each executable of the form whose input values differ from those it last ran with.</summary>
        public void RunExecutables()
        {
            foreach (var executable in Iterator.Document.GetAllFields().OfType<IExecutable>())
            {
                var signature = string.Join("|", executable.Input.Where(i => i != null).Select(i => i.GetStringValue(CoreModel)).Where(v => !string.IsNullOrEmpty(v)));
                if (signature == (executable.GetStringValue(CoreModel) ?? "")) continue;
                if (ExecutionContext != null) ExecutionContext.SecurityLevel = SecurityLevel;
                executable.Execute(ExecutionContext, CoreModel);
                executable.SetStringValue(signature, CoreModel);
            }
        }

        /// <summary>Checks the current page; the problems become the ValidationErrors.</summary>
        public bool ValidateCurrentPage()
        {
            ValidationErrors = Iterator.CurrentSection.Validate(CoreModel);
            return !HasValidationErrors();
        }

        /// <summary>Checks every page the form has with its values, in page order.</summary>
        public bool ValidateAll()
        {
            ValidationErrors = Iterator.Document.Sections.Where(s => s.EvaluateVisible(CoreModel)).SelectMany(s => s.Validate(CoreModel)).ToList();
            return !HasValidationErrors();
        }

        public bool MoveNext()
        {
            return Remember(Iterator.MoveNext(CoreModel));
        }

        public bool MovePrevious()
        {
            return Remember(Iterator.MovePrevious(CoreModel));
        }

        /// <summary>Goes to the page a location starts with (page[,field]), if the form has it with its values.</summary>
        public bool MoveTo(string location)
        {
            var page = (location ?? "").Split(',')[0];
            var section = Iterator.Document.Sections.FirstOrDefault(s => s.SectionID == page && s.EvaluateVisible(CoreModel));
            return Remember(section != null && Iterator.MoveTo(page));
        }

        private bool Remember(bool moved)
        {
            ((CoreModel)CoreModel).SetMeta(LocationKey, Convert.ToString(Iterator.SectionLocation));
            return moved;
        }

        /// <summary>Saves the form as a draft of the user; the first save gives it a reference number.</summary>
        public Instance Save(string userId)
        {
            return Store(userId, false, null);
        }

        /// <summary>Submits the form (through the workflow rule of that name, if the template has a workflow).</summary>
        public Instance Submit(string userId, string flowRuleName)
        {
            return Store(userId, true, flowRuleName);
        }

        private Instance Store(string userId, bool submit, string flowRuleName)
        {
            if (ViewerMode == ViewerMode.Preview) throw new InvalidOperationException("A preview is neither saved nor submitted.");
            var model = (CoreModel)CoreModel;
            var store = CoreService.Default.Store;
            var reference = model.GetMeta(ReferenceKey) ?? (Instance != null ? Instance.ReferenceNumber : null);
            var instance = (reference != null ? store.Find(reference) : null) ?? new Instance();
            if (submit && Template.Flow != null)
            {
                var status = model.GetMeta(StatusKey) ?? "";
                var rule = Template.Flow.Rules.FirstOrDefault(r => r.Name == flowRuleName && (r.FromStatus.Name ?? "") == status);
                if (rule != null)
                {
                    model.SetMeta(StatusKey, rule.ToStatus.Name);
                    model.SetMeta(EndpointKey, rule.Name);
                }
            }
            var consumer = ConsumerContext.Consumer;
            instance.ShortName = Template.ShortName;
            instance.FormID = Template.FormID;
            instance.VersionNumber = Template.VersionNumber;
            instance.InstanceName = Template.Name ?? Iterator.Document.Caption;
            instance.IsSubmitted = submit;
            instance.UserId = userId ?? instance.UserId;
            instance.ConsumerID = consumer.ConsumerID;
            instance.SubmittedByConsumerName = consumer.Name;
            instance.SubmittedByConsumerUsername = consumer.Username;
            instance.SavedWithSecurityLevel = SecurityLevel;
            if (Payment != null)
                instance.Meta = "payment=" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "cardType", Payment.CardTypeName },
                    { "cardNumberMasked", Payment.CardNumberMasked }, { "amount", Payment.AmountResult.ToString(CultureInfo.InvariantCulture) }, { "transactionId", Payment.TransactionId }, { "orderId", Payment.OrderId } });
            Instance = store.Save(instance, XElement.Parse(model.ExtractXml(true, false, true).OuterXml));
            model.SetMeta(ReferenceKey, Instance.ReferenceNumber);
            if (submit && SignedDocument != null)
            {
                Directory.CreateDirectory(Path.Combine(store.Path, "attachments"));
                File.WriteAllBytes(Path.Combine(store.Path, "attachments", Instance.ReferenceNumber + ".signed.pdf"), SignedDocument);
            }
            return Instance;
        }

        public List<Resource> GetAvailableResources()
        {
            if (AvailableResources != null) return AvailableResources;
            var culture = CoreModel != null ? CoreModel.EffectiveUICulture : null;
            return culture == null ? new List<Resource>() : new List<Resource> { new Resource { CultureInfo = new CultureInfo(culture) } };
        }

        // In the session; per request where there is no session; in a plain store outside a web request.
        private static object Get(string key)
        {
            var context = HttpContext.Current;
            if (context != null) return context.Session != null ? context.Session["____viewer." + key] : context.Items["____viewer." + key];
            lock (NoSession)
            {
                object value;
                return NoSession.TryGetValue(key, out value) ? value : null;
            }
        }

        private static void Put(string key, object value)
        {
            var context = HttpContext.Current;
            if (context != null && context.Session != null) context.Session["____viewer." + key] = value;
            else if (context != null) context.Items["____viewer." + key] = value;
            else lock (NoSession) NoSession[key] = value;
        }
    }
}

namespace eDocument.Viewer
{
    /// <summary>The request the viewer makes to the core server when it opens a form.</summary>
    public class ViewerRequest
    {
        public string Referrer { get; set; }
    }

    /// <summary>Creates the context of a form for a request, calling back into the host when the form needs a login or authorization.</summary>
    public class ViewerContextFactory
    {
        public ViewerContextFactory(ViewerSettings settings, Func<RequiresHigherSecurityLevelArgs, bool> requiresHigherSecurityLevel,
            Action<AuthorizeEventArgs> requiresAuthorization, Action<ViewerContext> contextCreated, Action<ViewerRequest> configureRequest)
        {
            Settings = settings;
            RequiresHigherSecurityLevel = requiresHigherSecurityLevel;
            RequiresAuthorization = requiresAuthorization;
            ContextCreated = contextCreated;
            ConfigureRequest = configureRequest;
        }

        public ViewerSettings Settings { get; private set; }

        public Func<RequiresHigherSecurityLevelArgs, bool> RequiresHigherSecurityLevel { get; private set; }

        public Action<AuthorizeEventArgs> RequiresAuthorization { get; private set; }

        public Action<ViewerContext> ContextCreated { get; private set; }

        public Action<ViewerRequest> ConfigureRequest { get; private set; }

        /// <summary>
        /// The context of the form with the id (a short name for a new form, a reference number for a
        /// saved one); initializeCoreModel starts a fresh model rather than the session's.
        /// </summary>
        public ViewerContext Create(ViewerMode mode, bool initializeCoreModel, string userId, string onBehalfOf, ConsumerShareMode shareMode,
            CultureInfo culture, Action<IErrorInformation> raiseError, string id, int? version, Guid consumerId, string copyFromReferenceNumber,
            Uri requestUri, CopySettings copySettings, bool readOnly, int? securityLevel, Device device, IDictionary<string, string> prefillValues,
            string consumerUsername)
        {
            var service = CoreService.Default;
            var session = HttpContext.Current != null ? HttpContext.Current.Session : null;
            var model = initializeCoreModel || session == null ? null : session[ViewerContext.CoreModelKey] as CoreModel;
            var fresh = model == null;
            Instance instance = null;
            GetEDocumentTemplateResponse found;

            if (mode == ViewerMode.Resume)
            {
                instance = service.Store.Find(id);
                if (instance == null || instance.ConsumerID != consumerId)
                    return Fail(raiseError, CoreService.InstanceNotFound, string.Format("Cannot find specified document [{0}]", id));
                if (!string.IsNullOrEmpty(instance.FlowAuthorizationType))
                {
                    // A workflow step: the type the instance names decides who may go on with it.
                    var args = new AuthorizeEventArgs { AuthorizationType = instance.FlowAuthorizationType };
                    if (RequiresAuthorization != null) RequiresAuthorization(args);
                    if (args.IsAuthorized != true) return null;
                }
                else if (instance.IsSubmitted)
                    return Fail(raiseError, "EDOCSERVER-30", "Document has already been submitted!");
                else if (instance.UserId != userId)
                    return Fail(raiseError, CoreService.InstanceNotFound, string.Format("Cannot find specified document [{0}]", id));
                found = service.GetEDocumentTemplate(instance.ShortName, null, instance.VersionNumber);
                if (fresh && found.IsSuccess) model = CoreModel.FromXml(service.Store.LoadData(id) ?? new XElement("data"));
            }
            else if (mode == ViewerMode.Preview)
            {
                // A preview shows the template (version) whose id it is given, whoever publishes it.
                Guid previewId;
                found = Guid.TryParse(id, out previewId) ? service.GetEDocumentTemplate(previewId)
                    : new GetEDocumentTemplateResponse { ErrorCode = CoreService.TemplateNotFound, Message = "Not a preview id: " + id };
            }
            else
            {
                // A device with its own variant of the form gets the variant.
                var variant = device == null ? null : service.Catalog.Templates.FirstOrDefault(t =>
                    string.Equals(t.ParentShortName, id, StringComparison.OrdinalIgnoreCase) && string.Equals(t.DeviceName, device.Name, StringComparison.OrdinalIgnoreCase));
                found = service.GetEDocumentTemplate(variant != null ? variant.ShortName : id, consumerUsername, version);
            }
            if (!found.IsSuccess) return Fail(raiseError, found.ErrorCode, found.Message);
            var template = found.eDocumentTemplate;

            if (mode != ViewerMode.Preview && template.RequiredSecurityLevel > (securityLevel ?? 0) && RequiresHigherSecurityLevel != null &&
                !RequiresHigherSecurityLevel(new RequiresHigherSecurityLevelArgs { RequiredSecurityLevel = template.RequiredSecurityLevel.Value }))
                return null;

            // The form is read in the model's culture if it offers it, else in the one asked for, else in its own.
            var definition = DefinitionReader.Load(template.VersionBinary);
            var cultures = DefinitionReader.Cultures(definition);
            var wanted = model == null ? (culture ?? CultureInfo.CurrentUICulture).Name : model.EffectiveUICulture;
            var chosen = cultures.FirstOrDefault(c => c == wanted) ?? cultures.FirstOrDefault(c => c.Split('-')[0] == wanted.Split('-')[0]) ?? cultures[0];
            var document = DefinitionReader.Read(definition, chosen);

            if (model == null)
            {
                model = new CoreModel();
                if (template.Flow != null) model.SetMeta(ViewerContext.StatusKey, "");
                // The values kept for the user, then those the host gives, fill the fields of the same name.
                var prefill = (mode == ViewerMode.New && userId != null ? service.Store.GetPrefill(userId) : new PrefillData[0])
                    .Select(p => new KeyValuePair<string, string>(p.Key, p.Value)).Concat(prefillValues ?? new Dictionary<string, string>());
                foreach (var value in prefill)
                {
                    var field = document.GetFirstFieldWithName(value.Key) as InputField;
                    if (field != null) field.SetStringValue(value.Value, model);
                }
            }
            model.EffectiveUICulture = chosen;
            if (session != null) session[ViewerContext.CoreModelKey] = model;

            var iterator = new eDocumentIterator(document);
            var location = model.GetMeta(ViewerContext.LocationKey);
            if (location == null || !document.Sections.Any(s => s.SectionID == location && s.EvaluateVisible(model)) || !iterator.MoveTo(location))
                iterator.MoveNext(model);

            var consumerContext = service.GetConsumerContext(consumerId).ConsumerContext;
            var publication = service.Catalog.FindTemplate(template.ShortName) != null ? service.Catalog.FindTemplate(template.ShortName).PublicationFor(consumerUsername) : null;
            var subscription = new SubscriptionContext { DifiSign = publication != null && publication.DifiSign };
            if (ConfigureRequest != null) ConfigureRequest(new ViewerRequest());
            var context = new ViewerContext
            {
                ViewerMode = mode,
                Template = template,
                Iterator = iterator,
                CoreModel = model,
                ConsumerContext = consumerContext,
                SubscriptionContext = subscription,
                SecurityLevel = securityLevel,
                Instance = instance,
                AvailableResources = cultures.Select(c => new Resource { CultureInfo = new CultureInfo(c) }).ToList(),
                ExecutionContext = new ViewerExecutionContext
                {
                    SecurityLevel = securityLevel,
                    Consumer = consumerContext != null ? consumerContext.Consumer : null,
                    Subscription = subscription
                }
            };
            if (ContextCreated != null) ContextCreated(context);
            return context;
        }

        private static ViewerContext Fail(Action<IErrorInformation> raiseError, string code, string message)
        {
            raiseError(new ViewerError { ErrorCode = code, Message = message });
            return null;
        }

        private class ViewerError : IErrorInformation
        {
            public void Log()
            {
            }

            public string Message { get; set; }

            public string ErrorCode { get; set; }

            public string ErrorReference { get; set; }
        }
    }
}
