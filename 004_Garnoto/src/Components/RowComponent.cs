/*
 * Renders one grid row view with the row identifier and number in a scoped property bag, and flags
 * rows that hold upload data.
 */
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Model;
using Garnoto.Common;

namespace Garnoto.Components
{
    [ViewComponentDetails("Row")]
    public class RowComponent : ViewerComponent
    {
        [ViewComponentParam("row", Required = true)]
        public string Row { get; set; }
        
        [ViewComponentParam("rowNumber", Required = true)]
        public int RowNumber { get; set; }

        [ViewComponentParam("grid", Required = false)]
        public DataGrid DataGrid { get; set; }
        
        public override void Render()
        {
            using (var scope = new ScopedPropertyBag(PropertyBag))
            {
                scope.Set("row", new FieldIdentificator(Row));
                scope.Set("rownumber", RowNumber);

                if (DataGrid != null)
                {
                    // if the grid contains an upload element, we will need to check if the compound row has data
                    if (DataGrid.ContainsField<FileBox>())
                    {
                        // Only grids containing a FileBox look the row up; a missing or empty row
                        // leaves rowhasattachment unset.
                        RowInstance rowInstance = this.DataGrid.GetRow(Row, ViewerContext.CoreModel);
                        if(rowInstance != null && !rowInstance.IsEmpty(ViewerContext.CoreModel, rowInstance))
                            scope.Set("rowhasattachment");
                    }
                }

                // Writes straight to the context writer while the scope is still open, so the view
                // sees the scoped values.
                RenderView("/Components/Page/Row", Context.Writer);                
            }
        }        
    }
}
