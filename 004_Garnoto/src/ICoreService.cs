/*
 * Service contract for fetching templates, a template by short name, categories and a consumer's
 * context, each returned as a response object.
 */
using System;
using eDocument.Core.Services.Service;

namespace Garnoto
{
    public interface ICoreService
    {
        GetTemplatesResponse GetTemplates(Guid guid, Guid id, bool notInCategory,
            bool checkConsumerPublishedFromAndToDate);

        GetEDocumentTemplateResponse GetTemplate(string shortname);

        GetCategoriesResponse GetCategories(Guid guid);

        GetConsumerContextResponse GetConsumerContext(string consumer);
    }
}
