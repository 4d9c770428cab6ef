// Stand-in for the eDocument forms engine (eDocument.Viewer): the conditions that show or hide a
// field by the values of other fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using eDocument.Core.Model;

namespace eDocument.Controls
{
    public enum LogicalOperator
    {
        None,
        Equals,
        NotEquals,
        HasValue,
        HasNoValue,
        LessThan,
        GreaterThan,
        NotGreaterThan,
        NotLessThan,
        Contains,
        NotContains,
        StartsWith,
        NotStartsWith,
        EndsWith,
        NotEndsWith,
        DoesMatchRegex,
        DoesNotMatchRegex
    }

    /// <summary>"ConditionField LogicalOperator ConditionValue"; for a choice field the value is a FieldOption.</summary>
    [Serializable]
    public class Condition
    {
        public Field ConditionField { get; set; }

        public LogicalOperator LogicalOperator { get; set; }

        public object ConditionValue { get; set; }

        public ConditionCollection ParentCollection { get; set; }

        public bool Evaluate(ICoreModel model, IFieldIdentificator container)
        {
            var input = ConditionField as InputField;
            if (input == null) return false;
            var choice = input as MultipleChoiceControl;
            var option = ConditionValue as IFieldOption;
            var expected = option != null ? option.Name : Convert.ToString(ConditionValue, CultureInfo.InvariantCulture) ?? "";
            var value = input.GetStringValue(model, container) ?? "";

            switch (LogicalOperator)
            {
                case LogicalOperator.None: return true;
                case LogicalOperator.HasValue: return !input.IsEmpty(model, container);
                case LogicalOperator.HasNoValue: return input.IsEmpty(model, container);
                case LogicalOperator.Equals:
                case LogicalOperator.NotEquals:
                    var equal = choice != null
                        ? choice.GetSelectedNames(model, container).Contains(expected, StringComparer.OrdinalIgnoreCase)
                        : Compare(value, expected) == 0;
                    return equal == (LogicalOperator == LogicalOperator.Equals);
                case LogicalOperator.LessThan: return Compare(value, expected) < 0;
                case LogicalOperator.GreaterThan: return Compare(value, expected) > 0;
                case LogicalOperator.NotGreaterThan: return Compare(value, expected) <= 0;
                case LogicalOperator.NotLessThan: return Compare(value, expected) >= 0;
                case LogicalOperator.Contains: return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case LogicalOperator.NotContains: return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case LogicalOperator.StartsWith: return value.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case LogicalOperator.NotStartsWith: return !value.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case LogicalOperator.EndsWith: return value.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                case LogicalOperator.NotEndsWith: return !value.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                case LogicalOperator.DoesMatchRegex: return Regex.IsMatch(value, expected);
                case LogicalOperator.DoesNotMatchRegex: return !Regex.IsMatch(value, expected);
                default: return false;
            }
        }

        /// <summary>Numbers as numbers, anything else as text without regard to case.</summary>
        private static int Compare(string value, string expected)
        {
            var a = NumberBox.ParseNumber(value);
            var b = NumberBox.ParseNumber(expected);
            if (a != null && b != null) return a.Value.CompareTo(b.Value);
            return string.Compare(value, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Conditions that must all hold (All) or of which one must hold.</summary>
    [Serializable]
    public class ConditionCollection : List<Condition>
    {
        private List<Field> _fieldCollection = new List<Field>();

        public bool All { get; set; }

        /// <summary>The fields these conditions show or hide.</summary>
        public List<Field> FieldCollection
        {
            get { return _fieldCollection; }
            set { _fieldCollection = value; }
        }

        public new void Add(Condition condition)
        {
            condition.ParentCollection = this;
            base.Add(condition);
        }

        public bool Evaluate(ICoreModel model, IFieldIdentificator container)
        {
            if (Count == 0) return true;
            return All ? Enumerable.All(this, c => c.Evaluate(model, container)) : Enumerable.Any(this, c => c.Evaluate(model, container));
        }
    }
}
