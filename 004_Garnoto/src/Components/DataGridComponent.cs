/*
 * Renders a data grid by filling a wrapped property bag and then rendering the header, footer and
 * row sections in that order. Before anything is rendered, each column field is switched to
 * relative positioning and input fields lose their built-in caption, so the grid's own cells and
 * headers take over their layout. If the grid has no row template, only "gridId" and "grid" are
 * set and no section is rendered. Add and delete permissions come from comparing the current row
 * count with the grid's MaxRows and MinRows.
 */
using System.Linq;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Viewer.Model.Context;
using Garnoto.Common;


namespace Garnoto.Components
{
    [ViewComponentDetails("DataGrid", Sections = "header," +
                                                 "row," +
                                                 "footer")]
    public class DataGridComponent : ViewerComponent
    {
        [ViewComponentParam("grid", Required = true)]
        public DataGrid Grid { get; set; }

        public override void Render()
        {
            // The using block disposes the wrapper when Render leaves, including through the early
            // return below.
            using (var pb = new DisposablePropertyBag(PropertyBag)) {
                pb.Set("gridId", Grid.OuterGuid);
                pb.Set("grid", Grid);

                // A grid without a row template has nothing to lay out, so no section is rendered
                // at all.
                if (Grid.RowTemplate == null)
                    return;

                // we need to set some properties for the child fields in order
                // for them to be rendered correctly
                foreach (RowColumn column in Grid.RowTemplate.RowColumns ?? Enumerable.Empty<RowColumn>()) {
                    if (column.Field != null) {
                        column.Field.UseRelativePositioning = true;
                        var field = column.Field as InputField;
                        if (field != null) {
                            field.ShowBuiltInCaption = false;
                        }

                    }
                }

                if (Grid.RowTemplate.RowColumns != null) {
                    pb.Set("columns", Grid.RowTemplate.RowColumns);

                    var attachmentGrid = false;
                    if (Grid.RowTemplate.RowColumns.Any(column => column.Field is FileBox))
                        pb.Set("attachmentgrid", attachmentGrid = true);

                    // One extra column is used for delete or attachment controls (only one even
                    // when both apply), plus one for row numbers; e.g. 3 columns with EnableDelete
                    // and ShowRowNumber gives 3 + 1 + 1 = 5.
                    pb.Set("columnCount", Grid.RowTemplate.RowColumns.Count + ((Grid.EnableDelete || attachmentGrid) ? 1 : 0) + (Grid.ShowRowNumber ? 1 : 0));
                }

                var rowInstances = Grid.GetRowInstanceCount(ViewerContext.CoreModel);

                pb.Set("rowCount", rowInstances);

                if (SupportsSection("header"))
                    RenderSection("header");

                // "canAdd" is set before the footer renders so the footer can show the add
                // control; with MaxRows 5 and 5 rows it stays unset.
                if (SupportsSection("footer") && Grid.EnableAdd) {
                    if (rowInstances < Grid.MaxRows) {
                        pb.Set("canAdd", true);
                    }

                    RenderSection("footer");
                }

                // This is set after the footer has rendered, so only the row section sees it; e.g.
                // MinRows 1 with 1 row leaves it unset.
                if (rowInstances > Grid.MinRows) {
                    pb.Set("canDelete", true);
                }

                pb.Set("rows", Grid.GetRowInstances(ViewerContext.CoreModel));

                if (SupportsSection("row"))
                    RenderSection("row");
            }
        }
    }
}
