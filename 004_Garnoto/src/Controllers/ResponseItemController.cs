/*
 * Serves a stored form instance fetched from CoreService.Default by refid and the consumer's ID,
 * either as HTML written straight into the response or as a PDF download. Each action throws
 * instead of rendering when the service reports failure, and cancels the normal view so that only
 * the fetched content is sent.
 */
namespace Garnoto.Controllers;

using eDocument.Core.Model;
using eDocument.Core.Services;
using Service = eDocument.Core.Services.Service;

using Filters;

using Resources;

using Castle.MonoRail.Framework;

using Exceptions;
using Helpers;

[Filter(ExecuteWhen.BeforeAction, typeof(IdPortenFilter), ExecutionOrder = 100)]
public class ResponseItemController : Controller
{
	public void Index()
	{
	}

	public void Html(string refid)
	{
		// Without a user no HTML is requested at all, because unlike Pdf there is no fallback to a
		// session model.
		if (string.IsNullOrEmpty(User)) throw new KomException("err9");

		var response = CoreService.Default.GetInstanceHtml(refid, User, string.Empty, Consumer.ConsumerID, "/Content/Css/HtmlResponse.css", null);
		if (!response.IsSuccess)
			throw new CoreServiceException(response);

		// Stops a view template from being rendered after the raw HTML.
		CancelView();
		Response.Write(response.Html);
	}

	public void Pdf(string refid)
	{
		// A form submitted in this session keeps its model here under its refid; that takes priority,
		// so its PDF can be made from that XML even without a signed-in user.
		var model = Session["model_" + refid] as CoreModel;

		Service.GetInstancePdfResponse response;
		if (model != null)
			response = CoreService.Default.GetInstancePdf(refid, User, string.Empty, Consumer.ConsumerID,
														model.ExtractXml(false, false, false).OuterXml, Session["workflowEndpointName_" + refid] as string);
		else if (!string.IsNullOrEmpty(User))
			response = CoreService.Default.GetInstancePdf(refid, User, string.Empty, Consumer.ConsumerID, null, null);
		else
			throw new KomException("err8");
		if (!response.IsSuccess)
			throw new CoreServiceException(response);

		CancelView();
		CancelLayout();
		// Clearing drops anything already buffered, so the body holds only the PDF bytes.
		Response.Clear();
		Response.ContentType = "application/pdf";
		// For example, reference number ABC-1 gives "attachment;filename=ABC-1.PDF", which makes
		// the browser download the file.
		Response.AppendHeader("content-disposition", string.Format("attachment;filename={0}.PDF", response.ReferenceNumber));
		Response.BinaryWrite(response.PdfBinary);
	}
}
