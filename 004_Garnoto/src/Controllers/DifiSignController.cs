/*
 * Completes a direct signing job with the Digipost signature client after the signer comes back.
 * PutData stores the job id, redirect URL, status base URL, viewer return URL and identification
 * number in the session, each key ending in the reference id. HandleReturn rebuilds a JobResponse
 * from those values and queries the job status with the returned token. It saves a DifiSignInfo
 * under refId + '_sign', fetches the PAdES document and confirms on success, then redirects to the
 * viewer. GetSignInfo and RemoveSignInfo read and clear that result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Brevity;
using Castle.MonoRail.Framework;
using Common.Logging;
using eDocument.Core;
using eDocument.Core.Services;
using Digipost.Signature.Api.Client.Direct;
using Digipost.Signature.Api.Client.Direct.Enums;
using Digipost.Signature.Api.Client.Core;
using Garnoto.Exceptions;
using Garnoto.Filters;

namespace Garnoto.Controllers
{
    public class DifiSignController : Controller
    {
        private const string SESSIONKEY_JOBID = "difi_sign_jobid";
        private const string SESSIONKEY_REDIR_URL = "difi_sign_redir_url";
        private const string SESSIONKEY_BASE_URL = "difi_sign_base_url";
        private const string SESSIONKEY_SIGNRETURNURL = "difi_sign_return_url";
        private const string SESSIONKEY_SIGNSSNO = "difi_sign_ssno";

        /// <summary>
        /// PutData must run before the signer is sent away, because HandleReturn looks these values
        /// up by the same refId, e.g. refId 42 gives 'difi_sign_jobid_42'.
        /// </summary>
        internal static void PutData(IDictionary session, string refId, JobResponse directJobResponse, string viewerUrl, string socialSecurityNumber)
        {
            session[SESSIONKEY_JOBID + "_" + refId] = directJobResponse.JobId;
            session[SESSIONKEY_REDIR_URL + "_" + refId] = directJobResponse.ResponseUrls.GetSingleRedirectUrl().Url.ToString();
            session[SESSIONKEY_BASE_URL + "_" + refId] = directJobResponse.ResponseUrls.StatusBaseUrl;
            session[SESSIONKEY_SIGNRETURNURL + "_" + refId] = viewerUrl;
            session[SESSIONKEY_SIGNSSNO + "_" + refId] = socialSecurityNumber;
        }

        /// <summary>
        /// The consumer and user filters are skipped, so this action relies only on the session
        /// values PutData saved.
        /// </summary>
        [SkipFilter(typeof(ConsumerFilter))]
        [SkipFilter(typeof(UserFilter))]
        public void HandleReturn(string refId, string status_query_token)
        {
            CancelLayout();
            CancelView();
        
            var client = new DirectClient(Global.DifiSigneringClientConfiguration);
            var jobId = Session[SESSIONKEY_JOBID + "_" + refId] as long?;
            var redirUrl = Session[SESSIONKEY_REDIR_URL + "_" + refId] as string;
            var statusBaseUrl = Session[SESSIONKEY_BASE_URL + "_" + refId] as Uri;
            var ssno = Session[SESSIONKEY_SIGNSSNO + "_" + refId] as string;

            // Only a missing job id stops the action early; the other session values are used as
            // found.
            if (!jobId.HasValue) throw new Exception("jobId not found in session for refId " + refId);

            ResponseUrls urls = new ResponseUrls(new List<RedirectReference>{new RedirectReference(new Uri(redirUrl), new PersonalIdentificationNumber(ssno))}, statusBaseUrl);

            var directJobResponse = new JobResponse(jobId.Value, urls);

            // The status query token from the return URL is combined with the stored status base
            // URL to form the status request.
            var statusUrl = directJobResponse.ResponseUrls.Status(status_query_token);

            var response = client.GetStatus(statusUrl).Result;
            JobStatus jobStatus = response.Status;

            var signInfo = new DifiSignInfo();
            signInfo.JobStatus = jobStatus;
            // The sign info is stored before the switch, and the success branch later sets Pades
            // on this same instance.
            PutSignInfo(refId, signInfo);

            var returnUrl = (string)Session[SESSIONKEY_SIGNRETURNURL + "_" + refId];

            switch (jobStatus)
            {
                // Every status other than Succeeded only records the status and sends the user
                // back to the viewer.
                case JobStatus.JobStillProcessing:
                default:
                    {
                        Response.RedirectToUrl(returnUrl);
                        break;
                    }

                case JobStatus.Succeeded:
                    {
                        // Result and Wait() block the request thread on the async client calls.
                        // Confirmation is sent only after the PAdES bytes have been taken.
                        var padesTask = client.GetPades(response.References.Pades);
                        var pades = padesTask.Result;
                        signInfo.Pades = pades.ToBinary();

                        client.Confirm(response.References.Confirmation).Wait();
                        Response.RedirectToUrl(returnUrl);
                        break;
                    }
            }
        }

        /// <summary>
        /// Marked Serializable so it can be kept in a session store that serializes its values.
        /// </summary>
        [Serializable]
        public class DifiSignInfo
        {
            private JobStatus _jobStatus;
            private byte[] _pades;

            public JobStatus JobStatus
            {
                get { return _jobStatus; }
                set { _jobStatus = value; }
            }

            public byte[] Pades
            {
                get { return _pades; }
                set { _pades = value; }
            }
        }

        private static void PutSignInfo(string refId, DifiSignInfo signInfo)
        {
            HttpContext.Current.Session[refId + "_sign"] = signInfo;
        }

        public static DifiSignInfo GetSignInfo(string refId)
        {
            return HttpContext.Current.Session[refId + "_sign"] as DifiSignInfo;
        }

        public static void RemoveSignInfo(string refId)
        {
            HttpContext.Current.Session.Remove(refId + "_sign");
        }
    }
}
