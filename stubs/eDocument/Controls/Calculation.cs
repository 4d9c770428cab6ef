// Stand-in for the eDocument forms engine (eDocument.Viewer): calculations, which compute a value
// from number (or date) fields and write it into their output fields, on the server and, through
// the script each unit gives, in the browser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using eDocument.Core.Model;

namespace eDocument.Controls.Calculation
{
    [Serializable]
    public abstract class CalculationUnit
    {
        public virtual string GetJavaScript()
        {
            return string.Empty;
        }
    }

    [Serializable]
    public abstract class Operator : CalculationUnit
    {
        internal abstract decimal Apply(decimal left, decimal right);
    }

    [Serializable]
    public class AdditionOperator : Operator
    {
        public override string GetJavaScript()
        {
            return "+";
        }

        internal override decimal Apply(decimal left, decimal right)
        {
            return left + right;
        }
    }

    /// <summary>The value of a field (in a container) as an operand.</summary>
    [Serializable]
    public class Number : CalculationUnit
    {
        public Number(InputField sourceField)
        {
            SourceField = sourceField;
            IsSourceFieldOnCurrentPage = true;
        }

        public Number(IInput sourceField, FieldIdentificator container)
        {
            SourceField = (Field)sourceField;
            ContainerIdentificator = container;
            IsSourceFieldOnCurrentPage = true;
        }

        public Field SourceField { get; private set; }

        public IFieldIdentificator ContainerIdentificator { get; private set; }

        public bool IsSourceFieldOnCurrentPage { get; set; }

        public bool IsSourceFieldOnPreviousPage
        {
            get { return !IsSourceFieldOnCurrentPage; }
        }

        /// <summary>The field's value as a JavaScript number literal ("0" when empty or not a number).</summary>
        public string GetValue(ICoreModel model, IFieldIdentificator container)
        {
            return (Evaluate(model, container) ?? 0m).ToString(CultureInfo.InvariantCulture);
        }

        public bool SourceFieldHasNumericValue(ICoreModel model, IFieldIdentificator container)
        {
            return Evaluate(model, container) != null;
        }

        /// <summary>The number in the field; a date counts as milliseconds since 1970 (as the browser's Date.parse).</summary>
        internal decimal? Evaluate(ICoreModel model, IFieldIdentificator container)
        {
            var input = SourceField as InputField;
            if (input == null) return null;
            var where = ContainerIdentificator ?? container;
            var date = input as DateBox;
            if (date != null)
            {
                var value = date.GetValue(model, where);
                return value == null ? (decimal?)null : (decimal)(value.Value - new DateTime(1970, 1, 1)).TotalMilliseconds;
            }
            return NumberBox.ParseNumber(input.GetStringValue(model, where));
        }

        public override string GetJavaScript()
        {
            return "fieldValue_" + SourceField.OuterGuid;
        }
    }

    /// <summary>A computed value: its units (numbers and operators) or, without units, the sum of its source fields.</summary>
    [Serializable]
    public class Calculation : Field, INonVisual
    {
        public enum CalculationType
        {
            RegularCalculation,
            DateCalculation
        }

        private List<CalculationUnit> _units = new List<CalculationUnit>();
        private List<InputField> _sourceFields = new List<InputField>();
        private List<Field> _outputFields = new List<Field>();

        public List<CalculationUnit> CalculationUnits
        {
            get { return _units; }
            set { _units = value; }
        }

        public List<InputField> SourceFields
        {
            get { return _sourceFields; }
            set { _sourceFields = value; }
        }

        public List<Field> OutputFields
        {
            get { return _outputFields; }
            set { _outputFields = value; }
        }

        public IEnumerable<Field> Output
        {
            get { return OutputFields; }
        }

        /// <summary>Decimals in the result.</summary>
        public int Precision { get; set; }

        /// <summary>Whether the result is made positive.</summary>
        public bool Absolute { get; set; }

        /// <summary>Whether nothing is written until every operand has a value.</summary>
        public bool DelayCalculation { get; set; }

        /// <summary>Whether there is something to compute and somewhere to write it.</summary>
        public bool CanGenerate
        {
            get { return (CalculationUnits.Count > 0 || SourceFields.Count > 0) && OutputFields.Count > 0; }
        }

        public CalculationType GetCalculationType()
        {
            var dates = CalculationUnits.OfType<Number>().Any(n => n.SourceField is DateBox) || SourceFields.Any(f => f is DateBox);
            return dates ? CalculationType.DateCalculation : CalculationType.RegularCalculation;
        }

        public void UpdateOutputFields(ICoreModel model)
        {
            Execute(null, model, null);
        }

        public void Execute(IExecutionContext context, ICoreModel model)
        {
            Execute(context, model, null);
        }

        /// <summary>Computes the value and writes it (rounded to Precision; empty when delayed and incomplete) into the output fields.</summary>
        public void Execute(IExecutionContext context, ICoreModel model, IFieldIdentificator container)
        {
            var units = CalculationUnits.Count > 0 ? CalculationUnits : SourceFields.SelectMany(f => new CalculationUnit[] { new AdditionOperator(), new Number(f) }).Skip(1).ToList();
            decimal? result = null;
            Operator pending = null;
            var incomplete = false;
            foreach (var unit in units)
            {
                var number = unit as Number;
                if (number == null) { pending = unit as Operator; continue; }
                var value = number.Evaluate(model, container);
                if (value == null) incomplete = true;
                result = result == null || pending == null ? (value ?? 0m) : pending.Apply(result.Value, value ?? 0m);
                pending = null;
            }

            string text = null;
            if (result != null && !(DelayCalculation && incomplete))
            {
                var value = Math.Round(Absolute ? Math.Abs(result.Value) : result.Value, Math.Max(Precision, 0));
                text = value.ToString("F" + Math.Max(Precision, 0), CultureInfo.InvariantCulture);
            }
            foreach (var output in OutputFields.OfType<InputField>())
                output.SetStringValue(text, model, output.ParentPanel != null || output.Parent is DataGrid ? container : null);
        }
    }
}
