// Stand-in for the eDocument forms engine (eDocument.Viewer): reads a template's form definition
// (the XML kept as the version's binary) into a Document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eDocument.Controls;
using eDocument.Controls.Calculation;

namespace eDocument.DOM
{
    /// <summary>
    /// The definition: &lt;form caption culture summaryHelp payment paymentField&gt; with &lt;readMore&gt;&lt;item url target&gt;text&lt;/item&gt;&lt;/readMore&gt;
    /// and &lt;page id caption mapCaption help explanation summaryCaption layout&gt; elements. A page holds fields:
    /// text, number, date, ssn, choice (type radio|dropdown|checkbox, with &lt;option name&gt;caption&lt;/option&gt;), file, hidden,
    /// label, panel (min, max, holding fields), grid (min, max, rownumbers; its fields are the columns, &lt;footer column id
    /// caption/&gt; a label under a column summing it), autocomplete (with options: name the item's id, text the suggestion) and
    /// calc (output: the ids of the fields it writes; units: field ids and + - * / between, e.g. "A * B", or sources: ids
    /// summed; precision, default 2; delay; absolute). Every field has id (a JS-safe identifier) and may have name, caption, help,
    /// explanation, summaryCaption, required, hidden, enabled, x, y and query; &lt;if field op value/&gt; children (op a
    /// LogicalOperator, default Equals; conditions="all" for all of them) decide when a field or page shows. A date may have
    /// calendar="true" and dayNames (Full, Short, FirstLetter, FirstTwoLetters, Shortest, or none) over the calendar. An ssn may
    /// have signer="true" and afterIdPorten (Editable, DisabledAndDisplay, Hidden: how it shows once an ID-porten login filled it).
    /// validator and prefill hold plug-ins (Controls/Plugins.cs). The form's cultures (space-separated, default its
    /// culture) are the languages it is offered in; a text attribute X has its translation in X.&lt;culture&gt; (e.g.
    /// caption.en), an option's in text.&lt;culture&gt;. receiptText and receiptEmail (a field's name) are for the receipt.
    /// </summary>
    internal static class DefinitionReader
    {
        [ThreadStatic]
        private static string _culture;

        public static Document Read(byte[] definition)
        {
            return Read(Load(definition), null);
        }

        public static XElement Load(byte[] definition)
        {
            using (var stream = new MemoryStream(definition))
                return XDocument.Load(stream).Root;
        }

