/*
 * Renders a language picker. The "select" section is rendered once, then the "option" section once
 * per culture, with name, value and a current flag set in the PropertyBag. Cultures come from the
 * viewer's available resources or the model's UI culture. Outside a viewer, a default list is
 * used, with se-NO added when the consumer offers it.
 */
namespace Garnoto.Components
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Threading;

	using Castle.MonoRail.Framework;
	using eDocument.Core;
	using eDocument.Core.Services.Service;
	using eDocument.DOM;
	using eDocument.Viewer.Services;

	[ViewComponentDetails("CultureList", Sections = "select,option")]
	public class CultureListComponent : ViewerComponent
	{
		/// <summary>
		/// Fallback list used when there is no viewer context.
		/// </summary>
		private static readonly List<CultureInfo> DefaultCultures = new List<CultureInfo>
			  {
				  new CultureInfo("nb-NO"),
				  new CultureInfo("nn-NO"),
				  new CultureInfo("en"),
			  };


		public override void Render()
		{
			// The defaults are copied so that adding se-NO never changes the shared static list.
			List<CultureInfo> cultures = ViewerContext == null ? new List<CultureInfo>(DefaultCultures) : GetViewerCultures();


			if (ViewerContext == null)
			{
				var consumer = PropertyBag["consumer"] as Consumer;
				if (consumer != null && consumer.AvailableCultures != null)
				{
					var seNorge = new CultureInfo("se-NO");
					if (consumer.AvailableCultures.Contains("se-NO") && !cultures.Contains(seNorge))
						cultures.Add(seNorge);
				}
			}

			// A single culture gives nothing to choose, so the view is told to disable the list.
			if (cultures.Count <= 1)
				PropertyBag["disabled"] = true;

			RenderSection("select");

			foreach (CultureInfo culture in cultures)
			{
				// The parent match marks a neutral culture as current. Example: a UI culture of
				// en-US marks "en". Removing the flag stops it carrying over to the next option.
				if (Thread.CurrentThread.CurrentUICulture.Name == culture.Name || Thread.CurrentThread.CurrentUICulture.Parent.Name == culture.Name)
					PropertyBag["current"] = true;
				else
					PropertyBag.Remove("current");

				// The resource key uses underscores, e.g. Culture_nb_NO; when no entry exists, the
				// culture's DisplayName is used instead.
				PropertyBag["name"] = Garnoto.Resources.Resource.ResourceManager.GetString("Culture_" + culture.Name.Replace("-", "_")) ?? culture.DisplayName;
				PropertyBag["value"] = culture.Name;
				RenderSection("option");
			}
		}

		/// <summary>
		/// Falls back to the model's effective UI culture when no resources are listed.
		/// </summary>
		private List<CultureInfo> GetViewerCultures()
		{
			List<Resource> availableResources = ViewerContext.GetAvailableResources();
			if (availableResources != null && availableResources.Count > 0)
			{
				return availableResources.ConvertAll(resource => resource.CultureInfo);
			}

			return new List<CultureInfo> { new CultureInfo(ViewerContext.CoreModel.EffectiveUICulture) };
		}
	}
}
