// Stand-in for the eDocument forms engine (eDocument.Viewer): reads a template's form definition
// (the XML kept as the version's binary) into a Document.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eDocument.Controls;

namespace eDocument.DOM
{
    /// <summary>
    /// The definition: &lt;form caption culture summaryHelp payment paymentField&gt; with &lt;readMore&gt;&lt;item url target&gt;text&lt;/item&gt;&lt;/readMore&gt;
    /// and &lt;page id caption mapCaption help explanation summaryCaption layout&gt; elements. A page holds fields:
    /// text, number, date, ssn, choice (type radio|dropdown|checkbox, with &lt;option name&gt;caption&lt;/option&gt;), file, hidden,
    /// label and panel (min, max, holding fields). Every field has id (a JS-safe identifier) and may have name, caption, help,
    /// explanation, summaryCaption, required, hidden, enabled, x, y and query; &lt;if field op value/&gt; children (op a
    /// LogicalOperator, default Equals; conditions="all" for all of them) decide when a field or page shows.
    /// </summary>
    internal static class DefinitionReader
    {
        public static Document Read(byte[] definition)
        {
            using (var stream = new MemoryStream(definition))
                return Read(XDocument.Load(stream).Root);
        }

        public static Document Read(XElement form)
        {
            var document = new Document
            {
                ShortName = (string)form.Attribute("shortname"),
                VersionNumber = (int?)form.Attribute("version") ?? 0,
                Caption = (string)form.Attribute("caption"),
                Culture = (string)form.Attribute("culture") ?? "nb-NO",
                SummaryPageHelpText = (string)form.Attribute("summaryHelp"),
                PaymentAmount = (decimal?)form.Attribute("payment") ?? 0m,
                PaymentField = (string)form.Attribute("paymentField"),
                ReadMoreControl = ReadMore(form.Element("readMore"))
            };

            foreach (var p in form.Elements("page"))
            {
                var section = new Section
                {
                    SectionID = (string)p.Attribute("id"),
                    Caption = (string)p.Attribute("caption"),
                    DocumentMapCaption = (string)p.Attribute("mapCaption"),
                    HelpText = (string)p.Attribute("help"),
                    Explanation = (string)p.Attribute("explanation"),
                    SummaryPageCaption = (string)p.Attribute("summaryCaption") ?? (string)p.Attribute("caption"),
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
                field.Caption = (string)e.Attribute("caption");
                field.IsHidden = (bool?)e.Attribute("hidden") ?? false;
                field.XPos = (int?)e.Attribute("x") ?? 0;
                field.YPos = (int?)e.Attribute("y") ?? position;
                field.RetrieveValueFromQueryStringParameter = (string)e.Attribute("query");
                field.Parent = container;

                var input = field as InputField;
                if (input != null)
                {
                    input.HelpText = (string)e.Attribute("help");
                    input.Explanation = (string)e.Attribute("explanation");
                    input.SummaryPageCaption = (string)e.Attribute("summaryCaption") ?? field.Caption;
                    input.Required = (bool?)e.Attribute("required") ?? false;
                    input.Enabled = (bool?)e.Attribute("enabled") ?? true;
                    input.ShowBuiltInCaption = true;
                }

                var choice = field as MultipleChoiceControl;
                if (choice != null)
                    foreach (var o in e.Elements("option"))
                        choice.Options.Add(new FieldOption { Name = (string)o.Attribute("name") ?? o.Value, Caption = o.Value });

                var panel = field as Panel;
                if (panel != null)
                {
                    panel.MinRows = (int?)e.Attribute("min") ?? 1;
                    panel.MaxRows = (int?)e.Attribute("max") ?? 1;
                    panel.EnableAdd = panel.EnableDelete = panel.MaxRows > panel.MinRows;
                    ReadFields(e, panel, section, document);
                }

                var ssn = field as SocialSecurityNumberBox;
                if (ssn != null) ssn.Signer = (bool?)e.Attribute("signer") ?? false;

                var file = field as FileBox;
                if (file != null) file.AllowedExtensions = (string)e.Attribute("extensions");

                if (container is Panel) ((Panel)container).Fields.Add(field);
                else section.Fields.Add(field);
            }
        }

        private static Field Create(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "text": return new TextBox { MaxLength = (int?)e.Attribute("maxLength") ?? 0 };
                case "number": return new NumberBox();
                case "date": return (bool?)e.Attribute("calendar") == true ? new DateCalendarBox { ShowDayHeader = true } : new DateBox();
                case "ssn": return new SocialSecurityNumberBox();
                case "file": return new FileBox();
                case "hidden": return new HiddenBox();
                case "label": return new DataLabel();
                case "panel": return new Panel();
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

        private static ReadMoreControl ReadMore(XElement e)
        {
            if (e == null) return null;
            return new ReadMoreControl
            {
                ReadMoreItems = e.Elements("item").Select(i => new ReadMoreItem { Url = (string)i.Attribute("url"), Target = (string)i.Attribute("target"), Caption = i.Value }).ToList()
            };
        }
    }
}
