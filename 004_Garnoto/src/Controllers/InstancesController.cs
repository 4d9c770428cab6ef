/*
 * Shows a signed-in user's saved and submitted form instances, toggles between short and full
 * lists, and deletes instances. Every action that displays lists calls GetInstances. GetInstances
 * fetches both lists from CoreService.Default, renames entries through the template resource file,
 * and fills the PropertyBag with first-page paginations. _savedList and _submittedList are only
 * filled by GetInstances during the current request. ResumeInstances must call it before reading
 * _savedList. The show-all flags live in session and survive between requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using Castle.Components.Pagination;
using Castle.MonoRail.Framework;
using Castle.MonoRail.Framework.Helpers;
using eDocument.Core.Services;
using Garnoto.Common;
using Garnoto.Exceptions;
using Garnoto.Models;

namespace Garnoto.Controllers
{
    using Service = eDocument.Core.Services.Service;

    public class InstancesController : Controller
    {
        /// <summary>
        /// Shared by all requests and by other controllers through the static UpdateInstanceName.
        /// </summary>
        private static readonly ResourceManager TemplateResourceManager = new ResourceManager("TemplateNames");

        private bool ShowAllSavedInstances
        {
            // Anything other than a stored bool, including a missing entry, reads as false.
            get { return Session["showAllSavedInstances"] is bool && (bool)Session["showAllSavedInstances"]; }
            set { Session["showAllSavedInstances"] = value; }
        }

        private bool ShowAllSubmittedInstances
        {
            get { return Session["showAllSubmittedInstances"] is bool && (bool)Session["ShowAllSubmittedInstances"]; }
            set { Session["ShowAllSubmittedInstances"] = value; }
        }

        private IList<Service.Instance> _savedList; //instances by the consumer that are not submitted

        private IList<Service.Instance> _submittedList; //instances submitted by the consumer

        public void Index()
        {
            if (string.IsNullOrEmpty(User))
            {
                // Without a signed-in user the request is sent to the user page, with a retur
                // parameter pointing back to the cases page.
                RedirectToUrl($"{Context.ApplicationPath}/{Consumer.Username}/bruker?gotoform=false&retur={Context.ApplicationPath}/{Consumer.Username}/saker");
                return;
            }

            PropertyBag["cases"] = true;
            GetInstances();
        }

        public void ResumeInstances(string shortName)
        {
            if (string.IsNullOrEmpty(User))
            {
                RedirectToUrl($"{Context.ApplicationPath}/{Consumer.Username}/bruker?retur={Context.ApplicationPath}/{Consumer.Username}/saker");
                return;
            }
                
            PropertyBag["cases"] = true;
            PropertyBag["resume"] = true;

            // A failed template lookup surfaces as a KomException with code err10, which the
            // rescue controller turns into an error page.
            Service.GetEDocumentTemplateResponse templateResponse = CoreService.Default.GetEDocumentTemplate(shortName, Consumer.Username);
            if (!templateResponse.IsSuccess)
                throw new KomException("err10");

            string templateResourceResult = string.Empty;
            if (!string.IsNullOrEmpty(templateResponse.eDocumentTemplate.FormID))
                templateResourceResult = TemplateResourceManager.Get(templateResponse.eDocumentTemplate.ShortName, templateResponse.eDocumentTemplate.FormID);

            if (!string.IsNullOrEmpty(templateResourceResult))
                PropertyBag["templateName"] = templateResourceResult;
            else
                PropertyBag["templateName"] = templateResponse.eDocumentTemplate.Name;

            // Passing the short name restricts the saved list to instances of this template only;
            // submitted instances are not filtered.
            GetInstances(shortName);

            // With nothing saved for the template, the user is redirected to the local return URL
            // or, when that is null, to the consumer root.
            if (_savedList.Count > 0)
                RenderView("index");
            else
                RedirectToUrl(GetLocalReturnUrl() ?? Context.ApplicationPath + "/" + Consumer.Username);
        }

        private void GetInstances(string resumeShortName = null)
        {
            // Both lists are fetched before either is checked, and a failure in either aborts the
            // whole request with a CoreServiceException.
            Service.GetInstancesResponse savedInstances = CoreService.Default.GetSavedInstances(User);
            Service.GetInstancesResponse submittedInstances = CoreService.Default.GetSubmittedInstances(User);

            if (!savedInstances.IsSuccess) throw new CoreServiceException(savedInstances);
            if (!submittedInstances.IsSuccess) throw new CoreServiceException(submittedInstances);

            // Start as empty lists, so callers that read Count never see null even when the
            // service returns no instances.
            _savedList = new List<Service.Instance>();
            _submittedList = new List<Service.Instance>();

            // Default page size is five; a show-all flag widens the page to the full count, e.g.
            // twelve saved instances show five, or all twelve once toggled.
            int saveLimitList = 5;
            int submitLimitList = 5;

            if (savedInstances.Instances != null && savedInstances.Instances.Length > 0)
            {
                // Populate collection with instances
                if (!string.IsNullOrEmpty(resumeShortName))
                    _savedList = savedInstances.Instances.Where(instance => instance.ShortName == resumeShortName).ToList();
                else
                    _savedList = savedInstances.Instances.ToList();

                // Update the instance name with template name from resource file.
                foreach (var instance in _savedList)
                {
                    UpdateInstanceName(instance);
                }

                if (ShowAllSavedInstances) 
                    saveLimitList = _savedList.Count;
            }
            else
            {
                // The noSaved flag refers to the service result, so a resume filter that leaves no
                // matches does not set it.
                PropertyBag["noSaved"] = true;
            }

            if (submittedInstances.Instances != null && submittedInstances.Instances.Length > 0)
            {
                _submittedList = submittedInstances.Instances.ToList();

                // Update the instance name with template name from resource file.
                foreach (var instance in _submittedList)
                {
                    UpdateInstanceName(instance);
                }

                if (ShowAllSubmittedInstances) 
                    submitLimitList = _submittedList.Count;
            }
            else
            {
                PropertyBag["noSubmitted"] = true;
            }

            if (_savedList.Count != 0)
                PropertyBag["saved"] = PaginationHelper.CreatePagination(_savedList, saveLimitList, 1);

            if (_submittedList.Count != 0)
                PropertyBag["submitted"] = PaginationHelper.CreatePagination(_submittedList, submitLimitList, 1);

            PropertyBag["ShowAllSavedInstances"] = ShowAllSavedInstances;
            PropertyBag["ShowAllSubmittedInstances"] = ShowAllSubmittedInstances;
        }

        /// <summary>
        /// Changes the instance in place and only when it has a FormID and a resource name exists.
        /// The postfix is appended directly, so "Building permit" with postfix " 2" becomes
        /// "Building permit 2".
        /// </summary>
        public static void UpdateInstanceName(Service.Instance instance)
        {
            if (!string.IsNullOrEmpty(instance.FormID))
            {
                var templateName = TemplateResourceManager.Get(instance.ShortName, instance.FormID);
                if (!string.IsNullOrEmpty(templateName))
                {
                    instance.InstanceName = templateName;
                    if (!string.IsNullOrEmpty(instance.InstanceNamePostfix)) instance.InstanceName += instance.InstanceNamePostfix;
                }
            }
        }

        public void ChangeListViewSaved()
        {
            // Toggling, then reloading, so the partial view reflects the new page size straight
            // away.
            ShowAllSavedInstances = !ShowAllSavedInstances;
            CancelLayout();
            GetInstances();
            RenderView("saved");
        }

        public void ChangeListViewSubmitted()
        {
            ShowAllSubmittedInstances = !ShowAllSubmittedInstances;
            CancelLayout();
            GetInstances();
            RenderView("submitted");
        }

        public void DeleteSaved(string refid)
        {
            Delete(refid);
            RenderView("saved");
        }

        public void DeleteSubmitted(string refid)
        {
            Delete(refid);
            RenderView("submitted");
        }

        private void Delete(string refid)
        {
            // An empty Guid is sent as the third argument; a failed delete throws before the lists
            // are reloaded.
            Service.DeleteInstanceResponse deleteInstanceResponse = CoreService.Default.DeleteInstance(refid, User, Guid.Empty);
            if (!deleteInstanceResponse.IsSuccess) throw new CoreServiceException(deleteInstanceResponse);

            CancelLayout();
            // Lists are refetched after the delete, so the rendered partial no longer contains the
            // removed instance.
            GetInstances();
        }
    }
}
