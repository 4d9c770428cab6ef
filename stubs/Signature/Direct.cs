// Stand-in for Digipost.Signature.Api.Client (Difi signing service client): the Direct flow (DirectClient, job, the
// response and status references) and Direct.Enums.JobStatus with the members the portal names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Digipost.Signature.Api.Client.Core;
using Digipost.Signature.Api.Client.Direct.Enums;
using Digipost.Signature.Api.Client.Service;

namespace Digipost.Signature.Api.Client.Direct.Enums
{
    public enum JobStatus { JobStillProcessing, Succeeded, Failed }
}

namespace Digipost.Signature.Api.Client.Direct
{
    public class Signer
    {
        public Signer(PersonalIdentificationNumber personalIdentificationNumber)
        {
            PersonalIdentificationNumber = personalIdentificationNumber ?? throw new ArgumentNullException("personalIdentificationNumber");
        }
        public PersonalIdentificationNumber PersonalIdentificationNumber { get; private set; }
    }

    /// <summary>Where the signer's browser is sent when done; each gets "status_query_token=..." added.</summary>
    public class ExitUrls
    {
        public ExitUrls(Uri completionUrl, Uri rejectionUrl, Uri errorUrl)
        {
            CompletionUrl = completionUrl ?? throw new ArgumentNullException("completionUrl");
            RejectionUrl = rejectionUrl ?? completionUrl;
            ErrorUrl = errorUrl ?? completionUrl;
        }
        public Uri CompletionUrl { get; private set; }
        public Uri RejectionUrl { get; private set; }
        public Uri ErrorUrl { get; private set; }
    }

    public class Job
    {
        public Job(Document document, Signer signer, string reference, ExitUrls exitUrls)
        {
            Document = document ?? throw new ArgumentNullException("document");
            Signer = signer ?? throw new ArgumentNullException("signer");
            ExitUrls = exitUrls ?? throw new ArgumentNullException("exitUrls");
            Reference = reference;
        }
        public Document Document { get; private set; }
        public Signer Signer { get; private set; }
        public string Reference { get; private set; }
        public ExitUrls ExitUrls { get; private set; }
    }

    public class RedirectReference
    {
        public RedirectReference(Uri url, PersonalIdentificationNumber signer) { Url = url; Signer = signer; }
        public Uri Url { get; private set; }
        public PersonalIdentificationNumber Signer { get; private set; }
    }

    public class ResponseUrls
    {
        public ResponseUrls(List<RedirectReference> redirectUrls, Uri statusBaseUrl) { RedirectUrls = redirectUrls ?? new List<RedirectReference>(); StatusBaseUrl = statusBaseUrl; }
        public List<RedirectReference> RedirectUrls { get; private set; }
        public Uri StatusBaseUrl { get; private set; }

        public RedirectReference GetSingleRedirectUrl()
        {
            if (RedirectUrls.Count != 1) throw new InvalidOperationException("The job has " + RedirectUrls.Count + " redirect urls, not one.");
            return RedirectUrls[0];
        }

        /// <summary>The status of the job, with the token the service added to the exit url.</summary>
        public StatusReference Status(string statusQueryToken)
        {
            return new StatusReference(StatusBaseUrl, statusQueryToken);
        }
    }

    public class JobResponse
    {
        public JobResponse(long jobId, ResponseUrls responseUrls) { JobId = jobId; ResponseUrls = responseUrls; }
        public long JobId { get; private set; }
        public ResponseUrls ResponseUrls { get; private set; }
    }

    /// <summary>A url of the service that names a job (its query holds job=&lt;id&gt;).</summary>
    public abstract class JobUrlReference
    {
        protected JobUrlReference(Uri url) { Url = url; }
        public Uri Url { get; private set; }

        internal long JobId
        {
            get
            {
                var m = Url == null ? Match.Empty : Regex.Match(Url.Query, @"[?&]job=(\d+)");
                if (!m.Success) throw new ArgumentException("The url does not name a signature job: " + Url);
                return long.Parse(m.Groups[1].Value);
            }
        }
    }

    public class StatusReference : JobUrlReference
    {
        public StatusReference(Uri statusBaseUrl, string statusQueryToken)
            : base(statusBaseUrl == null ? null : new Uri(statusBaseUrl + (statusBaseUrl.Query.Length > 0 ? "&" : "?") + "status_query_token=" + Uri.EscapeDataString(statusQueryToken ?? "")))
        {
            BaseUrl = statusBaseUrl;
            StatusQueryToken = statusQueryToken;
        }

        public Uri BaseUrl { get; private set; }
        public string StatusQueryToken { get; private set; }
    }

