/*
 * Lists the consumer's templates in one category, ordered by name, rendering the "skjema" section
 * for each normal template and the "ekstern" section for each external link. Names of normal
 * templates come from the TemplateNames resource by short name and form ID, with the service name
 * kept when no entry exists. Each normal template also gets a "device" value when the current
 * device name matches a template-device entry. An alt flag alternates per row for styling.
 */
using System;
using System.Linq;
using Castle.MonoRail.Framework;
using eDocument.Core.Services.Service;
using eDocument.Core.Services;

using eDocument.Core;
using Garnoto.Common;

namespace Garnoto.Components
{
    /// <summary>
    /// Component for showing templates
    /// </summary>
    /// <example>
    /// <component name="Template" required="categoryId" ?>
    ///     <skjema>
    ///         <li>
    ///             <a rel="external" href="initsearch?id=${shortname}&scheme=${scheme}">${name}</a>
    ///         </li>
    ///     </skjema>
    ///     <ekstern>
    ///         <li>
    ///             <a rel="external" href="${url}">${name}</a>
    ///         </li>
    ///     </ekstern>
    /// </component>
    /// </example>
    [ViewComponentDetails("Template", Sections = "skjema,ekstern")]
    public class TemplateComponent : ViewerComponent
    {
        /// <summary>
        /// Resolves display names for normal templates.
        /// </summary>
        private readonly ResourceManager _templateResourceManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateComponent"/> class.
        /// </summary>
        public TemplateComponent()
        {
            _templateResourceManager = new ResourceManager("TemplateNames");
        }

        /// <summary>
        /// Gets or sets Template category id
        /// </summary>
        [ViewComponentParam("categoryId", Required = true)]
        public string CategoryId { get; set; }

        public override void Render()
        {
            // Set component proerties

            #region Get templates

            var consumer = PropertyBag["consumer"] as Consumer;
            if (consumer == null)
                throw new Exception("consumer not set in propertybag, set Consumer-filter on the controller");

            var coreService = new Service();
            // CategoryId must be a valid Guid string, since new Guid throws FormatException
            // otherwise.
            GetTemplatesResponse templatesResponse = coreService.GetTemplates(consumer.ConsumerID, new Guid(CategoryId), false, true);
            

            // A failed call or a null list renders nothing and raises no error.
            if (!(templatesResponse.IsSuccess && templatesResponse.Templates != null))
                return;

            foreach (eDocumentTemplateListItem template in templatesResponse.Templates)
            {
                if (!template.IsExternalLink)
                    template.Name = _templateResourceManager.Get(template.ShortName, template.FormID) ?? template.Name;
            }

            IOrderedEnumerable<eDocumentTemplateListItem> orderedTemplates = templatesResponse.Templates.OrderBy(item => item.Name);
            // Starts true and flips for every rendered row, both section types included, so rows
            // get true, false, true and so on.
            bool alt = true;

            // If this call fails or returns no entries, templatesWithDevices stays null and no row
            // gets a device.
            GetTemplatesWithDeviceResponse templatesWithDeviceResponse = CoreService.Default.GetTemplatesWithDevice();

            TemplateWithDevice[] templatesWithDevices = null;
            if (templatesWithDeviceResponse.IsSuccess && templatesWithDeviceResponse.TemplatesWithDevices != null)
                templatesWithDevices = templatesWithDeviceResponse.TemplatesWithDevices;

            var currentDeviceName = PropertyBag["DeviceName"] as string;
            
            foreach (eDocumentTemplateListItem template in orderedTemplates)
            {
                // Reset for every row so a device from an earlier template does not carry over to
                // external links or unmatched templates.
                PropertyBag["device"] = null;
                PropertyBag["alt"] = alt;
                alt = !alt;
                if (!template.IsExternalLink)
                {
                    PropertyBag["name"] = template.Name;
                    PropertyBag["shortname"] = template.ShortName;

                    // A match needs the entry's ShortName or ParentShortName to equal the
                    // template's short name and its DeviceName to equal the current device
                    // ignoring case; on a match "device" is the current device name, otherwise
                    // null.
                    if (!string.IsNullOrEmpty(currentDeviceName) && templatesWithDevices != null)
                        PropertyBag["device"] = templatesWithDevices.FirstOrDefault(templateWithDevice => (templateWithDevice.ShortName == template.ShortName || templateWithDevice.ParentShortName == template.ShortName) && string.Compare(currentDeviceName, templateWithDevice.DeviceName, StringComparison.OrdinalIgnoreCase) == 0) != null
                                                ? currentDeviceName
                                                : null;

                    RenderSection("skjema");
                }
                else
                {
                    // External links show the service name unchanged and link to their own URL.
                    PropertyBag["name"] = template.Name;
                    PropertyBag["url"] = template.ExternalLinkUrl;
                    RenderSection("ekstern");
                }
            }

            #endregion
        }
    }
}
