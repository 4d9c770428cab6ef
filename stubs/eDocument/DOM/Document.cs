// Stand-in for the eDocument forms engine (eDocument.Viewer): the form document built from a
// template's definition: pages (sections) holding fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using eDocument.Controls;
using eDocument.Core.Model;

namespace eDocument.DOM
{
    public enum Layout
    {
        absolute,
        basic,
        table,
        Stacked
    }

    [Serializable]
    public class ReadMoreItem
    {
        public string Target { get; set; }

        public string Url { get; set; }

        public string Caption { get; set; }

        /// <summary>The address the link goes to.</summary>
        public string GetNavigateUrl()
        {
            return Url;
        }
    }

    [Serializable]
    public class ReadMoreControl
    {
        private List<ReadMoreItem> _items = new List<ReadMoreItem>();

        public List<ReadMoreItem> ReadMoreItems
        {
            get { return _items; }
            set { _items = value; }
        }
    }

    /// <summary>A page of the form.</summary>
    [Serializable]
    public class Section : IFieldContainer
    {
        private List<Field> _fields = new List<Field>();

        public string SectionID { get; set; }

        public string Caption { get; set; }

        /// <summary>The caption in the list of pages; the caption when empty.</summary>
        public string DocumentMapCaption { get; set; }

        public string HelpText { get; set; }

        public string Explanation { get; set; }

        public string SummaryPageCaption { get; set; }

        public Layout Layout { get; set; }

        public List<Field> Fields
        {
            get { return _fields; }
            set { _fields = value; }
        }

        public ReadMoreControl ReadMoreControl { get; set; }

        /// <summary>When the page is part of the form; null or empty: always.</summary>
        public ConditionCollection VisibleConditions { get; set; }

        /// <summary>Where the page is, as the viewer's links name it.</summary>
        public object SectionLocation
        {
            get { return SectionID; }
        }

        public int FieldCount
        {
            get { return Fields.Count; }
        }

        public bool EvaluateVisible(ICoreModel model)
        {
            return VisibleConditions == null || VisibleConditions.Evaluate(model, null);
        }

        /// <summary>Whether the field is on the page, also in a panel or a grid of it.</summary>
        public bool ContainsField(Field field)
        {
            return GetAllFields().Contains(field);
        }

        /// <summary>The page's fields, those in its panels and grids (columns and footer fields) included.</summary>
        public IEnumerable<Field> GetAllFields()
        {
            foreach (var field in Fields)
            {
                yield return field;
                var panel = field as Panel;
                if (panel != null) foreach (var inner in panel.GetFields()) yield return inner;
                var grid = field as DataGrid;
                if (grid != null) foreach (var column in grid.RowTemplate.RowColumns) yield return column.Field;
                if (grid != null && grid.FooterRow != null) foreach (var column in grid.FooterRow.FooterColumns) yield return column.Field;
            }
        }

        /// <summary>Whether every shown field on the page has a valid value.</summary>
        public bool IsValid(ICoreModel consumer)
        {
            return Validate(consumer).Count == 0;
        }

        /// <summary>The problems with the values of the page's shown fields: required fields left empty, numbers and dates that are not.</summary>
        public List<ValidateResult> Validate(ICoreModel model)
        {
            var results = new List<ValidateResult>();
            foreach (var field in Fields.OfType<InputField>())
            {
                if (!field.EvaluateVisible(model, null, false)) continue;
                var panel = field as Panel;
                var grid = field as DataGrid;
                if (panel != null || grid != null)
                {
                    var rows = panel != null ? panel.GetPanelRowInstances(model) : (IEnumerable<IFieldIdentificator>)grid.GetRowInstances(model);
                    var inners = panel != null ? panel.GetFields() : grid.RowTemplate.RowColumns.Select(c => c.Field);
                    foreach (var row in rows)
                        foreach (var inner in inners.OfType<InputField>().Where(f => f.EvaluateVisible(model, row, false)))
                            Check(inner, model, row, results);
                }
                else
                {
                    Check(field, model, null, results);
                }
            }
            results.AddRange(RunValidators(model));
            return results;
        }

        private void Check(InputField field, ICoreModel model, IFieldIdentificator container, List<ValidateResult> results)
        {
            string message = null;
            if (field.IsEmpty(model, container))
            {
                if (field.Required) message = Message("Required");
            }
            else if (field is NumberBox && ((NumberBox)field).GetValue(model, container) == null)
                message = Message("NotANumber");
            else if (field is DateBox && ((DateBox)field).GetValue(model, container) == null)
                message = Message("NotADate");
            else if (field is FileBox && !((FileBox)field).IsAllowed(field.GetStringValue(model, container)))
                message = string.Format(Message("NotAllowedFileType"), ((FileBox)field).AllowedExtensions);
            if (message != null)
                results.Add(new ValidateResult { IsValid = false, ErrorMessage = message, Field = field, Container = container, Page = this });
        }

