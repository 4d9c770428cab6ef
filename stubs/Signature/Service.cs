// Stand-in for the Difi signing service behind Digipost.Signature.Api.Client: the job store and the plain signing
// page (an IHttpHandler) where the signer signs, rejects or leaves, and is sent back to the job's exit url with
// status_query_token.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Digipost.Signature.Api.Client.Direct;
using Digipost.Signature.Api.Client.Direct.Enums;

namespace Digipost.Signature.Api.Client.Service
{
    public static class SigningService
    {
        /// <summary>
        /// Jobs live only in this static dictionary, so all requests in the process share them and
        /// they are lost when the process ends. Ids start at 1 and count up. The real service keeps
        /// jobs on its own side.
        /// </summary>
        private static readonly Dictionary<long, StoredJob> Jobs = new Dictionary<long, StoredJob>();
        private static long _lastId;

        public class StoredJob
        {
            public long Id;
            public Job Job;
            public string SenderOrganizationNumber;
            public string SignerToken = Token();
            public string StatusToken = Token();
            public JobStatus Status = JobStatus.JobStillProcessing;
            public DateTime? SignedAt;
            public bool Confirmed;

            public byte[] Xades()
            {
                string digest;
                using (var sha = SHA256.Create()) digest = Convert.ToBase64String(sha.ComputeHash(Job.Document.Bytes));
                return Encoding.UTF8.GetBytes(new XElement("Signature",
                    new XElement("Signer", Job.Signer.PersonalIdentificationNumber.Value),
                    new XElement("SigningTime", SignedAt.GetValueOrDefault().ToUniversalTime().ToString("o")),
                    new XElement("DocumentName", Job.Document.FileName),
                    new XElement("DigestMethod", "SHA-256"),
                    new XElement("DigestValue", digest)).ToString());
            }
        }

        internal static StoredJob Add(Job job, string senderOrganizationNumber)
        {
            lock (Jobs)
            {
                var stored = new StoredJob { Id = ++_lastId, Job = job, SenderOrganizationNumber = senderOrganizationNumber };
                Jobs.Add(stored.Id, stored);
                return stored;
            }
        }

        internal static StoredJob Get(long id)
        {
            lock (Jobs)
            {
                StoredJob job;
                if (!Jobs.TryGetValue(id, out job)) throw new KeyNotFoundException("No signature job " + id);
                return job;
            }
        }

        /// <summary>The signing page's absolute url: appSetting "Digipost.Signature.ServiceUrl", default ~/signature/sign.ashx.</summary>
        internal static string Url()
        {
            var url = ConfigurationManager.AppSettings.Get("Digipost.Signature.ServiceUrl");
            if (string.IsNullOrEmpty(url)) url = "~/signature/sign.ashx";
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute)) return url;
            if (HttpContext.Current == null) throw new InvalidOperationException("Digipost.Signature.ServiceUrl must be absolute outside a request.");
            if (url.StartsWith("~/")) url = VirtualPathUtility.ToAbsolute(url);
            return new Uri(HttpContext.Current.Request.Url, url).ToString();
        }

        internal static Uri JobUrl(long id, string what)
        {
            return new Uri(Url() + "?job=" + id + "&op=" + what);
        }

        private static string Token()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        internal static Uri ExitUrl(StoredJob job)
        {
            // Only two exit urls are used here: a rejected job goes to the rejection url and every
            // other case to the completion url, while the error url the job carries is never
            // chosen.
            var exit = job.Status == JobStatus.Failed ? job.Job.ExitUrls.RejectionUrl : job.Job.ExitUrls.CompletionUrl;
            return new Uri(exit + (exit.Query.Length > 0 ? "&" : "?") + "status_query_token=" + job.StatusToken);
        }
    }

    /// <summary>
    /// The signing page: GET ?job=&amp;signer= shows the document and a form; GET with &amp;view=1 returns the document;
    /// POST (job, signer, action=sign|reject|later, pid) records the choice and redirects to the exit url. Signing needs
    /// the signer's own national identity number.
    /// </summary>
    public class SigningPage : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            SigningService.StoredJob job = null;
            long id;
            if (long.TryParse(request["job"], out id))
                try { job = SigningService.Get(id); } catch (KeyNotFoundException) { }
            if (job == null || job.SignerToken != request["signer"])
            {
                context.Response.StatusCode = 404;
                context.Response.Write("Ukjent signeringsoppdrag.");
                return;
            }
            var document = job.Job.Document;
            if (request.HttpMethod == "GET" && request.QueryString["view"] == "1")
            {
                context.Response.ContentType = document.MimeType;
                context.Response.AddHeader("Content-Disposition", "inline; filename=\"" + document.FileName + "\"");
                context.Response.BinaryWrite(document.Bytes);
                return;
            }
            string error = null;
            if (request.HttpMethod == "POST" && job.Status == JobStatus.JobStillProcessing)
            {
                var action = request.Form["action"];
                // Signing is accepted once the signer types their own national identity number.
                // The real service instead demands an electronic ID login.
                if (action == "sign" && (request.Form["pid"] ?? "").Trim() != job.Job.Signer.PersonalIdentificationNumber.Value)
                    error = "Fødselsnummeret er ikke signatarens.";
                else if (action == "sign" || action == "reject" || action == "later")
                {
                    if (action == "sign") { job.Status = JobStatus.Succeeded; job.SignedAt = DateTime.Now; }
                    if (action == "reject") job.Status = JobStatus.Failed;
                    context.Response.Redirect(SigningService.ExitUrl(job).ToString(), false);
                    context.ApplicationInstance.CompleteRequest();
                    return;
                }
            }
            Func<string, string> h = HttpUtility.HtmlEncode;
            var self = h(request.Path + "?job=" + job.Id + "&signer=" + job.SignerToken);
            context.Response.ContentType = "text/html";
            context.Response.Charset = "utf-8";
            var html = new StringBuilder("<!DOCTYPE html><html lang=\"no\"><head><meta charset=\"utf-8\"><title>Signering (test)</title></head><body>");
            html.Append("<h1>").Append(h(document.Title)).Append("</h1><p>").Append(h(document.Message)).Append("</p>");
            html.Append("<p>Dokument: <a href=\"").Append(self).Append("&amp;view=1\">").Append(h(document.FileName)).Append("</a></p>");
            if (job.Status != JobStatus.JobStillProcessing)
                html.Append("<p>Oppdraget er avsluttet (").Append(job.Status).Append(").</p>");
            else
            {
                if (error != null) html.Append("<p class=\"error\">").Append(h(error)).Append("</p>");
                html.Append("<form method=\"post\" action=\"").Append(self).Append("\">")
                    .Append("<p><label>Fødselsnummer <input name=\"pid\" maxlength=\"11\"></label></p>")
                    .Append("<p><button name=\"action\" value=\"sign\">Signer</button> <button name=\"action\" value=\"reject\">Avvis</button> ")
                    .Append("<button name=\"action\" value=\"later\">Signer senere</button></p></form>");
            }
            context.Response.Write(html.Append("</body></html>").ToString());
        }
    }
}
