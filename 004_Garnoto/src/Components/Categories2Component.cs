/*
 * Renders the consumer's template categories ordered by caption, filling name and id and rendering
 * the "category" section once for each, or the "nodata" section when there are none. Captions come
 * from the base class's SetCategories, with a CategoryNames lookup by Code as a further fallback.
 */
using System.Linq;
using Castle.MonoRail.Framework;
using eDocument.Core.Services.Service;
using Garnoto.Common;


namespace Garnoto.Components
{
    [ViewComponentDetails("Categories2", Sections = "category,nodata")]
    public class Categories2Component : CategoriesComponent
    {
        private readonly ResourceManager _categoryResourceManager;
        private readonly ICoreService _service;

        public Categories2Component()
            : this(new Service())
        {
        }

        public Categories2Component(ICoreService service)
            : base(service)
        {
            _service = service;
            
            _categoryResourceManager = new ResourceManager("CategoryNames");
        }

        public override void Render()
        {
            // SetCategories returns null when the service has no categories and throws when the
            // consumer is missing or the call fails.
            eDocumentTemplateCategory[] categories = SetCategories();
            if (categories != null && categories.Length > 0)
            {
                foreach (eDocumentTemplateCategory category in categories)
                {
                    // SetCategories has already given the caption from CustomCategoryNames, then
                    // CategoryNames (by Code, or the ID without one); this one is used only without it.
                    category.Caption = category.Caption ?? _categoryResourceManager.Get(category.Code);
                }

                // Ordering uses the default string comparer, so categories still without a caption
                // sort before named ones.
                IOrderedEnumerable<eDocumentTemplateCategory> orderedCategories = categories.OrderBy(category => category.Caption);
                foreach (eDocumentTemplateCategory category in orderedCategories)
                {
                    PropertyBag["name"] = category.Caption;
                    // Both values are overwritten for every category before its section is
                    // rendered.
                    PropertyBag["id"] = category.eDocumentTemplateCategoryID;
                    RenderSection("category");
                }
            }
            else
            {
                RenderSection("nodata");
            }
        }
    }
}
