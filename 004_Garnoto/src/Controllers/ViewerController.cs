using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using Brevity;
using Castle.MonoRail.Framework;
using Digipost.Signature.Api.Client.Core;
using Digipost.Signature.Api.Client.Direct;
using Digipost.Signature.Api.Client.Direct.Enums;
using eDocument.Controls;
using eDocument.Core.Services;
using eDocument.Integration.Dibs;
using eDocument.Viewer.Model.Context;
using eDocument.Viewer.Util;
using Garnoto.Exceptions;
using Garnoto.Filters;
using Garnoto.Helpers;
using Garnoto.Models;
using Garnoto.Resources;
using Newtonsoft.Json;
using SSP.MinID.Core;

namespace Garnoto.Controllers
{
	/// <summary>
	/// The form viewer: starts, resumes and previews forms. New, Resume and Preview show the form the
	/// route names; every other action goes on with the form of the session (ViewerFilter): Show shows
	/// its current page (or its summary page, or goes on from the payment window: Paid), Post takes the
	/// posted page and does what was clicked, Signed goes on from signing.
	/// The filters run after the base chain: the session timeout first, the device, the login prompt,
	/// then the viewer, which needs the consumer, the user and the prompt's outcome.
	/// </summary>
	[Helper(typeof(DeviceHelper))]
	[Filter(ExecuteWhen.BeforeAction, typeof(SessionTimeOutFilter), ExecutionOrder = 8)]
	[Filter(ExecuteWhen.Always, typeof(DeviceDetectFilter), ExecutionOrder = 9)]
	[Filter(ExecuteWhen.BeforeAction, typeof(PromptFilter), ExecutionOrder = 10)]
	[Filter(ExecuteWhen.BeforeAction, typeof(ViewerFilter), ExecutionOrder = 11)]
	[Filter(ExecuteWhen.AfterAction, typeof(ViewerPostFilter), ExecutionOrder = 12)]
	public class ViewerController : Controller
	{
		private ViewerContext ViewerContext { get { return (ViewerContext)PropertyBag["viewerContext"]; } }

		public void New() { Show(); }

		public void Resume() { Show(); }

		public void Preview() { Show(); }

		/// <summary>
		/// The current page, or the summary page with every problem of the form; submitting is offered
		/// (canSubmit) only when there is none and the form is not a preview.
		/// </summary>
		public void Show()
		{
			if (Context.Items["pay"] != null) { Paid(); return; }
			PropertyBag["viewerUrl"] = ViewerUrl();
			PropertyBag["preview"] = ViewerContext.ViewerMode == ViewerMode.Preview;
			if (ViewerContext.IsShowingSummaryPage)
			{
				if (ViewerContext.ValidateAll() && ViewerContext.ViewerMode != ViewerMode.Preview) PropertyBag["canSubmit"] = true;
				RenderView("summary");
			}
			else
				RenderView("form");
		}

		/// <summary>
		/// Takes the values of the page shown, then: next (checks the page; the last page leads to the
		/// summary page), previous, summary, page (go to a page: the document map and the summary's
		/// links), save, submit or flowrule (submit through that workflow rule), pay, sign, rows (add, delete or move a
		/// row of a panel or grid: ViewerContext.ChangeRows); location names the page posted. A move ends in
		/// a redirect to Show; problems, a save and a refused submit are shown at once.
		/// </summary>
		public void Post(string cmd, string page, string flowrule, string location, string rows)
		{
			var viewer = ViewerContext;
			if (!string.IsNullOrEmpty(location))
			{
				// The page that was posted, also when the browser went back to an earlier one.
				ViewerContext.IsShowingSummaryPage = false;
				viewer.MoveTo(location);
			}
			if (!ViewerContext.IsShowingSummaryPage)
			{
				viewer.PostValues(Request.Form, new HttpFileCollectionWrapper(HttpContext.Current.Request.Files));
				SessionVariables.SavedValuesToCoreModel = true;
			}
			SessionVariables.PreviousRequestAction = cmd;
			SessionVariables.PreviousRequestLocation = Convert.ToString(viewer.Iterator.SectionLocation);

			var anchor = string.Empty;
			if (!string.IsNullOrEmpty(flowrule)) cmd = "submit";
			else if (!string.IsNullOrEmpty(page)) cmd = "page";
			else if (!string.IsNullOrEmpty(rows)) cmd = "rows";
			switch ((cmd ?? string.Empty).ToLowerInvariant())
			{
				case "next":
					if (!viewer.ValidateCurrentPage())
					{
						Show();
						return;
					}
					if (!viewer.MoveNext()) ViewerContext.IsShowingSummaryPage = true;
					break;
				case "previous":
					if (ViewerContext.IsShowingSummaryPage) ViewerContext.IsShowingSummaryPage = false;
					else viewer.MovePrevious();
					break;
				case "summary":
					ViewerContext.IsShowingSummaryPage = true;
					break;
				case "rows":
					anchor = "#" + viewer.ChangeRows(rows);
					break;
				case "page":
					ViewerContext.IsShowingSummaryPage = false;
					viewer.MoveTo(page);
					// To the field a summary link names (its element id).
					var field = page.Substring(page.LastIndexOf(',') + 1);
					if (System.Text.RegularExpressions.Regex.IsMatch(field, "^[A-Za-z0-9_]+$")) anchor = "#" + field;
					break;
				case "save":
					Save();
					return;
				case "submit":
					Submit(flowrule);
					return;
				case "pay":
					Pay();
					return;
				case "sign":
					Sign();
					return;
			}
			RedirectToUrl(ViewerUrl() + "/show" + anchor);
		}

