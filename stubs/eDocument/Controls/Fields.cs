// Stand-in for the eDocument forms engine (eDocument.Viewer): the form's fields, each reading and
// writing its value in the form model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using eDocument.Core.Model;

namespace eDocument.Controls
{
    /// <summary>Marks a field property the portal's views may show (under Alias, or the property's name).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UiAttribute : Attribute
    {
        public string Alias { get; set; }
    }

    /// <summary>Something that holds fields: a page, a panel or a grid.</summary>
    public interface IFieldContainer
    {
        bool ContainsField(Field field);
    }

    public interface IFocusable
    {
        string OuterGuid { get; }
    }

    public interface IDisableable
    {
        bool EvaluateEnabled(ICoreModel model, IFieldIdentificator container);
    }

    /// <summary>A field whose value is checked when the page is left.</summary>
    public interface IValidationable
    {
    }

    /// <summary>A field that is never shown (it carries a value or does work).</summary>
    public interface INonVisual
    {
    }

    public interface IInput
    {
        string OuterGuid { get; }
        string HelpText { get; }
        string Explanation { get; }
        string SummaryPageCaption { get; }
        bool HideOnSummaryPage { get; }
        int TabIndex { get; set; }
        bool IsEmpty(ICoreModel model, IFieldIdentificator container = null);
        string GetStringValue(ICoreModel model, IFieldIdentificator container = null);
        void SetStringValue(string value, ICoreModel model, IFieldIdentificator container = null);
    }

    [Serializable]
    public abstract class Field : IComparable<Field>
    {
        private string _innerGuid;

        /// <summary>The field's id in the form definition and in the model; safe as a JS identifier.</summary>
        public string OuterGuid { get; set; }

        /// <summary>The id of the element around the field.</summary>
        public string InnerGuid
        {
            get { return _innerGuid ?? OuterGuid + "_outer"; }
            set { _innerGuid = value; }
        }

        /// <summary>The field's name in the form's data (e.g. UTFYLLER_FNR).</summary>
        public string Name { get; set; }

        [Ui]
        public string Caption { get; set; }

        /// <summary>A query-string parameter whose value fills the field when it is empty.</summary>
        public string RetrieveValueFromQueryStringParameter { get; set; }

        public int XPos { get; set; }

        public int YPos { get; set; }

        public bool IsHidden { get; set; }

        public bool UseRelativePositioning { get; set; }

        /// <summary>The page the field sits on (also for a field in a panel or a grid).</summary>
        public IFieldContainer Parent { get; set; }

        /// <summary>The panel the field repeats in, or null.</summary>
        public Panel ParentPanel { get; set; }

        /// <summary>The grid the field is a column (or footer field) of, or null.</summary>
        public DataGrid ParentGrid { get; set; }

        /// <summary>The panel or grid whose rows the field repeats in, or null.</summary>
        internal InputField RowContainer
        {
            get { return (InputField)ParentPanel ?? ParentGrid; }
        }

        public ConditionCollection VisibleConditions { get; set; }

        /// <summary>The fields whose conditions read this field (DefinitionReader fills it).</summary>
        internal List<Field> Dependents = new List<Field>();

        /// <summary>Where the field is: the ids from its page down to itself, comma-separated.</summary>
        public string Location
        {
            get
            {
                var parts = new List<string> { OuterGuid };
                if (RowContainer != null) parts.Insert(0, RowContainer.OuterGuid);
                var section = Parent as eDocument.DOM.Section;
                if (section != null) parts.Insert(0, Convert.ToString(section.SectionLocation));
                return string.Join(",", parts);
            }
        }

        /// <summary>Whether the field shows: not hidden and its conditions hold (and, with parents, its panel shows).</summary>
        public virtual bool EvaluateVisible(ICoreModel model, IFieldIdentificator container, bool includeParents)
        {
            if (IsHidden) return false;
            if (VisibleConditions != null && VisibleConditions.Count > 0 && !VisibleConditions.Evaluate(model, container)) return false;
            return !includeParents || RowContainer == null || RowContainer.EvaluateVisible(model, null, true);
        }

        /// <summary>The value as the summary page and receipts show it.</summary>
        public virtual string GetPresentationStringValue(ICoreModel model, IFieldIdentificator container)
        {
            return null;
        }

        /// <summary>Top to bottom, then left to right.</summary>
        public int CompareTo(Field other)
        {
            if (other == null) return 1;
            var c = YPos.CompareTo(other.YPos);
            return c != 0 ? c : XPos.CompareTo(other.XPos);
        }