    public class PadesReference : JobUrlReference { public PadesReference(Uri url) : base(url) { } }
    public class XadesReference : JobUrlReference { public XadesReference(Uri url) : base(url) { } }
    public class ConfirmationReference : JobUrlReference { public ConfirmationReference(Uri url) : base(url) { } }

    public class JobReferences
    {
        public JobReferences(ConfirmationReference confirmation, PadesReference pades, XadesReference xades) { Confirmation = confirmation; Pades = pades; Xades = xades; }
        public ConfirmationReference Confirmation { get; private set; }
        public PadesReference Pades { get; private set; }
        public XadesReference Xades { get; private set; }
    }

    public class JobStatusResponse
    {
        public JobStatusResponse(long jobId, JobStatus status, JobReferences references) { JobId = jobId; Status = status; References = references; }
        public long JobId { get; private set; }
        public JobStatus Status { get; private set; }
        /// <summary>Set when the job Succeeded; null otherwise.</summary>
        public JobReferences References { get; private set; }
    }

    /// <summary>Client for direct signing jobs (one signer, signing right away in the browser).</summary>
    public class DirectClient
    {
        /// <param name="clientConfiguration">May be null: the stand-in service then works without a sender certificate.</param>
        public DirectClient(ClientConfiguration clientConfiguration) { ClientConfiguration = clientConfiguration; }
        /// <summary>
        /// The configuration's certificate is never read here. The real client uses it to
        /// authenticate to the signing service; this client reads only the global sender's
        /// organization number.
        /// </summary>
        public ClientConfiguration ClientConfiguration { get; private set; }

        /// <summary>Creates the job; the signer's browser is to be sent to the response's single redirect url.</summary>
        public Task<JobResponse> Create(Job job)
        {
            if (job == null) throw new ArgumentNullException("job");
            var sender = ClientConfiguration == null ? null : ClientConfiguration.GlobalSender;
            // Unlike the real client, which sends the job to the signing service over HTTPS, this
            // stores the job in this process through SigningService and returns a task that is
            // already complete. Every method of this client works the same way.
            var stored = SigningService.Add(job, sender == null ? null : sender.OrganizationNumber);
            // The redirect url points at this application's own signing page, with the job id and
            // a random signer token. The real service sends the signer to its own signing portal
            // instead.
            var signingUrl = new Uri(SigningService.Url() + "?job=" + stored.Id + "&signer=" + stored.SignerToken);
            var response = new JobResponse(stored.Id, new ResponseUrls(
                new List<RedirectReference> { new RedirectReference(signingUrl, job.Signer.PersonalIdentificationNumber) },
                SigningService.JobUrl(stored.Id, "status")));
            return Task.FromResult(response);
        }

        public Task<JobStatusResponse> GetStatus(StatusReference statusReference)
        {
            if (statusReference == null) throw new ArgumentNullException("statusReference");
            var job = SigningService.Get(statusReference.JobId);
            if (!string.Equals(job.StatusToken, statusReference.StatusQueryToken, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Wrong status_query_token for signature job " + job.Id);
            JobReferences references = null;
            if (job.Status == JobStatus.Succeeded)
                references = new JobReferences(new ConfirmationReference(SigningService.JobUrl(job.Id, "confirm")),
                    new PadesReference(SigningService.JobUrl(job.Id, "pades")), new XadesReference(SigningService.JobUrl(job.Id, "xades")));
            return Task.FromResult(new JobStatusResponse(job.Id, job.Status, references));
        }

        /// <summary>The signed document (the stand-in returns the document bytes the job was created with).</summary>
        public Task<Stream> GetPades(PadesReference padesReference)
        {
            var job = Signed(padesReference);
            return Task.FromResult<Stream>(new MemoryStream(job.Job.Document.Bytes, false));
        }

        /// <summary>The signature as XML: signer, time and SHA-256 digest of the document.</summary>
        public Task<Stream> GetXades(XadesReference xadesReference)
        {
            var job = Signed(xadesReference);
            return Task.FromResult<Stream>(new MemoryStream(job.Xades(), false));
        }

        /// <summary>Tells the service the result was received; the job is then done.</summary>
        public Task Confirm(ConfirmationReference confirmationReference)
        {
            Signed(confirmationReference).Confirmed = true;
            return Task.FromResult(0);
        }

        private static SigningService.StoredJob Signed(JobUrlReference reference)
        {
            if (reference == null) throw new ArgumentNullException("reference");
            var job = SigningService.Get(reference.JobId);
            if (job.Status != JobStatus.Succeeded) throw new InvalidOperationException("Signature job " + job.Id + " is not signed.");
            return job;
        }
    }
}
