using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using Castle.MonoRail.Framework;
using Newtonsoft.Json;
using SSP.MinID.Core;

namespace Garnoto.Controllers
{
	/// <summary>
	/// The form viewer: starts, resumes and previews forms.
	/// </summary>
	public class ViewerController : Controller
	{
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
