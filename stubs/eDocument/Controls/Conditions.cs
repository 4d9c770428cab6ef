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

        /// <summary>
        /// Whether the condition holds, as the browser's test (ConditionScript) decides it: a field that is shown
        /// by no condition of its own fails every test; text is compared as it is (case and all) after trimming;
        /// a number field's value is a number, empty counting as 0 and other text as no number (no comparison
        /// holds); a choice holds Equals when that option is chosen and HasValue when any is. container names
        /// the row when the condition's field is in a panel or a grid.
        /// </summary>
        public bool Evaluate(ICoreModel model, IFieldIdentificator container)
        {
            var input = ConditionField as InputField;
            if (input == null || IsFieldHidden(model, container)) return false;
            var where = input.RowContainer != null ? container : null;
            var choice = input as MultipleChoiceControl;
            var option = ConditionValue as IFieldOption;
            var expected = (option != null ? option.Name : Convert.ToString(ConditionValue, CultureInfo.InvariantCulture) ?? "").Trim();
            var value = (input.GetStringValue(model, where) ?? "").Trim();
            var number = value.Length == 0 ? 0m : NumberBox.ParseNumber(value);
            var limit = NumberBox.ParseNumber(expected);
            var numeric = input is NumberBox && number != null && limit != null;

            switch (LogicalOperator)
            {
                case LogicalOperator.None: return true;
                case LogicalOperator.HasValue: return !input.IsEmpty(model, where);
                case LogicalOperator.HasNoValue: return input.IsEmpty(model, where);
                case LogicalOperator.Equals:
                case LogicalOperator.NotEquals:
                    var equal = choice != null ? choice.GetSelectedNames(model, where).Contains(expected, StringComparer.OrdinalIgnoreCase)
                        : input is NumberBox ? numeric && number == limit : value == expected;
                    return equal == (LogicalOperator == LogicalOperator.Equals);
                case LogicalOperator.LessThan: return numeric && number < limit;
                case LogicalOperator.GreaterThan: return numeric && number > limit;
                case LogicalOperator.NotGreaterThan: return numeric && number <= limit;
                case LogicalOperator.NotLessThan: return numeric && number >= limit;
                case LogicalOperator.Contains: return value.IndexOf(expected, StringComparison.Ordinal) >= 0;
                case LogicalOperator.NotContains: return value.IndexOf(expected, StringComparison.Ordinal) < 0;
                case LogicalOperator.StartsWith: return value.StartsWith(expected, StringComparison.Ordinal);
                case LogicalOperator.NotStartsWith: return !value.StartsWith(expected, StringComparison.Ordinal);
                case LogicalOperator.EndsWith: return value.EndsWith(expected, StringComparison.Ordinal);
                case LogicalOperator.NotEndsWith: return !value.EndsWith(expected, StringComparison.Ordinal);
                case LogicalOperator.DoesMatchRegex: return Regex.IsMatch(value, expected);
                case LogicalOperator.DoesNotMatchRegex: return !Regex.IsMatch(value, expected);
                default: return false;
            }
        }

        /// <summary>Whether the condition's field is hidden by its own conditions (in the row container names).</summary>
        internal bool IsFieldHidden(ICoreModel model, IFieldIdentificator container)
        {
            var input = ConditionField as InputField;
            return input != null && !input.IsHidden && !input.EvaluateVisible(model, input.RowContainer != null ? container : null, false);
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

        /// <summary>
        /// As the browser's script decides: in order, a condition whose field is hidden fails the collection (in either mode),
        /// else the first condition that fails (All) or holds (any) decides.
        /// </summary>
        public bool Evaluate(ICoreModel model, IFieldIdentificator container)
        {
            if (Count == 0) return true;
            foreach (var condition in this)
            {
                var holds = condition.Evaluate(model, container);
                if (!holds && (All || condition.IsFieldHidden(model, container))) return false;
                if (holds && !All) return true;
            }
            return All;
        }
    }
}
