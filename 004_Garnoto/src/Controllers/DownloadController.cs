/*
 * Streams a template's stored .edoc binary, or the XSD generated from it, as a file download named
 * from the short name and version, e.g. 'invoice-3.edoc'. The controller is sessionless and runs
 * ConsumerFilter first. A failed template lookup throws CoreServiceException before any header is
 * written.
 */
using System.Globalization;
using System.Xml.Schema;
using eDocument.Core;
using eDocument.Core.Services;
using Garnoto.Exceptions;
using Castle.MonoRail.Framework;
using Garnoto.Filters;

namespace Garnoto.Controllers
{
    [ControllerDetails(Sessionless = true)]
    [Filter(ExecuteWhen.BeforeAction, typeof(ConsumerFilter))]
    public class DownloadController : SmartDispatcherController
    {
        public void DownloadForm(string shortName)
        {
            CancelLayout();
            CancelView();

            eDocument.Core.Services.Service.GetEDocumentTemplateResponse template = CoreService.Default.GetEDocumentTemplate(shortName);

            if (!template.IsSuccess) throw new CoreServiceException(template);

            byte[] binary = template.eDocumentTemplate.VersionBinary;

            Response.ContentType = "application/octet-stream";
            Response.AppendHeader(
                "content-disposition",
                string.Format("attachment; filename={0}-{1}.edoc", shortName, template.eDocumentTemplate.VersionNumber)
                );
            // The length comes from the byte array and uses invariant culture, so it is written
            // without culture-specific formatting.
            Response.AppendHeader("content-length", binary.Length.ToString(CultureInfo.InvariantCulture));
            Response.OutputStream.Write(binary, 0, binary.Length);
        }

        public void DownloadXsd(string shortName)
        {
            CancelLayout();
            CancelView();

            eDocument.Core.Services.Service.GetEDocumentTemplateResponse template = CoreService.Default.GetEDocumentTemplate(shortName);

            if (!template.IsSuccess) throw new CoreServiceException(template);

            // The XSD is generated from the deserialized document, so no length header is sent,
            // and the stream is flushed after writing.
            var document = BinaryDeserializer.Deserialize(template.eDocumentTemplate.VersionBinary);
            var xsd = document.GetXsd();

            Response.ContentType = "text/xml";
            Response.AppendHeader(
                "content-disposition",
                string.Format("attachment; filename={0}-{1}.xsd", shortName, template.eDocumentTemplate.VersionNumber)
                );
            xsd.Write(Response.OutputStream);
            Response.OutputStream.Flush();
        }
    }
}