		/// <summary>Saves a logged-in user's draft, which can then be resumed by /&lt;consumer&gt;/sak/&lt;refid&gt;.</summary>
		private void Save()
		{
			if (ViewerContext.ViewerMode == ViewerMode.Preview) { Show(); return; }
			if (string.IsNullOrEmpty(User))
				PropertyBag["viewerMessage"] = Resource.SaveDraftNotLoggedIn;
			else
				PropertyBag["savedReference"] = ViewerContext.Save(User).ReferenceNumber;
			Show();
		}

		/// <summary>
		/// Submits a form without problems and sends the user to its receipt; the receipt, the instance's
		/// pages and the workflow read what is left in the session under the reference number.
		/// </summary>
		private void Submit(string flowrule)
		{
			var viewer = ViewerContext;
			if (viewer.ViewerMode == ViewerMode.Preview || !viewer.ValidateAll())
			{
				ViewerContext.IsShowingSummaryPage = true;
				Show();
				return;
			}
			var form = (Form)PropertyBag["form"];
			// A form to be paid or signed is submitted from Paid or Signed, once that is done.
			if ((form.IsToBePaid() && viewer.Payment == null) || (form.IsToBeSigned() && viewer.SignedDocument == null))
			{
				ViewerContext.IsShowingSummaryPage = true;
				Show();
				return;
			}

			var refid = viewer.Submit(User, flowrule).ReferenceNumber;
			var document = viewer.Iterator.Document;
			var emailField = string.IsNullOrEmpty(document.ReceiptEmailField) ? null : document.GetFirstFieldWithName(document.ReceiptEmailField) as InputField;
			Session["FormReceiptText_" + refid] = document.ReceiptText;
			Session["EmailRecipients_" + refid] = emailField != null ? emailField.GetStringValue(viewer.CoreModel) : null;
			Session["model_" + refid] = viewer.CoreModel;
			Session["workflowEndpointName_" + refid] = viewer.CoreModel.GetMeta("edoc:Workflow.CurrentEndpoint");

			ViewerFilter.RemoveSessionVariables();
			SessionVariables.JustSubmitted = true;
			RedirectToUrl(string.Format("{0}/{1}/kvittering/{2}", Context.ApplicationPath, ControllerContext.CustomActionParameters["consumer"], refid));
		}

		/// <summary>
		/// Saves the form and sends the payer to the payment window (appSetting eDocument.Dibs.Url) with the form's
		/// amount in øre, signed with the consumer's merchant key ("dibs" of its properties); the answer comes back
		/// through DibsController to the saved form (ViewerFilter's "pay"), and so to Paid.
		/// </summary>
		private void Pay()
		{
			var viewer = ViewerContext;
			ViewerContext.IsShowingSummaryPage = true;
			if (viewer.ViewerMode == ViewerMode.Preview || !viewer.ValidateAll() || !((Form)PropertyBag["form"]).IsToBePaid()) { Show(); return; }
			var refid = viewer.Save(User).ReferenceNumber;
			var dibs = Consumer.PropertyBag.ToDictionary("=", "\n", "#")["dibs"].FromJson<Dictionary<string, string>>();
			var window = new DibsPaymentInfo(true);
			var site = GetFullSiteRoot(Context);
			var fields = new Dictionary<string, object>
			{
				{ "merchant", dibs["MerchantId"].Trim() }, { "orderId", refid }, { "currency", window.Currency },
				{ "amount", ((int)(PaymentInfo.GetAmount(viewer.Iterator.Document, viewer.CoreModel) * 100)).ToString() },
				{ "acceptReturnUrl", site + "/dibs.ashx" }, { "cancelReturnUrl", site + "/dibs.ashx" },
				{ "s_edoc_consumerUsername", Consumer.Username }, { "s_edoc_extrefid", refid },
				{ "s_edoc_templateVersionId", viewer.Template.eDocumentTemplateVersionID.ToString() },
				{ "s_edoc_viewerUrl", site + "/" + Consumer.Username + "/sak/" + refid }
			};
			if (window.IsTest) fields["test"] = "1";
			fields["MAC"] = DibsPaymentInfo.CalculateMac(fields, dibs["HmacKey"].Trim());
			ViewerFilter.RemoveSessionVariables();
			PropertyBag["paymentUrl"] = window.Url;
			PropertyBag["paymentFields"] = fields.ToList();
			RenderView("pay");
		}

