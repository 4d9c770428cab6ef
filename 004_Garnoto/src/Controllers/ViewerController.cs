using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using Castle.MonoRail.Framework;
using eDocument.Controls;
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
	/// its current page (or its summary page), Post takes the posted page and does what was clicked.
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
		/// links), save, submit or flowrule (submit through that workflow rule), rows (add, delete or move a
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
			// Payment (DibsController) and signing (DifiSignController) come before submitting; their
			// buttons (pay_/sign_ sections of ForwardButton) are not built yet.
			if (form.IsToBePaid() || form.IsToBeSigned()) throw new KomException("err");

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
