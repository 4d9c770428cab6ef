/*
 * Renders a repeatable panel. It puts the panel, its fields, row instances, column span and
 * add/delete permissions into the property bag. It then renders the optional header and footer
 * sections, the footer only when adding rows is enabled.
 */
using eDocument.Controls;
using Castle.MonoRail.Framework;
using eDocument.Viewer.Model.Context;
using eDocument.Core.Model;

namespace Garnoto.Components
{
    [ViewComponentDetails("Panel", Sections = "header,footer")]
    public class PanelComponent : ViewerComponent
    {
        [ViewComponentParam("panel", Required = true)]
        public Panel Panel { get; set; }

        public override void Render()
        {
            PropertyBag["panelId"] = Panel.OuterGuid;
            PropertyBag["panel"] = Panel;

            if (Panel.Fields == null)
                return;

            PropertyBag["fields"] = Panel.Fields;
            PropertyBag["panelRows"] = Panel.GetPanelRowInstances(ViewerContext.CoreModel);

            // One column for the row content plus one for a delete column, so EnableDelete gives 2
            // and otherwise 1.
            var colspan = 1 + (Panel.EnableDelete ? 1 : 0);
            PropertyBag["colspan"] = colspan;

            var currentPanelCount = Panel.GetPanelRowInstanceCount(ViewerContext.CoreModel);

            // Set for this panel before its sections render, and kept in the bag for its rows:
            // deleting is offered only while more rows exist than MinRows.
            PropertyBag["canDelete"] = currentPanelCount > Panel.MinRows;

            if (SupportsSection("header"))
                RenderSection("header");

            if (SupportsSection("footer") && Panel.EnableAdd)
            {
                // With MaxRows 3 and 3 existing rows, canAdd stays unset while the footer still
                // renders.
                if (currentPanelCount < Panel.MaxRows)
                    PropertyBag["canAdd"] = true;

                RenderSection("footer");
            }

            // Only panel and canAdd are removed afterwards; panelId, fields, panelRows, colspan
            // and canDelete stay in the bag.
            PropertyBag.Remove("panel");
            PropertyBag.Remove("canAdd");
        }
    }
}
