namespace Garnoto.Controllers;

using eDocument.Core.Model;
using eDocument.Core.Services;
using Service = eDocument.Core.Services.Service;

using Filters;

using Resources;

using SmartFormFramework.Model;

using Castle.MonoRail.Framework;

using Exceptions;
using Helpers;

/// <summary>
/// Every action runs behind IdPortenFilter; Html requires User to be non-empty, while Pdf can also
/// work from a form model held in the session.
/// </summary>
[Filter(ExecuteWhen.BeforeAction, typeof(IdPortenFilter), ExecutionOrder = 100)]
public class ResponseItemController : Controller
{
	public void Index()
	{
	}

	public void Html(string refid)
	{
		if (string.IsNullOrEmpty(User)) throw new KomException("err9");

		var response = CoreService.Default.GetInstanceHtml(refid, User, string.Empty, Consumer.ConsumerID, "/Content/Css/HtmlResponse.css", null);
		if (!response.IsSuccess)
			throw new CoreServiceException(response);

		CancelView();
		Response.Write(response.Html);
	}

	public void Pdf(string refid)
	{
		// An in-progress form kept in session under this refid takes priority, so a PDF can be
		// made from its current XML even without a signed-in user.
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
		// Clears anything already buffered so the body holds only the PDF bytes.
		Response.Clear();
		Response.ContentType = "application/pdf";
		// The file is named by the case reference number, e.g. a reference 2024-17 downloads as
		// 2024-17.PDF.
		Response.AppendHeader("content-disposition", string.Format("attachment;filename={0}.PDF", response.ReferenceNumber));
		Response.BinaryWrite(response.PdfBinary);
	}
}
