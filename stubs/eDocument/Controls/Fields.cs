// Stand-in for the eDocument forms engine (eDocument.Viewer): the form's fields, each reading and
// writing its value in the form model.
using System;
using System.Globalization;
using eDocument.Core.Model;

namespace eDocument.Controls
{
    [Serializable]
    public abstract class Field
    {
        /// <summary>The field's id in the form definition and in the model.</summary>
        public string OuterGuid { get; set; }

        public string Caption { get; set; }
    }

    [Serializable]
    public abstract class InputField : Field
    {
        public string GetStringValue(ICoreModel model, IFieldIdentificator container)
        {
            return model.GetValue(OuterGuid, container);
        }

        public void SetStringValue(string value, ICoreModel model, IFieldIdentificator container)
        {
            model.SetValue(OuterGuid, container, value);
        }

        public bool IsEmpty(ICoreModel model, IFieldIdentificator container)
        {
            return string.IsNullOrWhiteSpace(GetStringValue(model, container));
        }
    }

    [Serializable]
    public class TextBox : InputField
    {
    }

    [Serializable]
    public class NumberBox : InputField
    {
        /// <summary>The number in the field (a comma or a point as the decimal mark), null when empty or not a number.</summary>
        public decimal? GetValue(ICoreModel model, IFieldIdentificator container)
        {
            var text = GetStringValue(model, container);
            decimal value;
            if (text != null && decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }
    }

    /// <summary>The outcome of a validator: valid, or a message shown on a field.</summary>
    public class ValidateResult
    {
        public bool IsValid { get; set; }

        public string ErrorMessage { get; set; }

        public Field Field { get; set; }

        public IFieldIdentificator Container { get; set; }
    }

    /// <summary>What a prefill works on: the model and the container of the field that triggered it.</summary>
    public class PrefillIntegrationContext
    {
        public ICoreModel Model { get; set; }

        public IFieldIdentificator ContainerIdentificator { get; set; }
    }
}
