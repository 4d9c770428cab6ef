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

    [Serializable]
    public class SubtractionOperator : Operator
    {
        public override string GetJavaScript() { return "-"; }

        internal override decimal Apply(decimal left, decimal right) { return left - right; }
    }

    [Serializable]
    public class MultiplicationOperator : Operator
    {
        public override string GetJavaScript() { return "*"; }

        internal override decimal Apply(decimal left, decimal right) { return left * right; }
    }

    [Serializable]
    public class DivisionOperator : Operator
    {
        public override string GetJavaScript() { return "/"; }

        internal override decimal Apply(decimal left, decimal right) { return right == 0 ? 0 : left / right; }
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

        /// <summary>The number in the field; a date counts as milliseconds since 1970 (as the browser's Date.parse); none when its conditions hide it.</summary>
        internal decimal? Evaluate(ICoreModel model, IFieldIdentificator container)
        {
            var input = SourceField as InputField;
            if (input == null) return null;
            var where = ContainerIdentificator ?? (SourceField.RowContainer != null ? container : null);
            if (input.VisibleConditions != null && input.VisibleConditions.Count > 0 && !input.VisibleConditions.Evaluate(model, where)) return null;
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

        /// <summary>Decimals in the result (2 unless set).</summary>
        public int Precision { get; set; } = 2;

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

        /// <summary>
        /// Computes the value as the browser's script (CalculationScript) does and writes it into the output fields:
        /// * and / before + and -, rounded half up to Precision decimals with a decimal comma; a date calculation
        /// gives the days, rounded up; empty when delayed and an operand has no value. container names the row
        /// of fields in a panel or a grid.
        /// </summary>
        public void Execute(IExecutionContext context, ICoreModel model, IFieldIdentificator container)
        {
            var units = CalculationUnits.Count > 0 ? CalculationUnits : SourceFields.SelectMany(f => new CalculationUnit[] { new AdditionOperator(), new Number(f) }).Skip(1).ToList();
            var terms = new List<decimal>();
            var operators = new List<Operator>();
            Operator pending = null;
            var incomplete = false;
            foreach (var unit in units)
            {
                var number = unit as Number;
                if (number == null) { pending = unit as Operator ?? pending; continue; }
                var value = number.Evaluate(model, container);
                incomplete |= value == null;
                if (terms.Count > 0 && (pending is MultiplicationOperator || pending is DivisionOperator))
                    terms[terms.Count - 1] = pending.Apply(terms[terms.Count - 1], value ?? 0m);
                else
                {
                    if (terms.Count > 0) operators.Add(pending ?? new AdditionOperator());
                    terms.Add(value ?? 0m);
                }
                pending = null;
            }

            string text = null;
            if (terms.Count > 0 && !(DelayCalculation && incomplete))
            {
                var result = terms[0];
                for (var i = 1; i < terms.Count; i++) result = operators[i - 1].Apply(result, terms[i]);
                if (GetCalculationType() == CalculationType.DateCalculation)
                    result = Math.Ceiling(result / 86400000m);
                else
                {
                    var scale = (decimal)Math.Pow(10, Math.Max(Precision, 0));
                    result = Math.Floor((Absolute ? Math.Abs(result) : result) * scale + 0.5m) / scale;
                }
                text = result.ToString("0.##########", CultureInfo.InvariantCulture).Replace('.', ',');
            }
            foreach (var output in OutputFields.OfType<InputField>())
                output.SetStringValue(text, model, output.RowContainer != null ? container : null);
        }
    }
}
