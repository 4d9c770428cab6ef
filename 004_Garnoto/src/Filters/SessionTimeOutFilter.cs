/*
 * Exposes the session timeout to views and detects an expired session. When ASP.NET has just
 * started a new session but the browser still sent both the configured session cookie and a
 * UserHasActiveForm marker, it asks Controller to build the timeout message and stops the action.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using Brevity;
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using SSP.MinID.Core;
using Garnoto.Controllers;

namespace Garnoto.Filters {
	public class SessionTimeOutFilter : IFilter {
		public bool Perform ( ExecuteWhen exec, IEngineContext context, IController controller, IControllerContext controllerContext ) {
			if ( HttpContext.Current.Session != null ) {
				controllerContext.PropertyBag[ "SessionTimeoutValue" ] = HttpContext.Current.Session.Timeout;
				if ( HttpContext.Current.Session.IsNewSession ) {
					var sessionStateSection =
							( SessionStateSection ) ConfigurationManager.GetSection ( "system.web/sessionState" );

					// Without a configured cookie name there is nothing to match, so the request
					// continues.
					if ( sessionStateSection == null || string.IsNullOrEmpty ( sessionStateSection.CookieName ) )
						return true;

					var cookieHeader = HttpContext.Current.Request.Headers[ "Cookie" ];

					if ( cookieHeader == null )
						return true;

					if ( cookieHeader.IndexOf ( sessionStateSection.CookieName, StringComparison.Ordinal ) < 0 )
						return true;

					// Both names are found by an ordinal, case-sensitive substring search of the
					// whole Cookie header.
					if ( cookieHeader.IndexOf ( "UserHasActiveForm", StringComparison.Ordinal ) < 0 )
						return true;

					Controllers.Controller.CreateSessionTimeoutMessage ( context );
					return false;
				}
			}

			return true;
		}
	}
}