        public override string ToString()
        {
            return GetType().Name + " " + OuterGuid;
        }
    }

    [Serializable]
    public abstract class InputField : Field, IInput, IFocusable, IDisableable
    {
        private bool _enabled = true;

        [Ui]
        public string HelpText { get; set; }

        [Ui]
        public string Explanation { get; set; }

        public string SummaryPageCaption { get; set; }

        public bool HideOnSummaryPage { get; set; }

        public int TabIndex { get; set; }

        public bool Required { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool ShowBuiltInCaption { get; set; }

        /// <summary>Whether a page condition reads this field.</summary>
        public bool IsPageConditionInput { get; set; }

        public virtual string GetStringValue(ICoreModel model, IFieldIdentificator container = null)
        {
            return model.GetValue(OuterGuid, container);
        }

        public virtual void SetStringValue(string value, ICoreModel model, IFieldIdentificator container = null)
        {
            model.SetValue(OuterGuid, container, value);
        }

        public virtual bool IsEmpty(ICoreModel model, IFieldIdentificator container = null)
        {
            return string.IsNullOrWhiteSpace(GetStringValue(model, container));
        }

        public override string GetPresentationStringValue(ICoreModel model, IFieldIdentificator container)
        {
            return GetStringValue(model, container);
        }

        /// <summary>Enabled, and not locked in the model (a locked field keeps a value the server gave).</summary>
        public virtual bool EvaluateEnabled(ICoreModel model, IFieldIdentificator container)
        {
            var locks = model as CoreModel;
            return Enabled && (locks == null || !locks.IsLocked(OuterGuid, container));
        }

        public void SetLock(ICoreModel model, IFieldIdentificator container, bool locked)
        {
            var locks = model as CoreModel;
            if (locks != null) locks.SetLocked(OuterGuid, container, locked);
        }

        /// <summary>
        /// The script the field's onchange runs: the condition functions (ConditionScript) of the fields whose
        /// visibility depends on it, and on those, on the same page and in the same panel or grid (the row's
        /// function, condition_&lt;row&gt;_&lt;field&gt;, when container names the row).
        /// </summary>
        public virtual void GetOnClickValue(StringBuilder script, IFieldIdentificator container)
        {
            var found = new List<Field>();
            for (var i = -1; i < found.Count; i++)
                foreach (var d in (i < 0 ? this : found[i]).Dependents)
                    if (!found.Contains(d) && d.Parent == Parent && d.RowContainer == RowContainer) found.Add(d);
            foreach (var d in found)
                script.Append("condition_" + (container != null && RowContainer != null ? container.OuterGuid + "_" : "") + d.OuterGuid + "();");
        }

        /// <summary>The calculations on the field's page that read it, and for a grid column the footer sum under it.</summary>
        public List<Calculation.Calculation> Calculations(ICoreModel model)
        {
            var result = new List<Calculation.Calculation>();
            var section = Parent as eDocument.DOM.Section;
            if (section == null) return result;
            foreach (var calculation in section.GetAllFields().OfType<Calculation.Calculation>())
                if (calculation.SourceFields.Contains(this) || calculation.CalculationUnits.OfType<Calculation.Number>().Any(n => n.SourceField == this))
                    result.Add(calculation);
            if (ParentGrid != null && ParentGrid.FooterRow != null)
                foreach (var column in ParentGrid.FooterRow.FooterColumns.Where(c => c.RowColumn != null && c.RowColumn.Field == this))
                    result.Add(new Calculation.Calculation { OutputFields = { column.Field } });
            return result;
        }
    }

    [Serializable]
    public class TextBox : InputField, IValidationable
    {
        public int MaxLength { get; set; }

        [Ui(Alias = "align")]
        public string InputTextAlignment { get; set; }
    }

    [Serializable]
    public class NumberBox : TextBox
    {
        /// <summary>The number in the field (a comma or a point as the decimal mark), null when empty or not a number.</summary>
        public decimal? GetValue(ICoreModel model, IFieldIdentificator container)
        {
            return ParseNumber(GetStringValue(model, container));
        }

        internal static decimal? ParseNumber(string text)
        {
            decimal value;
            if (text != null && decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }
    }

    /// <summary>A Norwegian national identity number (11 digits, day-month-year first).</summary>
    [Serializable]
    public class SocialSecurityNumberBox : TextBox
    {
        public enum ViewModeAfterIdPortenPrefillTypes
        {
            Editable,
            DisabledAndDisplay,
            Hidden
        }

