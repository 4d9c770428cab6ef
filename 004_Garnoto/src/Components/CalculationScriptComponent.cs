/*
 * Builds client-side JavaScript functions that read source values from page elements, combine them
 * and write the result into output elements. A regular calculation is rounded to the calculation's
 * precision, with a comma as decimal separator; any other type is converted from milliseconds into
 * whole days. GenerateJavaScriptFunction resets three builders (element lookups, zero
 * initialisations, guarded parsing), which GenerateLeftSideCalculation and
 * GenerateNumberJavaScript fill while the expression is built. It then prepends them and wraps
 * everything in a function named calculate_ plus element ids. Sources flagged as on a previous
 * page are inlined as values from the model instead of being read from the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Controls.Calculation;
using eDocument.Core;
using eDocument.Core.Model;
using eDocument.Core.Services.Service;
using Garnoto.Common;
using Number = eDocument.Controls.Calculation.Number;

namespace Garnoto.Components
{
    /// <summary>
    /// Emits one function for each calculation among a grid's footer fields, instead of for a
    /// single Field parameter.
    /// </summary>
    [ViewComponentDetails("UpdatedCalculationScript")]
    public class UpdatedCalculationScriptComponent : CalculationScriptComponent
    {
        public override void Render()
        {
            List<Field> footerRowFields = FooterRowComponent.GenerateFooterFields(Grid, ViewerContext);
            // No output at all when the footer has no fields.
            if (footerRowFields == null || footerRowFields.Count == 0) return; 

            var sb = new StringBuilder();
            foreach (Field field in footerRowFields)
            {
                if (!(field is Calculation))
                    continue;

                // Field is reassigned on each pass because GenerateJavaScriptFunction reads the
                // calculation from Field and clears its builders and flag on every call, so each
                // appended function stands on its own.
                this.Field = field;
                string script = GenerateJavaScriptFunction();
                if (!string.IsNullOrEmpty(script))
                    sb.Append(script);
            }
            RenderText(sb.ToString());
        }
    }

    [ViewComponentDetails("CalculationScript")]
    public class CalculationScriptComponent : ViewerComponent
    {
        /// <summary>
        /// The current Field cast to Calculation, set anew by each GenerateJavaScriptFunction call
        /// and read by all helpers.
        /// </summary>
        private Calculation _calculation;
        /// <summary>
        /// Set by the right-side generators when a previous-page source is not numeric and the
        /// calculation is delayed; it switches the function body to blanking the outputs.
        /// </summary>
        private bool _insertReturn = false;
        /// <summary>
        /// Collects "var field_... = document.getElementById(...)" lines for outputs and sources.
        /// </summary>
        private StringBuilder _jsDeclaration;
        /// <summary>
        /// Collects the guarded blocks that parse each source element into its fieldValue_
        /// variable.
        /// </summary>
        private StringBuilder _jsVarAssign;
        /// <summary>
        /// Collects "var fieldValue_... = 0;" lines, one per source read from the page.
        /// </summary>
        private StringBuilder _jsVarInit;

        [ViewComponentParam("field", Required = false)]
        public Field Field { get; set; }

        [ViewComponentParam("container", Required = false)]
        public IFieldIdentificator Container { get; set; }

        [ViewComponentParam("grid", Required = false)]
        public DataGrid Grid { get; set; }

        [ViewComponentParam("panelRowContainer", Required = false)]
        public IFieldIdentificator PanelRowContainer { get; set; }

        public override void Render()
        {
            RenderText(GenerateJavaScriptFunction());
        }

        /// <summary>
        /// Returns an empty string when Field is null, is not a Calculation or cannot generate. The
        /// left side is built first because it adds the output lookups to the declarations and
        /// yields the assignment prefix that the right side reuses for its blanking branches.
        /// </summary>
        internal string GenerateJavaScriptFunction()
        {
            var sb = new StringBuilder();

            if (Field == null)
                return sb.ToString();

            _jsDeclaration = new StringBuilder();
            _jsVarInit = new StringBuilder();
            _jsVarAssign = new StringBuilder();
            _insertReturn = false;

            _calculation = Field as Calculation;
            if (_calculation == null || !(_calculation.CanGenerate))
                return sb.ToString();

            string leftSide = GenerateLeftSideCalculation();

            string precisionPow = string.Empty;

            // One zero per decimal place: Precision 2 gives "100" and Precision 0 gives "1".
            for (int i = 0; i < _calculation.Precision; i++)
            {
                precisionPow += "0";
            }
            precisionPow = "1" + precisionPow;

            // With a Container, sources are not assumed to be on the current page; each Number is
            // then checked against the calculation's parent.
            bool sourceFieldOnCurrentPage = true;
            if (Container != null)
            {
                sourceFieldOnCurrentPage = false;
            }

            Calculation.CalculationType calculationType = _calculation.GetCalculationType();

            // A regular calculation becomes (Math.round((expr) * 100) /
            // 100).toString().replace('.', ','), so 3.14159 at precision 2 becomes "3,14".
            if (calculationType == Calculation.CalculationType.RegularCalculation)
            {
                sb.Append("(Math.round((");
                // Math.abs is applied inside the rounding, so -2.5 with precision 0 gives "3";
                // "(Math.abs(" opens two parentheses, closed by the "))" below.
                if (_calculation.Absolute)
                    sb.Append("(Math.abs(");
                sb.Append(GenerateRightSideCalculation(leftSide, ViewerContext.CoreModel, sourceFieldOnCurrentPage));
                if (_calculation.Absolute)
                    sb.Append("))");
                sb.Append(string.Format(") * {0}) / {0}).toString().replace('.', ',')", precisionPow));
                sb.Append(";\n");
            }
            else
            {
                // The other type divides the expression by 86400000, the milliseconds in a day,
                // and rounds up, so 129600000 ms (36 hours) gives 2.
                sb.Append("Math.ceil((");
                sb.Append(GenerateRightSideCalculation(leftSide, ViewerContext.CoreModel, sourceFieldOnCurrentPage));
                sb.Append(") / 86400000);\n");
            }

            // Prepend declarations
            sb.Insert(0, leftSide);
            // When a previous-page value is not numeric and the calculation is delayed, the right
            // side returned null, so the function only declares and blanks the outputs and returns.
            if (_insertReturn)
            {
                // Discards the expression together with the init and assign blocks; any source
                // lookups already declared remain.
                sb.Clear().Append(_jsDeclaration).Append(leftSide);
                sb.Append("''\n");
                sb.Append("return;\n");
            }
            else
            {
                // Inserting at index 0 in reverse order leaves the body as declarations,
                // initialisations, guarded assignments, then the output assignment and expression.
                sb.Insert(0, (_jsVarAssign == null ? string.Empty : _jsVarAssign.ToString()) + "\n");
                sb.Insert(0, (_jsVarInit == null ? string.Empty : _jsVarInit.ToString()) + "\n");
                sb.Insert(0, (_jsDeclaration == null ? string.Empty : _jsDeclaration.ToString()) + "\n");
            }

            string sourceRowField = string.Empty;
            // When the calculation's first Output is one of the grid's footer columns, the
            // function is named after the grid and that output so the footer cell can be targeted.
            if (Grid != null && Grid.FooterRow != null)
            {
                FooterRow footerRow = Grid.FooterRow;
                if (footerRow.FooterColumns != null && footerRow.FooterColumns.Count > 0)
                {
                    foreach (FooterColumn footerColumn in footerRow.FooterColumns)
                    {
                        if (footerColumn == null || footerColumn.Field == null) continue;
                        Field outputField = _calculation.Output.First();

                        if (footerColumn.Field == outputField)
                            sourceRowField = Grid.OuterGuid + "_" + outputField.OuterGuid;
                    }
                }    
            }

            // Enclose in function
            var function = new StringBuilder();
            // Without a footer match the name is calculate_<container or panel row
            // guid>_<calculation guid>(), or just the calculation guid when neither is set.
            function.Append("function calculate_");
            if (!string.IsNullOrEmpty(sourceRowField))
                function.Append(sourceRowField);
            else
            {
                if (Container != null)
                    function.Append(Container.OuterGuid + "_");
                else if (PanelRowContainer != null)
                    function.Append(PanelRowContainer.OuterGuid + "_");

                function.Append(_calculation.OuterGuid);
            }
            function.Append("()\n{\n");
            sb.Insert(0, function);
            sb.Append("\n}\n\n");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the calculation units when there are any; otherwise it sums the plain source
        /// fields.
        /// </summary>
        private string GenerateRightSideCalculation(string leftside, ICoreModel model, bool sourceFieldOnCurrentPageValue)
        {
            string script;

            if (_calculation.CalculationUnits != null && _calculation.CalculationUnits.Count > 0)
                script = GenerateRightSideCalculationFromCalculationUnits(leftside, model, sourceFieldOnCurrentPageValue);
            else
                script = GenerateRightSideCalculationFromSourceFields(leftside, model);
            return script;
        }

        private string GenerateRightSideCalculationFromCalculationUnits(string leftside, ICoreModel model, bool sourceFieldOnCurrentPageValue)
        {
            var sb = new StringBuilder();
            // A trailing Operator is removed from the calculation's own list, so [A, +, B, -] is
            // left as [A, +, B]; only one is removed per call.
            if (_calculation.CalculationUnits.Count > 0 && _calculation.CalculationUnits[_calculation.CalculationUnits.Count - 1] is Operator)
                _calculation.CalculationUnits.RemoveAt(_calculation.CalculationUnits.Count - 1);

            foreach (CalculationUnit calculationUnit in _calculation.CalculationUnits)
            {

                // Numbers become an inlined value or a fieldValue_ variable; every other unit
                // emits its own JavaScript padded with spaces.
                if (calculationUnit is Number)
                {
                    var number = (Number)calculationUnit;
                    // Without a Container every number counts as on the current page; with one,
                    // membership in the calculation's parent decides.
                    if (!sourceFieldOnCurrentPageValue)
                        number.IsSourceFieldOnCurrentPage = _calculation.Parent.ContainsField(number.SourceField);
                    else
                        number.IsSourceFieldOnCurrentPage = true;

                    if (number.IsSourceFieldOnPreviousPage)
                    {
                        // A hidden previous-page source appends nothing to the expression.
                        if (number.SourceField.EvaluateVisible(model, this.Container, true))
                        {
                            // The model value is written into the script text as a constant.
                            sb.Append(number.GetValue(model, this.Container));

                            if (!number.SourceFieldHasNumericValue(model, Container) && _calculation.DelayCalculation)
                            {
                                _insertReturn = true;
                                // Returning null stops generation; the caller sees _insertReturn
                                // and emits only the declarations and the blanking body.
                                return null;
                            }
                        }
                    }
                    else
                    {
                        // Current-page sources are read from the page through the variable
                        // returned here.
                        sb.Append(GenerateNumberJavaScript(number, leftside));
                    }
                }
                else
                {
                    sb.Append(" " + calculationUnit.GetJavaScript() + " ");
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Resolves the element prefix from Container, then PanelRowContainer, then the source's
        /// parent panel, then the number's own container identificator. With prefix C and source S
        /// the element id is "C_S" and the variables are field_C_S and fieldValue_C_S. The variable
        /// name is returned for the expression; the lookup, initialisation and guarded parse are
        /// appended to the builders.
        /// </summary>
        private string GenerateNumberJavaScript(Number number, string leftside)
        {
            IFieldIdentificator container = null;
            if (Container != null)
                container = Container;
            else if (PanelRowContainer != null)
                container = PanelRowContainer;
            else if (number.SourceField.ParentPanel != null)
                container = new FieldIdentificator(number.SourceField.ParentPanel.OuterGuid);
            else if (number.ContainerIdentificator != null)
                container = number.ContainerIdentificator;

            // Calculate outerGuid
            string source_field_outerguid =
                    (container != null ? container.OuterGuid + "_" : string.Empty) +
                    number.SourceField.OuterGuid.ToString();

            // Javascript variables
            string variable_field = "field_" + source_field_outerguid;
            string variable_fieldvalue = "fieldValue_" + source_field_outerguid;

            _jsDeclaration.Append("var " + variable_field + " = document.getElementById('" + source_field_outerguid + "');\n");

            // Starting at 0 means an element that is missing or fails its guard adds 0, unless the
            // calculation is delayed.
            _jsVarInit.Append("var " + variable_fieldvalue + " = 0;\n");

            // Visible conditions
            if (number.SourceField.VisibleConditions == null || number.SourceField.VisibleConditions.Count == 0)
            {
                // The guard needs the element to exist and its value to pass isDate or isNumeric,
                // functions the generated code expects on the page.
                if (number.SourceField is DateBox)
                    _jsVarAssign.Append("if(" + variable_field + " != null && isDate(" + variable_field + ".value))\n");
                else
                    _jsVarAssign.Append("if(" + variable_field + " != null && isNumeric(" + variable_field + ".value))\n");
            }
            else
            {
                // The condition function uses the prefixed id when the source has no parent panel
                // or the panel allows more than one row, otherwise the bare field guid.
                string conditionFunction = "condition_" + (number.SourceField.ParentPanel == null || number.SourceField.ParentPanel.MaxRows > 1 ? source_field_outerguid : number.SourceField.OuterGuid) + "()";
                if (number.SourceField is DateBox)
                    _jsVarAssign.Append("if(" + variable_field + " != null && " + conditionFunction + " && isDate(" + variable_field + ".value))\n");
                else
                    _jsVarAssign.Append("if(" + variable_field + " != null && " + conditionFunction + " && isNumeric(" + variable_field + ".value))\n");
            }

            // if numeric assign value
            _jsVarAssign.Append("{\n");
            // Date sources become milliseconds via Date.parse, which is why the non-regular type
            // divides by a day length.
            if (number.SourceField is DateBox)
                _jsVarAssign.Append("\t" + variable_fieldvalue + " = Date.parse(" + variable_field + ".value);\n");
            else
                _jsVarAssign.Append("\t" + variable_fieldvalue + " = parseFloat(" + variable_field + ".value.replace(',', '.').replace(/ +/g, ''));\n");

            _jsVarAssign.Append("}\n");

            // else write '' to the field
            if (_calculation.DelayCalculation)
            {
                _jsVarAssign.Append("else\n");
                _jsVarAssign.Append("{\n");
                _jsVarAssign.Append("\t" + leftside + "''\n");
                _jsVarAssign.Append("\treturn;\n");
                _jsVarAssign.Append("}\n");
            }

            return variable_fieldvalue;
        }

        /// <summary>
        /// Joins all source fields with " + "; removing the last three characters drops the
        /// trailing separator, so sources A and B give "fieldValue_A + fieldValue_B".
        /// </summary>
        private string GenerateRightSideCalculationFromSourceFields(string leftside, ICoreModel model)
        {
            var sb = new StringBuilder();
            
            foreach (InputField inputField in _calculation.SourceFields)
            {
                var number = new Number(inputField);

                // Unlike the unit path, membership in the parent is always checked here, whether
                // or not a Container is set.
                number.IsSourceFieldOnCurrentPage = _calculation.Parent.ContainsField(inputField);
                
                if (number.IsSourceFieldOnPreviousPage)
                {
                    if (inputField.EvaluateVisible(model, Container, true))
                    {
                        sb.Append(number.GetValue(model, Container));
                        if (!number.SourceFieldHasNumericValue(model, Container) && _calculation.DelayCalculation)
                        {
                            _insertReturn = true;
                            return null;
                        }
                    }
                }
                else
                {
                    sb.Append(GenerateNumberJavaScript(number, leftside));
                }

                sb.Append(" + ");
            }

            sb.Remove(sb.Length - 3, 3);
            return sb.ToString();
        }

        /// <summary>
        /// Chains one assignment per output, e.g. "field_X.value = field_Y.innerHTML = ", so the
        /// single result is written to every output; DataLabel outputs use innerHTML. The variable
        /// uses the bare output guid while the element id carries the container, panel row or
        /// parent panel prefix.
        /// </summary>
        private string GenerateLeftSideCalculation()
        {
            var sb = new StringBuilder();
            foreach (Field outputField in _calculation.OutputFields)
            {
                string idPrefix = string.Empty;
                if (Container != null)
                    idPrefix = Container.OuterGuid + "_";
                else if (PanelRowContainer != null)
                    idPrefix = PanelRowContainer.OuterGuid + "_";
                else if (outputField.ParentPanel != null)
                    idPrefix = outputField.ParentPanel.OuterGuid + "_";

                string outputOuterGuid = string.Format("{0}{1}", idPrefix, outputField.OuterGuid);

                _jsDeclaration.Append("var field_" + outputField.OuterGuid + " = document.getElementById('" + outputOuterGuid + "');\n");

                if (outputField is DataLabel)
                    sb.Append("field_" + outputField.OuterGuid + ".innerHTML = ");
                else
                    sb.Append("field_" + outputField.OuterGuid + ".value = ");
            }

            return sb.ToString();
        }
    }
}
