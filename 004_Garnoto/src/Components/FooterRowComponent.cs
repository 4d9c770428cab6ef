/*
 * Builds the footer row for a data grid and renders it through the FooterRow view.
 * GenerateFooterFields visits only the visible input columns of the row template. For each one it
 * appends either null or, for each footer column tied to it, the footer field. When the grid has
 * rows, it follows that with a Calculation that sums the column across every row instance and
 * writes the total into the footer field.
 */
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Controls.Calculation;
using eDocument.Viewer.Model.Context;
using System.Collections.Generic;
using eDocument.Core.Model;

namespace Garnoto.Components
{
    [ViewComponentDetails("FooterRow")]
    public class FooterRowComponent : ViewerComponent
    {
        [ViewComponentParam("grid", Required = true)]
        public DataGrid Grid { get; set; }
        public override void Render()
        {
            var footerFields = GenerateFooterFields(Grid, ViewerContext);
            Set("footerfields", footerFields);
            RenderView("/Components/Page/FooterRow");

        }

        public static List<Field> GenerateFooterFields(DataGrid grid, ViewerContext viewerContext)
        {
            List<Field> footerFields = new List<Field>();
            var footerRow = grid.FooterRow;
            for (int i = 0; i < grid.RowTemplate.RowColumns.Count; i++)
            {
                bool foundFooterField = false;
                var column = grid.RowTemplate.RowColumns[i];

                // Columns skipped here add no entry to the list, not even a null placeholder.
                if (column == null || column.Field == null || column.Visible == false)
                    continue;

                var field = column.Field as InputField;
                if (field == null)
                    continue;

                foreach (FooterColumn footerColumn in footerRow.FooterColumns)
                {

                    if (footerColumn == null || footerColumn.Field == null || footerColumn.RowColumn == null || footerColumn.RowColumn.Field == null)
                        continue;

                    // Footer columns are matched to the row column by reference to the same field
                    // object.
                    if (footerColumn.RowColumn.Field == column.Field)
                    {
                        var footerField = footerColumn.Field;
                        footerField.UseRelativePositioning = true;
                        var footerInputField = footerField as InputField;
                        // A footer field that is not an input field is skipped. It keeps the
                        // relative positioning set above but is never added, so the column may
                        // still end up with a null entry.
                        if (footerInputField == null)
                        {
                            continue;
                        }

                        footerInputField.ShowBuiltInCaption = false;
                        footerFields.Add(footerColumn.Field);
                        foundFooterField = true;

                        // With an empty grid, the footer field is listed but no sum is built.
                        if (grid.IsEmpty(viewerContext.CoreModel)) continue;

                        var columnInput = footerColumn.RowColumn.Field as IInput;
                        if (columnInput == null) continue;

                        // generating calculation
                        Calculation calculation = new Calculation();
                        calculation.Parent = grid.Parent;
                        var rowInstances = grid.GetRowInstances(viewerContext.CoreModel);
                        // Each row contributes its value, scoped to its row instance ID, followed
                        // by a plus. For 3 rows this gives n1 + n2 + n3 +.
                        for (int j = 0; j < rowInstances.Length; j++)
                        {
                            var rowInstance = rowInstances[j];

                            // add the value as a number, and append with \" + \".
                            calculation.CalculationUnits.Add(new Number(columnInput, new FieldIdentificator(rowInstance.RowInstanceID)));
                            calculation.CalculationUnits.Add(new AdditionOperator());
                        }

                        //we dont want the last one to append " + " to the end of the calculation
                        if (calculation.CalculationUnits.Count > 1)
                        {
                            // The trailing plus is dropped, so "n1 + n2 + n3 +" becomes "n1 + n2 +
                            // n3"; a single row becomes just n1.
                            calculation.CalculationUnits.RemoveAt(calculation.CalculationUnits.Count - 1);
                        }

                        // set the footer field as the output field of the calculation
                        calculation.OutputFields.Add(footerField);
                        // The total is computed and written into the footer field now, before the
                        // view renders.
                        calculation.UpdateOutputFields(viewerContext.CoreModel);

                        // Adding the calculation to the footerfields list
                        footerFields.Add(calculation);
                    }

                }

                // The null placeholder keeps the column's slot in the footer row when no footer
                // field was found.
                if (!foundFooterField)
                    footerFields.Add(null);

            }
            return footerFields;
        }
    }
}
