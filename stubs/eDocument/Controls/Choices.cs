// Stand-in for the eDocument forms engine (eDocument.Viewer): the fields that choose from a list
// of options. The model holds the names of the chosen options, separated by ';'.
using System;
using System.Collections.Generic;
using System.Linq;
using eDocument.Core.Model;

namespace eDocument.Controls
{
    public interface IFieldOption
    {
        string Name { get; }
    }

    [Serializable]
    public class FieldOption : IFieldOption
    {
        public string Name { get; set; }

        /// <summary>The text shown; the name when none is given.</summary>
        public string Caption { get; set; }

        public override string ToString()
        {
            return Caption ?? Name;
        }
    }

    [Serializable]
    public class FieldOptionCollection : List<FieldOption>
    {
        public IFieldOption GetWithName(string name)
        {
            return this.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    [Serializable]
    public abstract class MultipleChoiceControl : InputField, IValidationable
    {
        private FieldOptionCollection _options = new FieldOptionCollection();

        public FieldOptionCollection Options
        {
            get { return _options; }
            set { _options = value; }
        }

        /// <summary>Whether more than one option can be chosen.</summary>
        protected virtual bool IsMultiple
        {
            get { return false; }
        }

        /// <summary>The names of the chosen options.</summary>
        public string[] GetSelectedNames(ICoreModel model, IFieldIdentificator container = null)
        {
            return (GetStringValue(model, container) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Chooses the option (added to the chosen ones where more than one may be chosen).</summary>
        public void SetSelected(IFieldOption option, ICoreModel model)
        {
            SetSelected(option, model, null);
        }

        public void SetSelected(IFieldOption option, ICoreModel model, IFieldIdentificator container)
        {
            if (!IsMultiple) { SetStringValue(option == null ? null : option.Name, model, container); return; }
            var names = GetSelectedNames(model, container).ToList();
            if (option != null && !names.Contains(option.Name)) names.Add(option.Name);
            SetStringValue(string.Join(";", names), model, container);
        }

        /// <summary>The options to offer, limited to the filter when one is given.</summary>
        public IFieldOption[] GetOptions(IFieldOption[] filter, ICoreModel model, IFieldIdentificator container)
        {
            IEnumerable<FieldOption> options = Options;
            if (filter != null) options = options.Where(o => filter.Any(f => f.Name == o.Name));
            return options.Cast<IFieldOption>().ToArray();
        }

        public override string GetPresentationStringValue(ICoreModel model, IFieldIdentificator container)
        {
            var names = GetSelectedNames(model, container);
            return string.Join(", ", names.Select(n => { var o = Options.GetWithName(n) as FieldOption; return o != null ? o.ToString() : n; }));
        }
    }

    [Serializable]
    public class CheckBoxList : MultipleChoiceControl
    {
        protected override bool IsMultiple
        {
            get { return true; }
        }
    }

    [Serializable]
    public class RadioButtonList : MultipleChoiceControl
    {
    }

    [Serializable]
    public class DropDownList : MultipleChoiceControl
    {
        /// <summary>Whether the list starts with an empty choice.</summary>
        public bool InsertBlankItem { get; set; }
    }

    /// <summary>A drop-down list whose options come from an XML document (a file or a URL).</summary>
    [Serializable]
    public class XmlDropDownList : DropDownList
    {
        /// <summary>Where the options are read from.</summary>
        public string XmlSource { get; set; }

        public void BindNow(ICoreModel model)
        {
            throw new NotImplementedException();
        }
    }
}
