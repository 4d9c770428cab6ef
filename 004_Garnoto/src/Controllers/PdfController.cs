/*
 * Streams a template's PDF from the core service as a file download, taking the template short
 * name and a culture, and bypassing the view engine.
 */
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using Garnoto.Exceptions;

namespace Garnoto.Controllers
{
    using Service = eDocument.Core.Services.Service;

    public class PdfController : Controller
    {
        public void Index(string shortname, string culture)
        {
            Service.GetTemplatePdfResponse response = CoreService.Default.GetTemplatePdf(shortname, Consumer.ConsumerID, null, culture);

            if (!response.IsSuccess)
                throw new CoreServiceException(response);

            var bytes = response.PdfBinary;

            // Download name prefers FormID, then TemplateName, then "pdf", always with ".PDF"
            // appended, e.g. a FormID of F-100 gives F-100.PDF.
            string filename;
            if (!string.IsNullOrEmpty(response.FormID))
                filename = response.FormID;
            else if (!string.IsNullOrEmpty(response.TemplateName))
                filename = response.TemplateName;
            else
                filename = "pdf";

            // Layout and view are cancelled and the response cleared, so only the PDF bytes reach
            // the client.
            CancelLayout();
            CancelView();
            Response.Clear();
            Response.ContentType = "application/pdf";
            Response.AppendHeader("content-disposition", string.Format("attachment;filename={0}.PDF", filename));
            Response.BinaryWrite(bytes);
        }
    }
}
