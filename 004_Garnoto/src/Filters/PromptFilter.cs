/*
 * Decides whether a New or Resume action may run or must first send the user to the consumer's
 * user page. Perform exits early for noprompt, a mobile device, Preview and a payment in session.
 * Otherwise it compares the session's securitylevel against levels fetched from CoreService. On a
 * shortfall it calls NewRedirect or ResumeRedirect and returns false to stop the action. It reads
 * the user, iframe, privacyurl and loginurl property-bag entries, so the filters that fill them
 * must run before it.
 */
using System;
using System.Web;
using Brevity;
using Castle.MonoRail.Framework;
using Garnoto.Exceptions;
using Garnoto.Helpers;
using Garnoto.Models;
using log4net;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using eDocument.Viewer.Util;

namespace Garnoto.Filters {
	public class PromptFilter : IFilter {
		private static readonly ILog Log = LogManager.GetLogger ( typeof ( PromptFilter ).FullName );

		/// <summary>
		/// Returns false only after a redirect has been issued. Actions other than New and Resume
		/// always pass.
		/// </summary>
		public bool Perform ( ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext ) {
			var isPreview = controllerContext.Action == "Preview";
			var isResume = controllerContext.Action == "Resume";
			var isNew = controllerContext.Action == "New";
			var isLoggedIn = !string.IsNullOrEmpty ( controllerContext.PropertyBag[ "user" ] as string );
			var hasPayment = context.Session[ "pay" ] != null;
			var device = context.Session[ "device" ] as Device;
			var isMobile = device != null && string.Compare ( device.Name, "Mobile", StringComparison.OrdinalIgnoreCase ) == 0;
			var noPrompt = !string.IsNullOrEmpty ( context.Request.QueryString[ "noprompt" ] );

			// Any non-empty noprompt value skips every check below, before any service call is
			// made.
			if ( noPrompt )
				return true;

			if ( isMobile )
				return true;

			if ( isPreview )
				return true;

			if ( hasPayment )
				return true;

			if ( isResume ) {
				var referenceNumber = controllerContext.CustomActionParameters[ "refid" ] as string;
				var appropriateSecurityLevel = GetAppropriateSecurityLevelForInstance ( referenceNumber );
				Log.DebugFormat ( "appropriateSecurityLevel: {0}", appropriateSecurityLevel );

				var result = CoreService.Default.GetInstanceMeta ( referenceNumber );
				if ( !result.IsSuccess )
					throw new Exception ( result.Message );

				// An instance whose FlowAuthorizationType equals the full name of AuthorizedTrue,
				// ignoring case, skips all level checks.
				var alreadyAuthorized = result.Instance != null && result.Instance.FlowAuthorizationType != null &&
										!string.IsNullOrEmpty ( result.Instance.FlowAuthorizationType ) &&
										result.Instance.FlowAuthorizationType.ToUpperInvariant ()
										.Equals ( typeof ( AuthorizedTrue ).FullName.ToUpperInvariant () );

				if ( alreadyAuthorized ) {
					return true;
				}

				var shortname = result.Instance.ShortName;

				// The shortname is stored in the session before the required level is looked up,
				// so it is set even when the request ends in a redirect.
				SessionVariables.Shortname = shortname;
				var consumerCode = controllerContext.CustomActionParameters[ "consumer" ] as string;
				var templateResult = CoreService.Default.GetRequiredSecurityLevel ( shortname, consumerCode );

				if ( !templateResult.IsSuccess )
					throw new CoreServiceException ( templateResult );

				var requiredSecurityLevel = templateResult.RequiredSecurityLevel;
				Log.DebugFormat ( "requiredSecurityLevel: {0}", requiredSecurityLevel );
				// Three tests must all pass: logged in, session level meets the form's
				// requirement, and session level satisfies the saved-level rule. Example: required
				// 2, saved 1 and session 2 passes the second test but fails the third, because
				// saved level 1 demands an exact match.
				if ( !isLoggedIn || !LoggedInWithRequiredSecurityLevel ( requiredSecurityLevel ) || !LoggedInWithAppropriateSecurityLevel ( appropriateSecurityLevel ) ) {
					Log.DebugFormat ( "isUserLoggedIn: {0}. LoggedInWithRequiredSecurityLevel or LoggedInWithAppropriateSecurityLevel: false", isLoggedIn );
					ResumeRedirect ( context, controllerContext, appropriateSecurityLevel );
					return false;
				}
			}
			else if ( isNew ) {
				SessionVariables.Shortname = controllerContext.CustomActionParameters[ "shortname" ] as string;
				var requiredSecurityLevel = GetRequiredSecurityLevelForTemplate ( controllerContext );
				// New has no login test of its own. It redirects unless terms were accepted and
				// the session level meets the template's requirement; a null or 0 requirement
				// passes.
				if ( !SessionVariables.TermsAccepted || !LoggedInWithRequiredSecurityLevel ( requiredSecurityLevel ) ) {
					NewRedirect ( context, controllerContext, requiredSecurityLevel );
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Null means the instance carries no saved level, so any session passes; with a level set,
		/// a missing session level fails.
		/// </summary>
		private bool LoggedInWithAppropriateSecurityLevel ( int ? appropriateSecurityLevel ) {
			if ( !appropriateSecurityLevel.HasValue )
				return true;

			var currentSecurityLevel = HttpContext.Current.Session[ "securitylevel" ] as int ?;

			if ( !currentSecurityLevel.HasValue )
				return false;

			// Level 1 must match exactly, while higher levels accept any session level at or above
			// them. Example: saved 1 with session 3 fails; saved 3 with session 4 passes.
			return ( appropriateSecurityLevel == 1 ) ? currentSecurityLevel == appropriateSecurityLevel : currentSecurityLevel >= appropriateSecurityLevel;
		}

		/// <summary>
		/// Looks up the form's required level from the shortname and consumer route parameters. A
		/// failed lookup throws CoreServiceException instead of returning null.
		/// </summary>
		private int ? GetRequiredSecurityLevelForTemplate ( IControllerContext controllerContext ) {
			var consumerCode = controllerContext.CustomActionParameters[ "consumer" ] as string;
			var shortname = controllerContext.CustomActionParameters[ "shortname" ] as string;

			var requiredSecurityLevelResult = CoreService.Default.GetRequiredSecurityLevel ( shortname, consumerCode );

			if ( !requiredSecurityLevelResult.IsSuccess )
				throw new CoreServiceException ( requiredSecurityLevelResult );

			return requiredSecurityLevelResult.RequiredSecurityLevel;
		}

		private int ? GetAppropriateSecurityLevelForInstance ( string referenceNumber ) {
			var result = CoreService.Default.GetInstanceMeta ( referenceNumber );

			if ( !result.IsSuccess )
				throw new Exception ( result.Message );

			var appropriateSecurityLevel = result.Instance.SavedWithSecurityLevel;

			// A saved level of 0 is treated like none, so LoggedInWithAppropriateSecurityLevel
			// then lets any session through.
			if ( !appropriateSecurityLevel.HasValue || appropriateSecurityLevel == 0 )
				return null;

			return appropriateSecurityLevel;
		}

		/// <summary>
		/// Builds the user-page URL for a new form. iframe, privacyurl and loginurl are carried
		/// forward only when earlier filters put them in the property bag. Each optional part ends
		/// in '&amp;' so it sits directly before retur.
		/// </summary>
		private void NewRedirect ( IEngineContext context, IControllerContext controllerContext , int ? requiredSecurityLevel) {
			var iframe = string.Empty;
			if ( controllerContext.PropertyBag[ "iframe" ] != null && ( bool ) controllerContext.PropertyBag[ "iframe" ] )
				iframe = "iframe=1&";

			var privacyUrl = string.Empty;
			if ( controllerContext.PropertyBag[ "privacyurl" ] != null )
				privacyUrl = string.Format("privacyurl={0}&", HttpUtility.UrlEncode ( controllerContext.PropertyBag[ "privacyurl" ] as string ));

            var loginurl = string.Empty;
            if (controllerContext.PropertyBag[ "loginurl" ] != null )
				loginurl = string.Format ( "loginurl={0}&", HttpUtility.UrlEncode ( controllerContext.PropertyBag[ "loginurl" ] as string ) );


			// Example: with application path /app, consumer c and only iframe set, the URL begins
			// /app/c/bruker?iframe=1&retur= followed by the encoded current URL and &shortname=.
			var uri = "{0}/{1}/bruker?{2}{3}{4}retur={5}&shortname={6}"
					.FormatWith ( context.ApplicationPath, controllerContext.CustomActionParameters[ "consumer" ], iframe, privacyUrl,
							loginurl, HttpUtility.UrlEncode ( context.Request.Url ), HttpUtility.UrlEncode ( controllerContext.CustomActionParameters[ "shortname" ] as string ) );

			// A requirement of 0 is still appended here, although
			// LoggedInWithRequiredSecurityLevel treats 0 as no requirement.
			if ( requiredSecurityLevel.HasValue )
				uri += "&securitylevel=" + requiredSecurityLevel;

			context.Response.RedirectToUrl ( uri );
		}

		private static void ResumeRedirect ( IEngineContext context, IControllerContext controllerContext ,
											 int ? appropriateSecurityLevel ) {
			// gotoform=false and hidenewuser=true are always sent, and the current URL goes in
			// retur.
			string uri = "{0}/{1}/bruker?gotoform=false&hidenewuser=true&retur={2}"
					.FormatWith ( context.ApplicationPath, controllerContext.CustomActionParameters[ "consumer" ], HttpUtility.UrlEncode ( context.Request.Url ) );

			if ( appropriateSecurityLevel.HasValue ) {
				uri += "&securitylevel={0}".FormatWith ( appropriateSecurityLevel );
				// Level 1 is also sent as specificsecuritylevel, matching the exact-match rule for
				// level 1. Level 1 yields &securitylevel=1&specificsecuritylevel=1; level 3 yields
				// only &securitylevel=3.
				if ( appropriateSecurityLevel == 1 )
					uri += "&specificsecuritylevel={0}".FormatWith ( appropriateSecurityLevel );
			}

			Log.DebugFormat ( "ResumeUrl: {0}", uri );

			context.Response.RedirectToUrl ( uri );
		}

		private bool LoggedInWithRequiredSecurityLevel ( int ? requiredSecuritylevel ) {
			// Null or 0 means no requirement. Otherwise the session level must exist and be at
			// least the requirement, so required 2 accepts 2 or 3 and rejects 1.
			if ( !requiredSecuritylevel.HasValue || requiredSecuritylevel == 0 )
				return true;

			var currentSecurityLevel = HttpContext.Current.Session[ "securitylevel" ] as int ?;
			Log.DebugFormat ( "currentSecurityLevel: {0}", currentSecurityLevel );
			return currentSecurityLevel.HasValue && currentSecurityLevel >= requiredSecuritylevel;
		}
	}
}
