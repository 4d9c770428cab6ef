/*
 * Exposes template, category and consumer lookups through two service interfaces, forwarding each
 * call unchanged to CoreService.Default and returning its response as is.
 */
using System;
using System.Web;
using System.Xml.Serialization;

using eDocument.Core.Services;

namespace Garnoto
{
	public class Service : ICoreService, eDocument.Core.Services.Service.ICoreService
	{
		public eDocument.Core.Services.Service.GetTemplatesResponse GetTemplates(Guid guid, Guid id, bool notInCategory, bool checkConsumerPublishedFromAndToDate)
		{
			return CoreService.Default.GetTemplates(guid, id, notInCategory, checkConsumerPublishedFromAndToDate);
		}

		public eDocument.Core.Services.Service.GetEDocumentTemplateResponse GetTemplate(string shortname)
		{
			// The second argument is always null here, so only the shortname picks the template.
			return CoreService.Default.GetEDocumentTemplate(shortname, null);
		}

		public eDocument.Core.Services.Service.GetCategoriesResponse GetCategories(Guid guid)
		{
			return CoreService.Default.GetCategories(guid);
		}

		public eDocument.Core.Services.Service.GetConsumerContextResponse GetConsumerContext(string consumer)
		{
			return CoreService.Default.GetConsumerContext(consumer);
		}
	}
}