        /// <summary>How the field shows after it was filled from an ID-porten login; null: as defined.</summary>
        public ViewModeAfterIdPortenPrefillTypes? ViewModeAfterIdPortenPrefill { get; set; }

        /// <summary>Whether the person in this field signs the form.</summary>
        public bool Signer { get; set; }

        /// <summary>The birth date in a national identity number as dd.MM.yyyy, null when the number is not one.</summary>
        public static string GetBirthDateFromSocialSecurityNumber(string ssn)
        {
            if (ssn == null || ssn.Length != 11) return null;
            foreach (var c in ssn) if (!char.IsDigit(c)) return null;
            var day = int.Parse(ssn.Substring(0, 2), CultureInfo.InvariantCulture);
            var month = int.Parse(ssn.Substring(2, 2), CultureInfo.InvariantCulture);
            var year = int.Parse(ssn.Substring(4, 2), CultureInfo.InvariantCulture);
            var individual = int.Parse(ssn.Substring(6, 3), CultureInfo.InvariantCulture);
            if (day > 40) day -= 40;       // D-number
            if (month > 40) month -= 40;   // synthetic test number
            int century;
            if (individual < 500) century = 1900;
            else if (individual < 750 && year >= 54) century = 1800;
            else if (individual >= 900 && year >= 40) century = 1900;
            else if (year < 40) century = 2000;
            else century = 1900;
            DateTime date;
            if (!DateTime.TryParseExact(string.Format(CultureInfo.InvariantCulture, "{0:00}.{1:00}.{2}", day, month, century + year), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return null;
            return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class DateBox : InputField, IValidationable
    {
        /// <summary>The date in the field (dd.MM.yyyy), null when empty or not a date.</summary>
        public DateTime? GetValue(ICoreModel model, IFieldIdentificator container)
        {
            DateTime date;
            var text = GetStringValue(model, container);
            if (text != null && DateTime.TryParseExact(text.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return null;
        }
    }

    [Serializable]
    public class DateCalendarBox : DateBox
    {
        public bool ShowDayHeader { get; set; }

        public System.Web.UI.WebControls.DayNameFormat DayNameFormat { get; set; }
    }

    /// <summary>An attachment: the value is the stored file's name.</summary>
    [Serializable]
    public class FileBox : InputField, IValidationable
    {
        /// <summary>The file types allowed, e.g. ".pdf .jpg"; empty for any.</summary>
        public string AllowedExtensions { get; set; }

        /// <summary>Whether a file of that name may be attached (its extension is one of the allowed, ignoring case).</summary>
        public bool IsAllowed(string fileName)
        {
            if (string.IsNullOrWhiteSpace(AllowedExtensions)) return true;
            var extension = System.IO.Path.GetExtension(fileName ?? "");
            return Array.Exists(AllowedExtensions.Split(' '), e => e.Length > 0 && string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
        }
    }

    [Serializable]
    public class HiddenBox : InputField, INonVisual
    {
    }

    /// <summary>A text shown on the form; its value (if any) is set by calculations or prefills.</summary>
    [Serializable]
    public class DataLabel : InputField
    {
    }

    /// <summary>A text box that suggests values from a list; the chosen item's extra data is kept as meta values.</summary>
    [Serializable]
    public class Autocomplete : InputField, IValidationable
    {
        private FieldOptionCollection _options = new FieldOptionCollection();

        /// <summary>The suggestions: the text (Caption) and the item's id (Name).</summary>
        public FieldOptionCollection Options
        {
            get { return _options; }
            set { _options = value; }
        }

        public string GetMeta(string key, ICoreModel model, IFieldIdentificator container)
        {
            return model.GetValue(OuterGuid + "." + key, container);
        }

        /// <summary>Also keeps the id of the suggestion with that text (meta "autocompleteId"; none for other text).</summary>
        public override void SetStringValue(string value, ICoreModel model, IFieldIdentificator container = null)
        {
            base.SetStringValue(value, model, container);
            var item = Options.FirstOrDefault(o => o.ToString() == (value ?? "").Trim());
            model.SetValue(OuterGuid + ".autocompleteId", container, item != null ? item.Name : null);
        }
    }

    /// <summary>The outcome of a validator: valid, or a message shown on a field.</summary>
    public class ValidateResult
    {
        public bool IsValid { get; set; }

        public string ErrorMessage { get; set; }

        public Field Field { get; set; }

        public IFieldIdentificator Container { get; set; }

        /// <summary>The page the field is on.</summary>
        public eDocument.DOM.Section Page { get; set; }
    }
}