		/// <summary>
		/// Back from the payment window: an accepted payment of the form's amount submits the form with it; a
		/// payment of another amount is cancelled (DibsReturnHandler.CancelTransaction) and, like a declined or
		/// cancelled one, told on the summary page.
		/// </summary>
		private void Paid()
		{
			var viewer = ViewerContext;
			var payment = Session[Context.Items["pay"] + "_payment"] as DibsPaymentInfo;
			Session.Remove(Context.Items["pay"] + "_payment");
			Context.Items["pay"] = null;
			ViewerContext.IsShowingSummaryPage = true;
			PropertyBag["viewerMessage"] = Errors.err19;
			if (payment != null && payment.Status == PaymentInfo.PaymentStatus.Success)
			{
				payment.AmountRequest = (int)(PaymentInfo.GetAmount(viewer.Iterator.Document, viewer.CoreModel) * 100);
				if (payment.AmountResult == payment.AmountRequest)
				{
					viewer.Payment = payment;
					Submit(null);
					return;
				}
				PropertyBag["viewerMessage"] = DibsController.DibsReturnHandler.CancelTransaction(payment);
			}
			Show();
		}

		/// <summary>
		/// Saves the form and sends its signer (the value of its signer field) to the signing service with the form
		/// as a PDF; DifiSignController.HandleReturn (/difi/signering?refId=) gets the result and sends the user to Signed.
		/// </summary>
		private void Sign()
		{
			var viewer = ViewerContext;
			ViewerContext.IsShowingSummaryPage = true;
			var form = (Form)PropertyBag["form"];
			if (viewer.ViewerMode == ViewerMode.Preview || !viewer.ValidateAll() || !form.IsToBeSigned()) { Show(); return; }
			var refid = viewer.Save(User).ReferenceNumber;
			var ssn = viewer.Iterator.Document.GetSigners(viewer.CoreModel).First().GetStringValue(viewer.CoreModel);
			var pdf = CoreService.Default.GetInstancePdf(refid, User, null, Consumer.ConsumerID, null, null).PdfBinary;
			var exit = new Uri(GetFullSiteRoot(Context) + "/difi/signering?refId=" + refid);
			var job = new Job(new Document(Resource.DifiSignSubject, form.Name, Resource.DifiSignFileName, FileType.Pdf, pdf),
				new Signer(new PersonalIdentificationNumber(ssn)), refid, new ExitUrls(exit, exit, exit));
			var response = new DirectClient(Global.DifiSigneringClientConfiguration).Create(job).Result;
			DifiSignController.PutData(Session, refid, response, ViewerUrl() + "/signed?refId=" + refid, ssn);
			RedirectToUrl(response.ResponseUrls.GetSingleRedirectUrl().Url.ToString());
		}

		/// <summary>Back from signing: a signed form is submitted with its signed PDF; otherwise the summary page says so.</summary>
		public void Signed(string refId)
		{
			var signed = DifiSignController.GetSignInfo(refId);
			DifiSignController.RemoveSignInfo(refId);
			ViewerContext.IsShowingSummaryPage = true;
			if (signed != null && signed.JobStatus == JobStatus.Succeeded)
			{
				ViewerContext.SignedDocument = signed.Pades;
				Submit(null);
				return;
			}
			if (signed != null) PropertyBag["viewerMessage"] = Errors.err21;
			Show();
		}

		/// <summary>The address of the form in the session: /consumer/shortname[/version], /consumer/sak/refid or /consumer/preview.</summary>
		private string ViewerUrl()
		{
			var root = Context.ApplicationPath + "/" + ControllerContext.CustomActionParameters["consumer"] + "/";
			switch (ViewerContext.Mode)
			{
				case ViewerMode.Resume: return root + "sak/" + ViewerContext.Id;
				case ViewerMode.Preview: return root + "preview";
				default: return root + ViewerContext.Id + (ViewerContext.Version != null ? "/" + ViewerContext.Version : string.Empty);
			}
		}

		/// <summary>
		/// Writes the Dictionary an action returns as JSON, and cancels the action's view.
		/// </summary>
		[AttributeUsage(AttributeTargets.ReturnValue)]
		public class DictionaryJsonReturnBinder : Attribute, IReturnBinder
		{
			public void Bind(IEngineContext context, IController controller, IControllerContext controllerContext, Type returnType, object returnValue)
			{
				controllerContext.SelectedViewName = null;
				context.Response.ContentType = "application/json";
				context.Response.Write(JsonConvert.SerializeObject(returnValue as Dictionary<string, string> ?? new Dictionary<string, string>()));
			}
		}

		/// <summary>
		/// Logs the session in as the given person at security level 4, with the same session keys as an
		/// ID-porten login (Global.IDPorten_Authenticated); used when testing signing.
		/// </summary>
		public static void FakeLogin(string socialSecurityNumber)
		{
			var session = HttpContext.Current.Session;
			var args = new AuthenticatedArgs { uid = socialSecurityNumber, securitylevel = 4 };
			session["securitylevel"] = args.securitylevel;
			session["idportensecuritylevel"] = args.securitylevel;
			session["idportenauthargs"] = args;
			session["miniduser"] = FormsAuthentication.HashPasswordForStoringInConfigFile(socialSecurityNumber, "sha1");
		}
	}
}
