/*
 * Shows, prints and emails the receipt for a submitted form instance. Receipt loads the instance
 * metadata and fills the PropertyBag, including payment details when metadata has them.
 * PrintReceipt, SelectEmail and SendEmail reuse Receipt and then choose a layout and view.
 * SendEmail validates the addresses and renders the receipt text into the mail body. It then sends
 * the mail over SMTP with settings from appSettings. A failure yields an error message carrying a
 * created issue reference.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Web;
using Brevity;
using Castle.MonoRail.Framework;
using eDocument.Core.Services;
using Garnoto.Common;
using Garnoto.Exceptions;
using Garnoto.Filters;
using Garnoto.Helpers;
using Garnoto.Models;
using log4net;
using log4net.Core;
using Logira;
using HttpRequest = System.Web.HttpRequest;

namespace Garnoto.Controllers
{
    using Service = eDocument.Core.Services.Service;

    [Filter(ExecuteWhen.Always, typeof(DeviceDetectFilter), ExecutionOrder = 100)]
    public class ReceiptController : Controller
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReceiptController).FullName);

        /// <summary>
        /// Filled by each Receipt call and read throughout that call; it is per controller
        /// instance, so it holds the last loaded instance.
        /// </summary>
        private Service.GetInstanceMetaResponse _response;

        private Dictionary<string, string> _paymentInfo;

        public void Receipt(string refId)
        {
            _response = CoreService.Default.GetInstanceMeta(refId, Consumer.ConsumerID);

            if (_response.IsSuccess == false)
                throw new CoreServiceException(_response);

            // Instance name is replaced with the resource-file template name when one exists,
            // before it is shown as TemplateName.
            InstancesController.UpdateInstanceName(_response.Instance);


            // Receipt text and recipient list come from session entries keyed by reference number;
            // the as-cast gives null when an entry is absent.
            PropertyBag["formReceiptText"] = Session["FormReceiptText_" + _response.Instance.ReferenceNumber] as string;
            PropertyBag["ReferenceNumber"] = _response.Instance.ReferenceNumber;
            PropertyBag["TemplateName"] = _response.Instance.InstanceName;
            PropertyBag["SubmittedOn"] = _response.Instance.UpdatedOn;
            PropertyBag["SubmittedOnDate"] = _response.Instance.UpdatedOn.ToShortDateString();
            PropertyBag["SubmittedOnTime"] = _response.Instance.UpdatedOn.ToLongTimeString();
            PropertyBag["ConsumerName"] = _response.Instance.SubmittedByConsumerName;
            PropertyBag["ConsumerUserName"] = _response.Instance.SubmittedByConsumerUsername;
            PropertyBag["fullsiteroot"] = GetFullSiteRoot(Context);
            PropertyBag["EmailRecipients"] = Session["EmailRecipients_" + _response.Instance.ReferenceNumber] as string;
            SessionVariables.Shortname = _response.Instance.ShortName;

            if (!string.IsNullOrEmpty(_response.Instance.Meta))
            {
                var meta = _response.Instance.Meta.ToDictionary("=", "\n", "#");

                if (meta.ContainsKey("payment"))
                {
                    PropertyBag["isPaymentMade"] = true;
                    // The payment entry holds JSON, parsed into string pairs; each missing key
                    // below is shown as "?".
                    _paymentInfo = meta["payment"].FromJson<Dictionary<string, string>>();

                    PropertyBag["cardType"] = _paymentInfo.ContainsKey("cardType") ? _paymentInfo["cardType"] : "?";
                    PropertyBag["cardNumberMasked"] = _paymentInfo.ContainsKey("cardNumberMasked") ? _paymentInfo["cardNumberMasked"] : "?";
                    // Amount is stored in minor units: "12550" becomes 125.50 and is formatted
                    // with "N" under the current culture. A non-numeric value makes
                    // Convert.ToInt32 throw.
                    PropertyBag["amount"] = _paymentInfo.ContainsKey("amount") ? (Convert.ToInt32(_paymentInfo["amount"]) / 100m).ToString("N") : "?";
                    PropertyBag["paymentId"] = _paymentInfo.ContainsKey("transactionId") ? _paymentInfo["transactionId"] : "?";
                }
            }
        }

        /// <summary>
        /// Simple layout wraps the print view instead of the default layout.
        /// </summary>
        [Layout("Simple")]
        public void PrintReceipt(string refId)
        {
            Receipt(refId);
            RenderView("PrintReceipt");
        }

        public void SelectEmail(string refId)
        {
            Receipt(refId);
            CancelLayout();
            RenderView("EmailReceipt");
        }

        [return: ViewerController.DictionaryJsonReturnBinder]
        public Dictionary<string, string> SendEmail(string refId, string emailAddress)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // Input checks come before Receipt so an empty refId never reaches the core service;
            // each failure returns only an errorMessage entry.
            if (string.IsNullOrEmpty(refId))
            {
                result["errorMessage"] = Resources.Resource.RefIdIsNull;
                return result;
            }
            if (string.IsNullOrEmpty(emailAddress))
            {
                result["errorMessage"] = Resources.Resource.EmailAddressIsNull;
                return result;
            }

            Receipt(refId);

            using MailMessage mailMsg = new MailMessage();
            string[] mailAddresses = emailAddress.Split(';');
            foreach (string mail in mailAddresses)
            {
                if (string.IsNullOrEmpty(mail))
                    continue;
                bool isValid = Regex.IsMatch(mail, @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
                if (!isValid)
                {
                    result["errorMessage"] = Resources.Resource.EmailAddressNotValid;
                    return result;
                }
                mailMsg.To.Add(mail);
            }
            try
            {
                mailMsg.From = new MailAddress(ConfigurationManager.AppSettings.Get("Ums.EmailAddress"));
                mailMsg.Priority = MailPriority.Normal;
                mailMsg.Subject = Resources.Resource.EmailReceiptSubject;

                // Receipt is loaded again right before the in-place render, so the PropertyBag
                // holds this instance's values when ReceiptText.vm is rendered.
                Receipt(refId);
                StringWriter sw = new StringWriter();
                CancelLayout();
                CancelView();
                // Template output goes into the StringWriter instead of the response, and that
                // text becomes the HTML mail body.
                InPlaceRenderView(sw, "/Receipt/ReceiptText.vm");
                sw.Flush();

                mailMsg.Body = sw.ToString();
                mailMsg.IsBodyHtml = true;

                using (var smtpClient = new SmtpClient())
                {
                    // Server host comes from the Ums.SMTPServer setting; the sender address above
                    // comes from Ums.EmailAddress.
                    smtpClient.Host = ConfigurationManager.AppSettings.Get("Ums.SMTPServer");
                    smtpClient.Send(mailMsg);
                }

                // The To collection is formatted into the success message, listing every recipient
                // that was added.
                result["EmailSentOk"] = string.Format(Resources.Resource.EmailReceiptSent, mailMsg.To);
                return result;
            }
            catch (Exception ex )
            {
                // Any failure in building or sending is reported as err28. The issue key is put
                // into the user message and is null when no issue could be created.
                string issue = RescueController.CreateJiraIssue(new KomException("err28", ex));
                Log.ErrorFormat("Feil ved epost. ex.Message: {0}. ex.InnerException: {1}", ex.Message, ex.InnerException);

                result["errorMessage"] = string.Format(Resources.Resource.EmailReceiptFailed, issue);

                return result;
            }
        }
    }
}
