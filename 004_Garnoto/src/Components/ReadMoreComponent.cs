/*
 * Renders the body once per read-more link. Links come from the document, then from the current
 * section when not on the summary page, then from the subscription context.
 */
using Castle.MonoRail.Framework;
using eDocument.DOM;
using eDocument.Viewer.Model.Context;

namespace Garnoto.Components
{
    [ViewComponentDetails("ReadMore")]
    public class ReadMoreComponent : ViewerComponent
    {
        public override void Render()
        {
            // Document-level links use GetNavigateUrl, whereas the section links below use their
            // raw Url.
            foreach (ReadMoreItem readMoreItem in ViewerContext.Iterator.Document.ReadMoreControl.ReadMoreItems)
                RenderItem(readMoreItem.Target, readMoreItem.GetNavigateUrl(), readMoreItem.Caption);

            if (!ViewerContext.IsShowingSummaryPage)
            {
                foreach (ReadMoreItem readMoreItem in ViewerContext.Iterator.CurrentSection.ReadMoreControl.ReadMoreItems)
                    RenderItem(readMoreItem.Target, readMoreItem.Url, readMoreItem.Caption);
            }

            if (ViewerContext.SubscriptionContext != null && ViewerContext.SubscriptionContext.ReadMoreItems != null)
            {
                foreach (var readmoreItem in ViewerContext.SubscriptionContext.ReadMoreItems)
                    RenderItem(readmoreItem.HrefTarget, readmoreItem.Url, readmoreItem.Caption);
            }
        }

        private void RenderItem(string target, string url, string text)
        {
            // Each item overwrites target, url and text, with the url encoded first; the keys from
            // the last item stay in the bag.
            PropertyBag["target"] = target;
            PropertyBag["url"] = Garnoto.Helpers.HtmlHelper.EncodeStatic(url);
            PropertyBag["text"] = text;
            RenderBody();
        }
    }
}
