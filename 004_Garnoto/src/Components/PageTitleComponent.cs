/*
 * Renders a page heading. On the summary page only the "summary" section is rendered. Otherwise
 * the current section's caption, with its {placeholders} filled in, goes into the bag as "text"
 * for the "title" section. When the section has an explanation, the "help" section follows and the
 * explanation is registered as click help for "page".
 */
using System;
using Castle.MonoRail.Framework;
using eDocument.Viewer.Model.Context;
using Garnoto.Common;

namespace Garnoto.Components
{
    [ViewComponentDetails("PageTitle", Sections = "title,help,summary")]
    public class PageTitleComponent : ViewerComponent
    {
        public override void Render()
        {
            if (!HasSection("title"))
                throw new InvalidOperationException("Missing section: 'title'");

            if (ViewerContext.IsShowingSummaryPage)
            {
                RenderSection("summary");
            }
            else
            {
                // Disposing removes "text" from the bag again, including on the early return
                // below.
                using (var disposablePropertyBag = new DisposablePropertyBag(PropertyBag))
                {
                    var consumer = PropertyBag["consumer"] as eDocument.Core.Services.Service.Consumer;
                    // The consumer may be null here; then {Consumer.Name} is left unreplaced and
                    // other placeholders come HTML-encoded from the query string.
                    disposablePropertyBag.Set("text", StringModifiers.ModifySectionCaption(ViewerContext.Iterator.CurrentSection.Caption, consumer));

                    RenderSection("title");

                    if (string.IsNullOrEmpty(ViewerContext.Iterator.CurrentSection.Explanation))
                        return;

                    RenderSection("help");
                    ViewerContext.RegisterClickHelp("page", ViewerContext.Iterator.CurrentSection.Explanation);
                }
            }
        }
    }
}
