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

            // One column, plus one more when rows can be deleted.
            var colspan = 1 + (Panel.EnableDelete ? 1 : 0);
            PropertyBag["colspan"] = colspan;

            if (SupportsSection("header"))
                RenderSection("header");

            var currentPanelCount = Panel.GetPanelRowInstanceCount(ViewerContext.CoreModel);

            if (SupportsSection("footer") && Panel.EnableAdd)
            {
                // "canAdd" is set only when the row count is below MaxRows, so the footer shows
                // its add control only while rows remain.
                if (currentPanelCount < Panel.MaxRows)
                    PropertyBag["canAdd"] = true;

                RenderSection("footer");
            }

            // Set after the footer has rendered, so it is not read by the footer but stays in the
            // bag for later views.
            if (currentPanelCount > Panel.MinRows)
                PropertyBag["canDelete"] = true;

            // "panel" and "canAdd" are removed; "canDelete", "fields", "panelRows" and "colspan"
            // stay in the bag.
            PropertyBag.Remove("panel");
            PropertyBag.Remove("canAdd");
        }
    }
}
