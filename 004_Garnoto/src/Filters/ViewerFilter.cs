/*
 * Runs before viewer actions to decide which form (id, version, mode) the request targets and
 * whether it starts a fresh viewer. It builds the viewer context and form presentation into the
 * property bag for the action and view. State is carried across requests in the static
 * ViewerContext and SessionVariables members. IsNewViewer must run before CreateViewerContext
 * because it records the new id and clears old state. Callbacks passed to the context factory can
 * redirect or throw and mark the instance flags, which Perform checks to stop the action by
 * returning false.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Web;
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using eDocument.Viewer;
using eDocument.Viewer.Common;
using eDocument.Viewer.Events;
using eDocument.Viewer.Model;
using eDocument.Viewer.Model.Context;
using eDocument.Viewer.Services;
using eDocument.Viewer.Util;
using Garnoto.Controllers;
using Garnoto.Exceptions;
using Garnoto.Helpers;
using Garnoto.Models;
using log4net;
using SSP.MinID.Core;
using Brevity;
using Controller = Garnoto.Controllers.Controller;

namespace Garnoto.Filters
{
	public class ViewerFilter : IFilter
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (ViewerFilter).FullName);

		private IEngineContext _context;
		private IControllerContext _controllerContext;
		/// <summary>
		/// Set by the security-level and error callbacks. Perform checks it after building the
		/// context.
		/// </summary>
		private bool _isErrorRaised;
		/// <summary>
		/// Set by IsNewViewer when it has redirected to the leave-draft page instead of switching
		/// forms.
		/// </summary>
		private bool _skipViewerContext;

		public bool Perform(ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext)
		{
			_context = context;
			_controllerContext = controllerContext;
			string id;
			int? version = null;
			ViewerMode viewerMode;
			var isContinuingViewer = false;

			// A pending payment takes priority when no viewer is active. Its values are moved into
			// request items and cleared from session, so the resume happens once.
			if (context.Session["pay"] != null && ViewerContext.Id == null)
			{
				viewerMode = ViewerMode.Resume;
				context.Items["pay"] = context.Session["pay"];
				context.Items["pay_templateVersionId"] = context.Session["pay_templateVersionId"];
				context.Session["pay"] = null;
				context.Session["pay_templateVersionId"] = null;
				id = context.Items["pay"] as string;
			}
			else
			{
				switch (controllerContext.Action)
				{
					case "New":
						viewerMode = ViewerMode.New;
						id = controllerContext.CustomActionParameters["shortname"] as string;

						// Version is set only when the parameter parses as an integer. For
						// example, "3" gives 3, while "" or "x" leaves null.
						if (controllerContext.CustomActionParameters.ContainsKey("version"))
						{
							var versionStr = controllerContext.CustomActionParameters["version"].ToString();

							if (!string.IsNullOrEmpty(versionStr))
							{
								int versionInt;
								var hasValidVersion = int.TryParse(versionStr, out versionInt);
								if (hasValidVersion) version = versionInt;
							}
						}
						break;
					case "Resume":
						viewerMode = ViewerMode.Resume;
						id = controllerContext.CustomActionParameters["refid"] as string;
						break;
					case "Preview":
						viewerMode = ViewerMode.Preview;
						id = context.Request.QueryString["eDocumentPreviewID"];
						if (string.IsNullOrEmpty(id))
						{
							const string message = "Missing querystring parameter eDocumentPreviewID.";
							throw new ArgumentException(message);
						}
						break;
					default:
						// Any other action continues the viewer already recorded. With no recorded
						// id, a timeout message is produced and the action is stopped.
						if (ViewerContext.Id == null)
						{
							Controller.CreateSessionTimeoutMessage(context);
							return false;
						}
						viewerMode = ViewerContext.Mode;
						id = ViewerContext.Id;
						version = ViewerContext.Version;
						isContinuingViewer = true;
						break;
				}
			}

			var isNewViewer = false;
			// A continuing viewer skips IsNewViewer entirely, so the recorded context stays
			// untouched and no new core model is initialised.
			if (!isContinuingViewer)
				isNewViewer = IsNewViewer(context, id, viewerMode, version);

			if (_skipViewerContext) return false;

			// Whether the viewer is new decides whether the factory initialises a fresh core
			// model.
			var viewerContext = CreateViewerContext(context, controllerContext.PropertyBag, context.Request, id, version, viewerMode, isNewViewer);

			// Checked before any use of the context because CreateViewerContext returns null when
			// a callback raised the flag.
			if (_isErrorRaised) return false;

			if (viewerContext.ViewerMode != ViewerMode.Preview)
			{
				// The device is stored for the next context build. It is removed when the template
				// has none, so a previous form's device does not carry over. Preview leaves the
				// stored device untouched.
				if (!string.IsNullOrEmpty(viewerContext.Template.DeviceName))
					context.Session["device"] = new Device { Name = viewerContext.Template.DeviceName, Id = viewerContext.Template.DeviceId };
				else
					context.Session.Remove("device");
			}

			// Only on the first request of a new form, and only when authentication arguments are
			// in session, is the identity-number field prefilled from them.
			if (isNewViewer && viewerMode == ViewerMode.New && HttpContext.Current.Session["idportenauthargs"] != null)
			{
				var fodselsnrField = viewerContext.Iterator.Document.GetFirstFieldWithName("UTFYLLER_FNR") as SocialSecurityNumberBox;
				if (fodselsnrField != null)
				{
					// The identificator is null when the field is not inside a panel.
					var idt = fodselsnrField.ParentPanel != null ? new FieldIdentificator(fodselsnrField.ParentPanel.OuterGuid) : null;

					// A disabled field, or the display-only setting, locks the field. The hidden
					// setting hides it instead. Any other setting leaves it editable, but the
					// value is still filled in below.
					if (!fodselsnrField.Enabled || (fodselsnrField.ViewModeAfterIdPortenPrefill != null && fodselsnrField.ViewModeAfterIdPortenPrefill == SocialSecurityNumberBox.ViewModeAfterIdPortenPrefillTypes.DisabledAndDisplay))
					{
						fodselsnrField.SetLock(viewerContext.CoreModel, idt, true);
						Log.DebugFormat("Locked UTFYLLER_FNR field {0}", fodselsnrField.Name);
					}
					else if (fodselsnrField.ViewModeAfterIdPortenPrefill != null && fodselsnrField.ViewModeAfterIdPortenPrefill == SocialSecurityNumberBox.ViewModeAfterIdPortenPrefillTypes.Hidden)
					{
						fodselsnrField.IsHidden = true;
						Log.DebugFormat("NoLock on UTFYLLER_FNR field {0}", fodselsnrField.Name);
					}

					var authArgs = (AuthenticatedArgs)HttpContext.Current.Session["idportenauthargs"];
					fodselsnrField.SetStringValue(authArgs.uid, viewerContext.CoreModel, idt);
				}
			}

			// When the form's effective culture differs from the thread's, the thread switches and
			// the choice is kept in a non-expiring cookie.
			if (viewerContext.CoreModel.EffectiveUICulture != CultureInfo.CurrentUICulture.Name)
			{
				System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(viewerContext.CoreModel.EffectiveUICulture);
				var cookie = new HttpCookie("cult") { Expires = DateTime.MaxValue };
				cookie.Value = viewerContext.CoreModel.EffectiveUICulture;
				HttpContext.Current.Response.SetCookie(cookie);
			}

			controllerContext.PropertyBag["viewer"] = true;

			var endpoint = viewerContext.CoreModel.GetMeta("edoc:Workflow.CurrentEndpoint");
			var status = viewerContext.CoreModel.GetMeta("edoc:Workflow.CurrentStatus");
			// Workflow values reach the view only when a current status exists. The endpoint alone
			// is ignored.
			if (!string.IsNullOrEmpty(status))
			{
				controllerContext.PropertyBag["isFlow"] = true;
				controllerContext.PropertyBag["flowEndpoint"] = endpoint;
				controllerContext.PropertyBag["flowStatus"] = status;
			}

			return true;
		}

		private ViewerContext CreateViewerContext(IEngineContext context, IDictionary propertyBag, IRequest request, string id, int? version, ViewerMode mode, bool initializeCoreModel)
		{
			Log.DebugFormat("CreateViewerContext(mode = {0}, initializeCoreModel = {1}) start", mode, initializeCoreModel);

			// The consumer must already be in the property bag. Its username and id are used
			// throughout the factory call.
			var consumer = (Consumer) propertyBag["consumer"];

			ViewerContext viewerContext;
			try
			{
				viewerContext = new ViewerContextFactory(ViewerModel.ReadSettings("eDocument"),
					requiresHigherSecurityLevelArgs => RequiresHigherSecurityLevel(requiresHigherSecurityLevelArgs, context, consumer.Username),
					args => RequiresAuthorization(args, context),
					null,
					viewerRequest => viewerRequest.Referrer = TraceFilter.GetReferrer())
					.Create(mode, initializeCoreModel, !string.IsNullOrEmpty(propertyBag["user"] as string) ? propertyBag["user"] as string : null, null, ConsumerShareMode.OpenAccess, CultureInfo.CurrentUICulture, RaiseError, id, version, consumer.ConsumerID, null,
					new Uri(request.Uri.Scheme + "://" + request.Uri.Host + ":" + request.Uri.Port + request.Url),
					new CopySettings { CopyAttachmentsAndNotes = false },
					false,
					HttpContext.Current.Session["securitylevel"] as int?,
					context.Session["device"] as Device, null, consumer.Username);
			}
			catch
			{
				// Session state is cleared on any construction failure before the exception
				// continues upward.
				RemoveSessionVariables();
				throw;
			}

			if (_isErrorRaised) return null;

			propertyBag["viewerContext"] = viewerContext;

			// The pending form URL is recorded only when a fresh core model was created.
			if (initializeCoreModel) SessionVariables.PendingForm = request.Url;

			// The active-form cookie is written only for non-AJAX requests, so background calls do
			// not overwrite the page URL it holds.
			if (!Controller.IsAjax(request.Headers["X-Requested-With"]))
			{
				var cookie = new HttpCookie("UserHasActiveForm") { Value = request.Url };
				HttpContext.Current.Response.SetCookie(cookie);
			}

			var formPresentation = new Form(viewerContext, viewerContext.CoreModel);
			formPresentation.IsNew = initializeCoreModel;

			propertyBag["form"] = formPresentation;

			// The escaped short name is added only when the form has an id, HTML-encoded for use
			// in markup.
			if (formPresentation.Id != null)
				propertyBag["escapedShortName"] = HtmlHelper.EncodeStatic(formPresentation.Id);

			Log.Debug("CreateViewerContext() end");
			return viewerContext;
		}

		private void RequiresAuthorization(AuthorizeEventArgs authorizeEventArgs, IEngineContext  context)
		{
			var errorMessage = authorizeEventArgs.NotAuthorizedMessage;
			// With an authorization type set, the decision and message come from
			// AuthorizeUsingType. Without one, access is denied by default.
			if (!string.IsNullOrEmpty(authorizeEventArgs.AuthorizationType))
			{
				ViewerModel.AuthorizeUsingType(authorizeEventArgs);
				errorMessage = authorizeEventArgs.NotAuthorizedMessage;
			}
			else
			{
				authorizeEventArgs.IsAuthorized = false;
				errorMessage = "Workflow - authorization denied by default (Workflow.AuthorizationType not specified)";
			}

			// A null result counts as denied. RaiseError throws, so on denial this callback never
			// returns normally.
			if (!authorizeEventArgs.IsAuthorized.HasValue || !authorizeEventArgs.IsAuthorized.Value)
				RaiseError(new Error {ErrorCode = authorizeEventArgs.AuthorizationType, Message = errorMessage});
		}

		private bool RequiresHigherSecurityLevel(RequiresHigherSecurityLevelArgs requiresHigherSecurityLevelArgs, IEngineContext context, string consumer)
		{
			// The testing switch accepts the request without a redirect.
			if (Global.FakeIdPortenLoginForSignTesting) return true;

			// Otherwise the flag stops Perform, session state is cleared, and the user is
			// redirected to the consumer's user page. The redirect carries the required security
			// level and the URL-encoded return address, plus the short name when the action has
			// one.
			_isErrorRaised = true;

			RemoveSessionVariables();

			var url = "{0}/{1}/bruker?securitylevel={2}&retur={3}".FormatWith(context.ApplicationPath, consumer, requiresHigherSecurityLevelArgs.RequiredSecurityLevel, HttpUtility.UrlEncode(context.Request.Url));

			if (context.CurrentControllerContext.CustomActionParameters.ContainsKey("shortname"))
				url += "&shortname={0}".FormatWith(context.CurrentControllerContext.CustomActionParameters["shortname"]);

			Log.DebugFormat("RequiresHigherSecurityLevel url: {0}", url);

			context.Response.RedirectToUrl(url, false);
			return false;
		}

		private void RaiseError(IErrorInformation item)
		{
			_isErrorRaised = true;

			RemoveSessionVariables();

			// The three-string constructor is used, so the message is passed as given rather than
			// looked up by code.
			throw new KomException(item.ErrorCode, item.ErrorReference, item.Message);
		}

		private bool IsNewViewer(IEngineContext context, string id, ViewerMode mode, int? version)
		{
			var isNewViewer = false;

			// A viewer is new when the id or version differs. It is also new when the query string
			// differs, except for requests flagged iframe=1. For example, the same id with "?a=1"
			// recorded and "?a=2" now counts as new.
			if (id != ViewerContext.Id) isNewViewer = true;
			else if (version != ViewerContext.Version) isNewViewer = true;
			else if (context.Request.Uri.Query != ViewerContext.QueryString && context.Request.QueryString["iframe"] != "1") isNewViewer = true;
			bool isLockedValuesConsumerChange = false;

			if (_controllerContext.PropertyBag["IsConsumerChange"] != null && (bool)_controllerContext.PropertyBag["IsConsumerChange"])
			{
				Log.Debug("ViewerFilter.IsConsumerChange");
				isNewViewer = true;
				isLockedValuesConsumerChange = true;
			}

			_skipViewerContext = false;
			var consumerUsername = _controllerContext.CustomActionParameters["consumer"] as string;

			// Switching to another form, or a consumer change, while the recorded viewer holds
			// saved values and the request is not a preview, sends the user to the leave-draft
			// page. That page carries the return URL and the iframe flag. The recorded context is
			// left unchanged.
			if (isNewViewer && (id != ViewerContext.Id || isLockedValuesConsumerChange) && !String.IsNullOrEmpty(ViewerContext.Id) && SessionVariables.SavedValuesToCoreModel && mode != ViewerMode.Preview)
			{
				// Ikke nullstill skjemaet, da må de godta at innfyllt data slettes
				_skipViewerContext = true;

				var redirect = HttpUtility.UrlEncode(context.Request.Url);

				var iframestr = "";
				if (context.Request.QueryString["iframe"] == "1")
					iframestr = "iframe=1&";
				context.Response.RedirectToUrl(String.Concat(context.ApplicationPath, "/", consumerUsername, "/leavedraft?", iframestr, "retur=", redirect));
				return false;
			}

			// Old state is cleared only for a new viewer, before the new identity is recorded
			// below.
			if (isNewViewer)
				RemoveSessionVariables();

			ViewerContext.Id = id;
			ViewerContext.Version = version;
			ViewerContext.QueryString = context.Request.Uri.Query;
			ViewerContext.Mode = mode;

			SessionVariables.IsNewViewerContext = isNewViewer;
			SessionVariables.ConsumerUsername = consumerUsername;

			return isNewViewer;
		}

		/// <summary>
		/// Expires the active-form cookie by giving it a past expiry, then resets every session
		/// flag, the recorded viewer identity and the stored core model.
		/// </summary>
		public static void RemoveSessionVariables()
		{
			var cookie = new HttpCookie("UserHasActiveForm") { Expires = DateTime.Now.AddHours(-1) };
			HttpContext.Current.Response.SetCookie(cookie);

			// Nice to have
			SessionVariables.PendingForm = null;

			// Need to be removed
			SessionVariables.IsNewViewerContext = false;
			SessionVariables.SavedValuesToCoreModel = false;
			SessionVariables.PreviousRequestAction = null;
			SessionVariables.PreviousRequestLocation = null;
			SessionVariables.JustSubmitted = false;
			SessionVariables.ConsumerUsername = null;
			SessionVariables.Shortname = null;

			ViewerContext.IsShowingSummaryPage = false;
			ViewerContext.HasVisitedSummaryPage = false;
			ViewerContext.Id = null;
			ViewerContext.QueryString = null;
			ViewerContext.Version = null;
			ViewerContext.Mode = ViewerMode.Unknown;

			HttpContext.Current.Session["____coremodel"] = null;
		}
	}
}
