using Castle.MonoRail.Framework;
using eDocument.Core.Model;
using Garnoto.Models;

namespace Garnoto.Controllers
{
	/// <summary>
	/// Changes the language of the form being filled in: the culture posted as ______cult (or the query's
	/// culture), which CultureFilter has already made the user's, becomes the form model's; the viewer
	/// keeps it if the form is offered in it. Then back to the form (retur, a local address) or to the form
	/// the route names.
	/// </summary>
	public class CultureController : Controller
	{
		public void UpdateCulture(string shortname, string retur)
		{
			var culture = Request.Form["______cult"] ?? Request.QueryString["culture"];
			// The viewer keeps the model of the form being filled in here (ViewerFilter clears it).
			var model = Session["____coremodel"] as CoreModel;
			if (model != null && !string.IsNullOrEmpty(culture)) model.EffectiveUICulture = culture;

			var isLocal = !string.IsNullOrEmpty(retur) && retur.StartsWith("/") && !retur.StartsWith("//") && !retur.StartsWith("/\\");
			RedirectToUrl(isLocal ? retur : SessionVariables.PendingForm ?? Context.ApplicationPath + "/" + Consumer.Username + "/" + shortname);
		}
	}
}
