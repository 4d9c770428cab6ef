/*
 * Loads the consumer's template categories from the core service and gives them captions from two
 * resource files, custom names first. The array is put into PropertyBag["categories"] for the
 * categories view. A Consumer must already be in the property bag; without it, or when the service
 * reports failure, an exception is thrown.
 */
using System;
using eDocument.Core.Services.Service;
using eDocument.Core.Services;
using eDocument.Core;
using Castle.MonoRail.Framework;
using Garnoto.Common;
using Garnoto.Exceptions;

namespace Garnoto.Components
{
    [ViewComponentDetails("Categories")]
    public class CategoriesComponent : ViewerComponent
    {
        private readonly ResourceManager _categoryResourceManager;
        private readonly ResourceManager _customCategoryResourceManager;
        private readonly ICoreService _service;

        public CategoriesComponent()
            : this(new Service())
        {
        }

        /// <summary>
        /// The parameterless constructor passes a new Service, so tests can supply another
        /// ICoreService.
        /// </summary>
        public CategoriesComponent(ICoreService service)
        {
            _service = service;

            _categoryResourceManager = new ResourceManager("CategoryNames");
            _customCategoryResourceManager = new ResourceManager("CustomCategoryNames");
        }

        public override void Render()
        {
            SetCategories();
            RenderView("/Components/categories");
        }

        /// <summary>
        /// Returns null, without setting PropertyBag["categories"], when the response has no
        /// categories. The lookup key is the category Code or, when that is empty, the string form
        /// of its ID. A caption is replaced only when a resource file has a non-empty entry;
        /// otherwise the service's caption stays.
        /// </summary>
        protected eDocumentTemplateCategory[] SetCategories()
        {
            var consumer = PropertyBag["consumer"] as Consumer;
            if (consumer == null)
                throw new Exception("consumer not set in propertybag, set Consumer-filter on the controller");

            GetCategoriesResponse response = _service.GetCategories(consumer.ConsumerID);
            if (!response.IsSuccess)
                throw new CoreServiceException(response);

            if (response.Categories == null || response.Categories.Length == 0)
                return null;

            foreach (eDocumentTemplateCategory category in response.Categories)
            {
                string categoryCode = category.Code;
                if (string.IsNullOrEmpty(categoryCode))
                    categoryCode = category.eDocumentTemplateCategoryID.ToString();

                string nameCaption = _customCategoryResourceManager.Get(categoryCode);
                // Check if there is customized names before using the original resource file
                if (string.IsNullOrEmpty(nameCaption))
                {
                    nameCaption = _categoryResourceManager.Get(categoryCode);
                }               

                if (!string.IsNullOrEmpty(nameCaption))
                    category.Caption = nameCaption;
            }

            // The same array is also returned so subclasses can reorder or relabel it.
            PropertyBag["categories"] = response.Categories;
            return response.Categories;
        }
    }
}
