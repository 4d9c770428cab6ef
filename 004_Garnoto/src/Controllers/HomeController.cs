/*
 * Lists and searches the templates a consumer can open, drawing on the core service and keeping
 * the chosen category and search text in session. Index and Templates resolve a category with
 * SetSelectedCategory before SetTemplates, because SetTemplates filters by SelectedCategoryId.
 * SetTemplates fetches templates and replaces names with resource-file names. It then tags
 * duplicate names with their short name and filters by search text and operation model. The final
 * ordered query goes into the PropertyBag for the view. Search clears the category and hands its
 * text to the same pipeline through session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using Garnoto.Common;
using Garnoto.Exceptions;
using Garnoto.Filters;

namespace Garnoto.Controllers
{
    using Service = eDocument.Core.Services.Service;
    using Garnoto.Models;

    /// <summary>
    /// Filters run in ascending ExecutionOrder, so device detection at 99 runs before
    /// IdPortenFilter at 100.
    /// </summary>
    [Filter(ExecuteWhen.Always, typeof(DeviceDetectFilter), ExecutionOrder = 99)]
    [Filter(ExecuteWhen.BeforeAction, typeof(IdPortenFilter), ExecutionOrder = 100)]
    public class HomeController : Controller
    {
        private readonly ICoreService _service;
        /// <summary>
        /// Standard display names for templates, looked up by short name and form id; the custom
        /// manager below is consulted first.
        /// </summary>
        private readonly ResourceManager _templateResourceManager;
        private readonly ResourceManager _customTemplateResourceManager;

        /// <summary>
        /// Missing session entry reads as Guid.Empty, which the rest of the controller treats as no
        /// category selected.
        /// </summary>
        private Guid SelectedCategoryId
        {
            get { return Session.Contains("selectedCategoryId") ? (Guid)Session["selectedCategoryId"] : Guid.Empty; }
            set { Session["selectedCategoryId"] = value; }
        }

        private string SearchQuery
        {
            get { return Session["searchQuery"] as string; }
            set { Session["searchQuery"] = value; }
        }

        /// <summary>
        /// Parameterless entry point used by the framework; the other constructor allows passing
        /// any ICoreService.
        /// </summary>
        public HomeController() : this(new Garnoto.Service()) { }

        public HomeController(ICoreService service)
        {
            _service = service;
            _templateResourceManager = new ResourceManager("TemplateNames");
            _customTemplateResourceManager = new ResourceManager("CustomTemplateNames");
        }

        public void Index()
        {
            PropertyBag["overview"] = true;

            SearchQuery = null;

            // A device entry in session forces the category to be cleared, so the overview starts
            // unfiltered.
            if (Session["device"] != null) //somewhere is the settings unset
            {
                SelectedCategoryId = Guid.Empty;
                SearchQuery = null;
            }

            // Category must be resolved first because SetTemplates reads SelectedCategoryId when
            // it queries the service.
            SetSelectedCategory();
            SetTemplates();

            if (SearchQuery != null) PropertyBag["query"] = SearchQuery;
            RenderView("skjemaoversikt");
        }

        public void LeaveDraft()
        {
            PropertyBag["PendingForm"] = Helpers.HtmlHelper.EncodeStatic(SessionVariables.PendingForm);

            RenderView("/Home/leavedraft");
        }

        [return: ViewerController.DictionaryJsonReturnBinder]
        public Dictionary<string, string> LeaveDraftYes()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // The action returns data for the JSON return binder, so neither layout nor view is
            // rendered.
            CancelLayout();
            CancelView();
            ViewerFilter.RemoveSessionVariables();
            // The caller receives its own retur query value back so it can navigate there after
            // the draft state is removed.
            result["retururl"] = Request.QueryString["retur"];
            
            return result;
        }

        public void Templates(string category)
        {
            PropertyBag["overview"] = true;

            SearchQuery = null;
            CancelLayout();

            // This is normally a bug; velocity tries to render the list of categories
            if (category == "reset")
            {
                SelectedCategoryId = Guid.Empty;
                CancelView();
            }
            else
            {
                // Any other value must parse as a Guid; a malformed string makes the Guid
                // constructor throw a FormatException before anything is rendered.
                SelectedCategoryId = new Guid(category);
                SetSelectedCategory();
                SetTemplates();
                RenderView("/Shared/templates");
            }
        }

        public void Search(string query)
        {
            PropertyBag["overview"] = true;

            // Search is not scoped to a category, so the selection is cleared before the service
            // call.
            SelectedCategoryId = Guid.Empty;
            SearchQuery = query;

            // Queries need at least three characters; "ab" sets SearchQueryTooShort and leaves
            // templates unset, so the view gets no list.
            if (query != null && query.Length > 2)
                SetTemplates();
            else
                PropertyBag["SearchQueryTooShort"] = true;

            CancelLayout();
            RenderView("/Shared/templates");
        }

        /// <summary>
        /// Failure from the service becomes a CoreServiceException; an empty or null template array
        /// returns early and leaves templates and hit unset.
        /// </summary>
        private void SetTemplates()
        {
            Service.GetTemplatesResponse templatesResponse = _service.GetTemplates(Consumer.ConsumerID, SelectedCategoryId, false, true);

            if (!templatesResponse.IsSuccess)
                throw new CoreServiceException(templatesResponse);

            if (templatesResponse.Templates == null || templatesResponse.Templates.Length == 0)
                return;

            foreach (var template in templatesResponse.Templates)
            {
                if (!string.IsNullOrEmpty(template.FormID))
                {
                    // Custom name wins; the standard resource name is used only when the custom
                    // lookup yields nothing, and a whitespace-only result keeps the service name.
                    var customTemplateName = _customTemplateResourceManager.Get(template.ShortName, template.FormID);
                    if (string.IsNullOrEmpty(customTemplateName))
                        customTemplateName = _templateResourceManager.Get(template.ShortName, template.FormID);

                    if (!string.IsNullOrEmpty(customTemplateName) && customTemplateName.Trim().Length > 0)
                        template.Name = customTemplateName.Trim();
                }
            }

            // Template names that occur more than once
            var query = from l in templatesResponse.Templates
                        group l.Name by l.Name
                        into g
                        where g.Count() > 1
                        select new { Name = g.Key };

            // Materialised once so the later per-template checks do not re-run the grouping.
            var duplicateNames = query.ToList();

            // If the current list are containing any duplicate (X times), we need to add the short typename for each
            if (duplicateNames.Count > 0)
            {
                foreach (var template in templatesResponse.Templates)
                {
                    //Add the short typename in there as NAME (ShortName) only if the name NAME are a duplicate (where there are more than 1)

                    var name = template.Name;  // Making a "static value" here for use in lambda expression below
                    // Example: two templates both named "Application" with short names AB1 and AB2
                    // become "Application (AB1)" and "Application (AB2)", while unique names stay
                    // unchanged.
                    if (duplicateNames.Any(t => t.Name == name))
                        template.Name = $"{name} ({template.ShortName})";
                }
            }

            // Templates need to be ordered AFTER they now have the new "Type"
            var templates = from template in templatesResponse.Templates
                            where (string.IsNullOrEmpty(SearchQuery) || template.Name.ToLower().Contains(SearchQuery.ToLower())) &&
                                 ((template.OperationModel >= 0 ? template.OperationModel <= 1 : Consumer.OperationModel <= 1))
                            orderby template.Name
                            select template;
            
            
            // report back to the view
            PropertyBag["templates"] = templates;
            // The query is deferred, so hit and the view each enumerate it again over the same
            // renamed array.
            PropertyBag["hit"] = templates.Any();
        }

        private void SetSelectedCategory()
        {
            // Categories are fetched on every call, and the URL-supplied category code below is
            // matched against them.
            Service.GetCategoriesResponse getCategoriesResponse = _service.GetCategories(Consumer.ConsumerID);

            // A category code routed as a custom action parameter overrides the session choice
            // when its code matches case-insensitively; an unmatched code leaves the session value
            // as it was.
            if (ControllerContext.CustomActionParameters.ContainsKey("category"))
            {
                // If an action has been passed dynamically through the url (by controller), as we do at the frontpage
                // select the matching category and render templates.
                Service.eDocumentTemplateCategory cat = getCategoriesResponse.Categories?.FirstOrDefault(k => k.Code.ToLower() == ControllerContext.CustomActionParameters["category"].ToString().ToLower());

                if (cat != null) 
                    SelectedCategoryId = cat.eDocumentTemplateCategoryID;
            }

            if (SelectedCategoryId == Guid.Empty)
                return;

            // If a category has been selected earlier, provide the category as variable.
            if (getCategoriesResponse != null && getCategoriesResponse.Categories != null && getCategoriesResponse.Categories.Length > 0)
            {
                // An id that no longer matches any category clears the selection, so later calls
                // run unfiltered.
                Service.eDocumentTemplateCategory category = getCategoriesResponse.Categories.FirstOrDefault(cat => cat.eDocumentTemplateCategoryID == SelectedCategoryId);
                PropertyBag["selectedCategory"] = category;
                // If we were not able to find category (by id), reset search criterias.
                if (category == null) SelectedCategoryId = Guid.Empty;
            }
        }
    }
}
