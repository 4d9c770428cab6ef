/*
 * Renders one panel row by placing the panel, the row identifier, row spacing and row number into
 * a scoped property bag and rendering the PanelRow view into a buffer.
 */
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Model;
using Garnoto.Common;

namespace Garnoto.Components
{
    [ViewComponentDetails("PanelRow")]
    public class PanelRowComponent : ViewerComponent
    {
        [ViewComponentParam("panel", Required = true)]
        public Panel Panel { get; set; }
        
        [ViewComponentParam("panelrow", Required = true)]
        public string PanelRow { get; set; }
        
        [ViewComponentParam("rowNumber", Required = true)]
        public int RowNumber { get; set; }

        public PanelRowComponent()
        {
            // Always overwritten: rowNumber is required, so binding fails without it.
            RowNumber = 1;
        }
        
        public override void Render()
        {
            // The scope snapshots the bag first. On dispose it drops the keys set here and
            // restores the snapshot, so an outer panelrow or rownumber returns once this row has
            // rendered.
            using (var scope = new ScopedPropertyBag(PropertyBag))
            {
                scope.Set("panel", Panel);
                scope.Set("panelrow", new FieldIdentificator(PanelRow));
                scope.Set("spacebetweenrows", Panel.SpaceBetweenRows);
                scope.Set("rownumber", RowNumber);

                RenderViewNow("/Components/Page/PanelRow");
            }
        }        
    }
}