        /// <summary>The languages the form is offered in, its own first.</summary>
        public static List<string> Cultures(XElement form)
        {
            var own = (string)form.Attribute("culture") ?? "nb-NO";
            var cultures = ((string)form.Attribute("cultures") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            cultures.Remove(own);
            cultures.Insert(0, own);
            return cultures;
        }

        public static Document Read(XElement form)
        {
            return Read(form, null);
        }

        /// <summary>The form with its texts in the culture (where the definition translates them).</summary>
        public static Document Read(XElement form, string culture)
        {
            _culture = culture;
            var document = new Document
            {
                ShortName = (string)form.Attribute("shortname"),
                VersionNumber = (int?)form.Attribute("version") ?? 0,
                Caption = Text(form, "caption"),
                Culture = (string)form.Attribute("culture") ?? "nb-NO",
                Cultures = Cultures(form),
                SummaryPageHelpText = Text(form, "summaryHelp"),
                ReceiptText = Text(form, "receiptText"),
                ReceiptEmailField = (string)form.Attribute("receiptEmail"),
                PaymentAmount = (decimal?)form.Attribute("payment") ?? 0m,
                PaymentField = (string)form.Attribute("paymentField"),
                ReadMoreControl = ReadMore(form.Element("readMore"))
            };

            foreach (var p in form.Elements("page"))
            {
                var section = new Section
                {
                    SectionID = (string)p.Attribute("id"),
                    Caption = Text(p, "caption"),
                    DocumentMapCaption = Text(p, "mapCaption"),
                    HelpText = Text(p, "help"),
                    Explanation = Text(p, "explanation"),
                    SummaryPageCaption = Text(p, "summaryCaption") ?? Text(p, "caption"),
                    Layout = (Layout)Enum.Parse(typeof(Layout), (string)p.Attribute("layout") ?? "basic"),
                    ReadMoreControl = ReadMore(p.Element("readMore"))
                };
                ReadFields(p, section, section, document);
                document.Sections.Add(section);
            }

            // Conditions name fields anywhere in the form, so they are read once every field exists.
            foreach (var p in form.Elements("page"))
            {
                var section = document.Sections.First(s => s.SectionID == (string)p.Attribute("id"));
                section.VisibleConditions = Conditions(p, document);
                foreach (var f in p.Descendants().Where(e => e.Attribute("id") != null && e.Name != "page"))
                {
                    var field = document.GetAllFields().FirstOrDefault(x => x.OuterGuid == (string)f.Attribute("id"));
                    if (field == null) continue;
                    field.VisibleConditions = Conditions(f, document);
                    field.VisibleConditions.FieldCollection.Add(field);
                    foreach (var condition in field.VisibleConditions) condition.ConditionField.Dependents.Add(field);
                    if (field is Calculation) ReadCalculation((Calculation)field, f, document);
                    if (field is PluginField) ((PluginField)field).Configure(f, document);
                }
            }
            return document;
        }

        private static void ReadFields(XElement parent, IFieldContainer container, Section section, Document document)
        {
            var position = 0;
            foreach (var e in parent.Elements())
            {
                var field = Create(e);
                if (field == null) continue;
                position += 10;
                field.OuterGuid = (string)e.Attribute("id");
                field.Name = (string)e.Attribute("name") ?? field.OuterGuid;
                field.Caption = Text(e, "caption");
                field.IsHidden = (bool?)e.Attribute("hidden") ?? false;
                field.XPos = (int?)e.Attribute("x") ?? 0;
                field.YPos = (int?)e.Attribute("y") ?? position;
                field.RetrieveValueFromQueryStringParameter = (string)e.Attribute("query");
                field.Parent = section;
                field.ParentPanel = container as Panel;
                field.ParentGrid = container as DataGrid;

                var input = field as InputField;
                if (input != null)
                {
                    input.HelpText = Text(e, "help");
                    input.Explanation = Text(e, "explanation");
                    input.SummaryPageCaption = Text(e, "summaryCaption") ?? field.Caption;
                    input.Required = (bool?)e.Attribute("required") ?? false;
                    input.Enabled = (bool?)e.Attribute("enabled") ?? true;
                    input.ShowBuiltInCaption = true;
                }

                var options = field is MultipleChoiceControl ? ((MultipleChoiceControl)field).Options : field is Autocomplete ? ((Autocomplete)field).Options : null;
                if (options != null)
                    foreach (var o in e.Elements("option"))
                        options.Add(new FieldOption { Name = (string)o.Attribute("name") ?? o.Value, Caption = Text(o, "text") ?? o.Value });

                var panel = field as Panel;
                if (panel != null)
                {
                    panel.MinRows = (int?)e.Attribute("min") ?? 1;
                    panel.MaxRows = (int?)e.Attribute("max") ?? 1;
                    panel.EnableAdd = panel.EnableDelete = panel.MaxRows > panel.MinRows;
                    ReadFields(e, panel, section, document);
                }

                var grid = field as DataGrid;
                if (grid != null)
                {
                    grid.MinRows = (int?)e.Attribute("min") ?? 1;
                    grid.MaxRows = (int?)e.Attribute("max") ?? 10;
                    grid.EnableAdd = grid.EnableDelete = grid.MaxRows > grid.MinRows;
                    grid.ShowRowNumber = (bool?)e.Attribute("rownumbers") ?? false;
                    ReadFields(e, grid, section, document);
                    grid.FooterRow = new FooterRow();
                    foreach (var footer in e.Elements("footer"))
                        grid.FooterRow.FooterColumns.Add(new FooterColumn
                        {
                            RowColumn = grid.RowTemplate.RowColumns.First(c => c.Field.OuterGuid == (string)footer.Attribute("column")),
                            Field = new DataLabel { OuterGuid = (string)footer.Attribute("id"), Name = (string)footer.Attribute("id"), Caption = Text(footer, "caption"), SummaryPageCaption = Text(footer, "caption"), Parent = section, ParentGrid = grid }
                        });
                }

                var ssn = field as SocialSecurityNumberBox;
                if (ssn != null) ssn.Signer = (bool?)e.Attribute("signer") ?? false;
                if (ssn != null && e.Attribute("afterIdPorten") != null) ssn.ViewModeAfterIdPortenPrefill = (SocialSecurityNumberBox.ViewModeAfterIdPortenPrefillTypes)Enum.Parse(typeof(SocialSecurityNumberBox.ViewModeAfterIdPortenPrefillTypes), (string)e.Attribute("afterIdPorten"));

                var file = field as FileBox;
                if (file != null) file.AllowedExtensions = (string)e.Attribute("extensions");

                if (container is Panel) ((Panel)container).Fields.Add(field);
                else if (container is DataGrid) ((DataGrid)container).RowTemplate.RowColumns.Add(new RowColumn { Field = field });
                else section.Fields.Add(field);
            }
        }

        private static Field Create(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "text": return new TextBox { MaxLength = (int?)e.Attribute("maxLength") ?? 0 };
                case "number": return new NumberBox();
                case "date":
                    if ((bool?)e.Attribute("calendar") != true) return new DateBox();
                    var days = (string)e.Attribute("dayNames") ?? "Full";
                    return new DateCalendarBox { ShowDayHeader = days != "none", DayNameFormat = days == "none" ? 0 : (System.Web.UI.WebControls.DayNameFormat)Enum.Parse(typeof(System.Web.UI.WebControls.DayNameFormat), days, true) };
                case "ssn": return new SocialSecurityNumberBox();
                case "file": return new FileBox();
                case "hidden": return new HiddenBox();
                case "label": return new DataLabel();
                case "panel": return new Panel();
                case "grid": return new DataGrid();
                case "autocomplete": return new Autocomplete();
                case "calc": return new Calculation();
                case "validator": return new ValidatorField();
                case "prefill": return new PrefillField();
                case "choice":
                    switch ((string)e.Attribute("type") ?? "radio")
                    {
                        case "dropdown": return new DropDownList { InsertBlankItem = true };
                        case "checkbox": return new CheckBoxList();
                        default: return new RadioButtonList();
                    }
                default: return null;
            }
        }