        /// <summary>The page's custom validators (plug-ins) that fail, with this page on their results.</summary>
        private IEnumerable<ValidateResult> RunValidators(ICoreModel model)
        {
            foreach (var validator in Fields.OfType<eDocument.Controls.Validators.IValidator>())
            {
                var result = validator.Validate(new eDocument.Integration.Validator.ValidateRequest(model, null));
                if (result == null || result.IsValid) continue;
                result.Page = this;
                yield return result;
            }
        }

        private static string Message(string name)
        {
            return eDocument.Core.Resources.ValidationMessages.ResourceManager.GetString(name, System.Threading.Thread.CurrentThread.CurrentUICulture);
        }
    }

    /// <summary>A form: its pages, with the template it was built from.</summary>
    [Serializable]
    public class Document
    {
        private List<Section> _sections = new List<Section>();

        public string ShortName { get; set; }

        public int VersionNumber { get; set; }

        public string Caption { get; set; }

        /// <summary>The culture the form is written in, e.g. nb-NO.</summary>
        public string Culture { get; set; }

        /// <summary>The cultures the form is offered in, its own first.</summary>
        public List<string> Cultures { get; set; }

        /// <summary>The text the receipt shows, or null.</summary>
        public string ReceiptText { get; set; }

        /// <summary>The name of the field holding the e-mail address the receipt goes to, or null.</summary>
        public string ReceiptEmailField { get; set; }

        public string SummaryPageHelpText { get; set; }

        public ReadMoreControl ReadMoreControl { get; set; }

        /// <summary>A fixed amount to pay, in kroner; 0 for none.</summary>
        public decimal PaymentAmount { get; set; }

        /// <summary>The name of a number field whose value is the amount to pay, or null.</summary>
        public string PaymentField { get; set; }

        public List<Section> Sections
        {
            get { return _sections; }
            set { _sections = value; }
        }

        /// <summary>Every field of the form, those in panels and grids included.</summary>
        public IEnumerable<Field> GetAllFields()
        {
            return Sections.SelectMany(s => s.GetAllFields());
        }

        public Field GetFirstFieldWithName(string name)
        {
            return GetAllFields().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The identity-number fields of the people who sign the form.</summary>
        public IEnumerable<SocialSecurityNumberBox> GetSigners(ICoreModel model)
        {
            return GetAllFields().OfType<SocialSecurityNumberBox>().Where(f => f.Signer && f.EvaluateVisible(model, null, true)).ToList();
        }

        /// <summary>The schema of the form's data: one element per field, named by the field's name, in page order.</summary>
        public XmlSchema GetXsd()
        {
            var schema = new XmlSchema { ElementFormDefault = XmlSchemaForm.Qualified };
            var sequence = new XmlSchemaSequence();
            foreach (var field in Sections.SelectMany(s => s.Fields).OfType<InputField>())
                sequence.Items.Add(ElementOf(field));
            schema.Items.Add(new XmlSchemaElement { Name = XmlConvert.EncodeLocalName(ShortName ?? "form"), SchemaType = new XmlSchemaComplexType { Particle = sequence } });
            var set = new XmlSchemaSet();
            set.Add(schema);
            set.Compile();
            return schema;
        }

        private static XmlSchemaElement ElementOf(InputField field)
        {
            var element = new XmlSchemaElement { Name = XmlConvert.EncodeLocalName(field.Name ?? field.OuterGuid), MinOccurs = field.Required ? 1 : 0 };
            var panel = field as Panel;
            var grid = field as DataGrid;
            if (panel != null || grid != null)
            {
                var inner = new XmlSchemaSequence();
                foreach (var f in (panel != null ? panel.GetFields() : grid.RowTemplate.RowColumns.Select(c => c.Field)).OfType<InputField>()) inner.Items.Add(ElementOf(f));
                var maxRows = panel != null ? panel.MaxRows : grid.MaxRows;
                element.MaxOccursString = maxRows > 0 ? maxRows.ToString() : "unbounded";
                element.SchemaType = new XmlSchemaComplexType { Particle = inner };
                return element;
            }
            var type = field is NumberBox ? "decimal" : field is DateBox ? "date" : "string";
            element.SchemaTypeName = new XmlQualifiedName(type, XmlSchema.Namespace);
            return element;
        }
    }
}
