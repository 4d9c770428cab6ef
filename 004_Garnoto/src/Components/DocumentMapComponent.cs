/*
 * Builds the document map by walking every section of the current document with a fresh iterator.
 * For each section it publishes the caption, location, whether it is current, its position
 * relative to the current one and, once the summary page is reached, its validity. It then renders
 * "current" or "each". A final "summary" entry is rendered only if the view defines it, and its
 * validity is the combined result of all sections.
 */
using Castle.MonoRail.Framework;
using eDocument.Core;
using eDocument.Core.Services.Service;
using eDocument.Viewer.Model.Context;
using Garnoto.Common;
using System.Globalization;

namespace Garnoto.Components
{
    [ViewComponentDetails("DocumentMap", Sections = "each," +
                                                    "current," +
                                                    "summary")]
    public class DocumentMapComponent : ViewerComponent
    {
        public override void Render()
        {
            var iterator = new eDocumentIterator(ViewerContext.Iterator.Document);
            var containsCurrent = false;
            // One extra slot is counted for the summary entry, so 4 steps give 5 slots and a width
            // of 20.
            var numSteps = ViewerContext.Iterator.GetTotalNumberOfSteps(ViewerContext.CoreModel) + 1;
            var width = 100 / (double)numSteps;
            // The invariant culture always writes a dot as the decimal separator, e.g. 3 slots
            // give "33.3333333333333".
            PropertyBag["width"] = width.ToString(CultureInfo.InvariantCulture);
            var valid = true;

            while (iterator.MoveNext(ViewerContext.CoreModel))
            {
                var consumer = PropertyBag["consumer"] as Consumer;
                // The dedicated map caption wins when it is set; otherwise the section's normal
                // caption is used.
                var documentMapCaption = !string.IsNullOrEmpty(iterator.CurrentSection.DocumentMapCaption)
                    ? iterator.CurrentSection.DocumentMapCaption
                    : iterator.CurrentSection.Caption;

                PropertyBag["name"] = StringModifiers.ModifySectionCaption(documentMapCaption, consumer);
                PropertyBag["location"] = iterator.SectionLocation.ToString();
                // While the summary page is showing, no section is marked current.
                var currentSection = !ViewerContext.IsShowingSummaryPage &&
                                        iterator.CurrentSection == ViewerContext.Iterator.CurrentSection;
                PropertyBag["current"] = currentSection;
                // This is reset on each pass so that an error flag from the previous section does
                // not carry over.
                PropertyBag["pageerror"] = null;

                // Sections are only validated once the user has reached the summary page, so
                // earlier visits show no error marks.
                if (ViewerContext.HasVisitedSummaryPage || ViewerContext.IsShowingSummaryPage)
                {
                    var sectionValid = iterator.CurrentSection.IsValid(consumer: ViewerContext.CoreModel);
                    PropertyBag["valid"] = sectionValid;
                    PropertyBag["pageerror"] = !sectionValid;

                    if (!sectionValid)
                        valid = false;
                }

                if (currentSection)
                {
                    PropertyBag["position"] = null;
                    containsCurrent = true;
                }
                else
                    PropertyBag["position"] = containsCurrent ? "after" : "before";

                // A view without a "current" section renders the current entry through "each" as
                // well.
                if (currentSection && HasSection("current"))
                    RenderSection("current");
                else
                    RenderSection("each");
            }

            if (!HasSection("summary"))
                return;

            PropertyBag["current"] = ViewerContext.IsShowingSummaryPage;
            if (ViewerContext.HasVisitedSummaryPage || ViewerContext.IsShowingSummaryPage)
            {
                if (valid)
                {
                    PropertyBag["pageerror"] = null;
                    PropertyBag["valid"] = true;
                }
                else
                {
                    PropertyBag["pageerror"] = true;
                    // An invalid document clears "valid" to null instead of setting it to false,
                    // and raises "pageerror".
                    PropertyBag["valid"] = null;
                }
            }

            RenderSection("summary");
        }
    }
}