        private static void ReadCalculation(Calculation calculation, XElement e, Document document)
        {
            Func<string, InputField> field = id => document.GetAllFields().OfType<InputField>().FirstOrDefault(f => f.OuterGuid == id)
                ?? throw new InvalidDataException("A calculation names a field the form does not have: " + id);
            var split = new[] { ' ' };
            calculation.Precision = (int?)e.Attribute("precision") ?? 2;
            calculation.DelayCalculation = (bool?)e.Attribute("delay") ?? false;
            calculation.Absolute = (bool?)e.Attribute("absolute") ?? false;
            foreach (var id in ((string)e.Attribute("output") ?? "").Split(split, StringSplitOptions.RemoveEmptyEntries)) calculation.OutputFields.Add(field(id));
            foreach (var id in ((string)e.Attribute("sources") ?? "").Split(split, StringSplitOptions.RemoveEmptyEntries)) calculation.SourceFields.Add(field(id));
            foreach (var unit in ((string)e.Attribute("units") ?? "").Split(split, StringSplitOptions.RemoveEmptyEntries))
                calculation.CalculationUnits.Add(unit == "+" ? new AdditionOperator() : unit == "-" ? new SubtractionOperator() : unit == "*" ? new MultiplicationOperator()
                    : unit == "/" ? (CalculationUnit)new DivisionOperator() : new Number(field(unit)));
        }

        private static ConditionCollection Conditions(XElement e, Document document)
        {
            var conditions = new ConditionCollection { All = (string)e.Attribute("conditions") == "all" };
            foreach (var c in e.Elements("if"))
            {
                var field = document.GetFirstFieldWithName((string)c.Attribute("field"));
                if (field == null) throw new InvalidDataException("A condition names a field the form does not have: " + (string)c.Attribute("field"));
                var op = (LogicalOperator)Enum.Parse(typeof(LogicalOperator), (string)c.Attribute("op") ?? "Equals", true);
                var value = (string)c.Attribute("value");
                var choice = field as MultipleChoiceControl;
                conditions.Add(new Condition { ConditionField = field, LogicalOperator = op, ConditionValue = choice != null && value != null ? (object)choice.Options.GetWithName(value) : value });
                var input = field as InputField;
                if (input != null) input.IsPageConditionInput |= e.Name == "page";
            }
            return conditions;
        }

        /// <summary>The attribute's text in the culture being read (full name, then language), else as written.</summary>
        private static string Text(XElement e, string name)
        {
            if (_culture != null)
            {
                var translated = e.Attribute(name + "." + _culture) ?? e.Attribute(name + "." + _culture.Split('-')[0]);
                if (translated != null) return translated.Value;
            }
            return (string)e.Attribute(name);
        }

        private static ReadMoreControl ReadMore(XElement e)
        {
            if (e == null) return new ReadMoreControl();
            return new ReadMoreControl
            {
                ReadMoreItems = e.Elements("item").Select(i => new ReadMoreItem { Url = (string)i.Attribute("url"), Target = (string)i.Attribute("target"), Caption = Text(i, "text") ?? i.Value }).ToList()
            };
        }
    }
}
