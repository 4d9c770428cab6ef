/*
 * Renders the guidance panel. It first requires that the view define all four sections. It then
 * renders the header, flagging errors when validation failed and the summary page is not showing.
 * On the summary page it shows the document's summary help text. Otherwise it renders one "error"
 * section per validation error, followed by the current section's help text. The footer is
 * rendered last in every case.
 */
using System;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Viewer.Model.Context;
using Environment = System.Environment;

namespace Garnoto.Components
{
    [ViewComponentDetails("Guidance", Sections = "header," +
                                                 "error," +
                                                 "pageHelp," +
                                                 "footer")]
    public class GuidanceComponent : ViewerComponent
    {
        public override void Render()
        {
            // A missing section throws before anything is rendered, so partial output is never
            // produced.
            if (!HasSection("error"))
                throw new InvalidOperationException("Missing section: 'error'");
            if (!HasSection("pageHelp"))
                throw new InvalidOperationException("Missing section: 'pageHelp'");
            if (!HasSection("header"))
                throw new InvalidOperationException("Missing section: 'header'");
            if (!HasSection("footer"))
                throw new InvalidOperationException("Missing section: 'footer'");

            if (SupportsSection("header"))
            {
                // The error flag is only set here, never cleared, and on the summary page it is
                // not set.
                if (ViewerContext.HasValidationErrors() && !ViewerContext.IsShowingSummaryPage)
                    PropertyBag["guidanceHeaderError"] = true;
                RenderSection("header");
            }

            if (ViewerContext.IsShowingSummaryPage)
            {
                if (!string.IsNullOrEmpty(ViewerContext.Iterator.Document.SummaryPageHelpText))
                {
                    // Only the platform's NewLine sequence is turned into a line break; other line
                    // endings stay as they are.
                    PropertyBag["text"] = ViewerContext.Iterator.Document.SummaryPageHelpText.Replace(Environment.NewLine, "<br />");
                    RenderSection("pageHelp");
                }
            }
            else
            {
                foreach (ValidateResult error in ViewerContext.ValidationErrors)
                {
                    // The ID targets the field inside its container: container "c1" with field
                    // "f1" gives "c1_f1", no container gives "f1", and no field gives an empty
                    // string.
                    PropertyBag["id"] = error.Field != null ? (error.Container != null ? error.Container.OuterGuid + "_" : string.Empty) + error.Field.OuterGuid : string.Empty;
                    if (!string.IsNullOrEmpty(error.ErrorMessage))
                    {
                        // Errors without a message fall back to a placeholder naming the field
                        // caption, or "NO FIELD" when the error has no field.
                        PropertyBag["text"] = error.ErrorMessage;
                    }
                    else
                        PropertyBag["text"] = "NO MESSAGE FOR FIELD " + (error.Field != null ? error.Field.Caption : "NO FIELD");

                    RenderSection("error");
                }

                // The page help comes after all errors, and only when the current section has help
                // text.
                if (!string.IsNullOrEmpty(ViewerContext.Iterator.CurrentSection.HelpText))
                {
                    PropertyBag["text"] = ViewerContext.Iterator.CurrentSection.HelpText.Replace(Environment.NewLine, "<br />");
                    RenderSection("pageHelp");
                }
            }

            RenderSection("footer");
        }
    }
}
