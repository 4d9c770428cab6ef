/*
 * Receives the DIBS payment callback, checks its MAC against the consumer's HMAC key, and passes
 * the result back to the viewer through the session. The Return action logs every incoming
 * parameter, then hands the request to the nested DibsReturnHandler. A GET gets a status page. A
 * POST is built into a DibsPaymentInfo from the request fields and the consumer's 'dibs' settings,
 * its MAC is checked, the status is mapped, and the payment is stored in the session before
 * redirecting to the viewer URL. CancelTransaction is a separate static helper that asks the DIBS
 * transaction API to cancel a payment and returns a message text.
 */
using Brevity;
using Brevity.StringTemplate;
using Common.Logging;
using eDocument.Core;
using eDocument.Core.Services;
using eDocument.Integration.Dibs;
using Garnoto.Helpers;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;
using HttpResponse = System.Web.HttpResponse;

namespace Garnoto.Controllers
{
    public class DibsController : Castle.MonoRail.Framework.Controller
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DibsController).FullName);

        public void Return()
        {
            // The handler writes the response itself, so neither a layout nor a view is rendered.
            CancelLayout();
            CancelView();

            var request = new StringBuilder();
            foreach (var param in Context.Request.Params.AllKeys)
                request.AppendLine(param + " = " + Context.Request.Params[param]);

            foreach (string formKey in Context.Request.Form)
                request.AppendLine(formKey + " = " + Context.Request.Form[formKey]);

            Log.Info("Received request from DIBS:\n" + request);

            try
            {
                DibsReturnHandler handler = new DibsReturnHandler();
                handler.ProcessRequest(HttpContext.Current);
            }
            catch (Exception ex)
            {
                Log.Error("[DIBS] Error in DibsController: " + ex.Message, ex);
                // The exception is rethrown after logging, so the failure still reaches MonoRail.
                throw;
            }
        }

        /// <summary>
        /// The handler needs session state because its results are written to
        /// HttpContext.Current.Session.
        /// </summary>
        public class DibsReturnHandler : IHttpHandler, IRequiresSessionState
        {
            private static ILog Log = LogManager.GetLogger(typeof(DibsReturnHandler));

            public void ProcessRequest(HttpContext context)
            {
                // A GET is answered with the status page and never touches payment data.
                if (context.Request.HttpMethod == "GET")
                {
                    WriteStatus(context.Response);
                    return;
                }

                var dibsInfo = new DibsPaymentInfo(false);
                dibsInfo.ConsumerUsername = context.Request.Params["s_edoc_consumerUsername"];
                // The consumer comes from the custom s_edoc_consumerUsername field sent back in
                // the callback. That consumer decides which merchant settings are used.
                var consumerContextResponse = CoreService.Default.GetConsumerContext(dibsInfo.ConsumerUsername);

                // Consumer.PropertyBag is text made of key=value lines. Its 'dibs' entry is JSON
                // that must hold MerchantId and HmacKey, and a missing entry throws.
                var properties = consumerContextResponse.ConsumerContext.Consumer.PropertyBag.ToDictionary("=", "\n");
                if (!properties.ContainsKey("dibs")) throw new Exception("Missing expected key from Consumer.PropertyBag: 'dibs'");

                var dibsPropertyBag = properties["dibs"].FromJson<Dictionary<string, string>>();
                dibsInfo.MerchantId = dibsPropertyBag["MerchantId"].Trim();
                dibsInfo.HmacKey = dibsPropertyBag["HmacKey"].Trim();
                dibsInfo.Acquirer = context.Request.Params["acquirer"];
                dibsInfo.CardNumberMasked = context.Request.Params["cardNumberMasked"];
                // The amount is in hundredths, as the divisions by 100 in CancelTransaction show.
                // A missing value becomes 0, and non-numeric text throws.
                dibsInfo.AmountResult = Convert.ToInt32(context.Request.Params["amount"]);
                dibsInfo.CardTypeName = context.Request.Params["cardTypeName"];
                dibsInfo.Currency = context.Request.Params["currency"];
                dibsInfo.TransactionId = context.Request.Params["transaction"];
                dibsInfo.ViewerUrl = context.Request.Params["s_edoc_viewerUrl"];
                dibsInfo.ExternalReferenceId = context.Request.Params["s_edoc_extrefid"];
                dibsInfo.TemplateVersionId = context.Request.Params["s_edoc_templateVersionId"];
                dibsInfo.OrderId = context.Request.Params["orderid"];

                // Every posted field except MAC goes into the MAC input. A missing MAC ends the
                // request with plain text and no redirect.
                var macParams = new Dictionary<string, object>();
                string mac = null;
                foreach (string formKey in context.Request.Form)
                {
                    if (formKey == "MAC")
                    {
                        mac = context.Request.Form[formKey];
                        Log.DebugFormat("Found MAC in request: {0}", mac);
                    }
                    else
                        macParams.Add(formKey, context.Request.Form[formKey]);
                }

                if (string.IsNullOrEmpty(mac))
                {
                    Log.ErrorFormat("Missing parameter 'MAC' in request: {0}", macParams.ToJson());
                    context.Response.Write("Missing parameter 'MAC' in request");
                    return;
                }

                Log.DebugFormat("Calculating MAC with (1) key based on (2) params:\n{0}\n{1}", dibsInfo.HmacKey.Mask(0), macParams.ToJson());
                var calculatedMac = DibsPaymentInfo.CalculateMac(macParams, dibsInfo.HmacKey);
                // On a mismatch the method returns before any session write or redirect, so the
                // payment state stays unchanged.
                if (mac != calculatedMac)
                {
                    Log.ErrorFormat("MAC miscmatch. (1) MAC from dibs != (2) MAC calculated from (3) dictionary\n{0}\n{1}\n{2}", mac, calculatedMac, macParams.ToJson());
                    context.Response.Write("MAC checksum mismatch.");
                    return;
                }

                Log.DebugFormat("MAC matched. Performing switch on status: " + context.Request.Params["status"]);
                // ACCEPTED and PENDING both count as success. Any other status leaves Status at
                // the value DibsPaymentInfo was created with.
                switch (context.Request.Params["status"])
                {
                    case "ACCEPTED":
                    case "PENDING":
                        dibsInfo.Status = eDocument.Integration.Dibs.PaymentInfo.PaymentStatus.Success;
                        break;

                    case "DECLINED":
                        dibsInfo.Status = eDocument.Integration.Dibs.PaymentInfo.PaymentStatus.Declined;
                        break;

                    case "CANCELLED":
                        dibsInfo.Status = eDocument.Integration.Dibs.PaymentInfo.PaymentStatus.Cancelled;
                        break;
                }

                // The payment is keyed by order id, e.g. order 1234 gives '1234_payment'. 'pay'
                // and 'pay_templateVersionId' are fixed keys, so a later payment in the same
                // session overwrites them.
                HttpContext.Current.Session[dibsInfo.OrderId + "_payment"] = dibsInfo;
                HttpContext.Current.Session["pay"] = dibsInfo.ExternalReferenceId;
                HttpContext.Current.Session["pay_templateVersionId"] = dibsInfo.TemplateVersionId;

                Log.DebugFormat("Redirecting to " + dibsInfo.ViewerUrl);
                // Passing false for endResponse avoids the ThreadAbortException that ending the
                // response would raise.
                context.Response.Redirect(dibsInfo.ViewerUrl, false);
            }

            /// <summary>
            /// Builds an amount-mismatch message and tries to cancel the transaction. For example,
            /// 12500 requested and 10000 received become 125 and 100 in the text, and the outcome
            /// of the cancel call is appended. Any exception raised while cancelling, including a
            /// missing key in the reply, is turned into text rather than thrown.
            /// </summary>
            public static string CancelTransaction(DibsPaymentInfo dibsInfo)
            {
                string msg = "Amount mismatch. Requested payment of amount {0}, received payment of amount {1}.".FormatWith(dibsInfo.AmountRequest / 100.0, dibsInfo.AmountResult / 100.0);

                try
                {
                    // The cancel request is signed like the callback: a MAC over merchantId and
                    // transactionId, then sent as a MAC field.
                    var macParams = new Dictionary<string, object>() { { "merchantId", dibsInfo.MerchantId }, { "transactionId", dibsInfo.TransactionId } };
                    string mac = DibsPaymentInfo.CalculateMac(macParams, dibsInfo.HmacKey);
                    macParams.Add("MAC", mac);

                    // The Garnoto.Dibs.TransactionApiUrl app setting can override the API base
                    // address; otherwise a built-in default is used.
                    var client = new RestClient(System.Configuration.ConfigurationManager.AppSettings["Garnoto.Dibs.TransactionApiUrl"] ?? "https://api.dibspayment.com/merchant/v1/JSON/Transaction");
                    var request = new RestRequest("CancelTransaction", Method.POST).AddParameter("request", macParams.ToJson());
                    var result = client.Execute(request).Content.FromJson<Dictionary<string, string>>();
                    // Only ACCEPT counts as cancelled. Any other reply reports its declineReason
                    // together with the order and transaction ids.
                    if (result["status"] == "ACCEPT")
                        msg += " Payment of amount {0} was cancelled.".FormatWith(dibsInfo.AmountResult / 100.0);
                    else
                    {
                        msg += " Unable to cancel payment of amount {0}: {1}.<br/>OrderID: {2}<br/>TransactionID: {3}".FormatWith(
                            dibsInfo.AmountResult / 100.0,
                            result["declineReason"],
                            dibsInfo.OrderId,
                            dibsInfo.TransactionId
                        );
                    }
                }
                catch (Exception ex)
                {
                    msg += " Exception while cancelling payment of amount {0}: {1}.<br/>OrderID: {2}<br/>TransactionID: {3}".FormatWith(
                        dibsInfo.AmountResult / 100.0,
                        ex.Message,
                        dibsInfo.OrderId,
                        dibsInfo.TransactionId
                    );
                }

                return msg;
            }

            private void WriteStatus(HttpResponse response)
            {
                response.Write("OK@{0}".FormatWith(DateTime.Now));
                response.Write("<br/>");
                response.Write("<hr/>");

                var infoVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                var version = "0.0.0.0";
                if (infoVersion != null)
                {
                    version = infoVersion.InformationalVersion;
                }
                response.Write("Version = " + version);
                response.Write("<br/>");

                var dibsInfo = new DibsPaymentInfo(true);

                var props = @"
Url = $url<br/>
MerchantId = $merchantId<br/>
HmacKey=$hmacKey<br/>
IsTest = $isTest<br/>
Currency = $currency<br/>
PayType = $payType<br/>
Transaction = $transaction<br/>
";

                // Set fills each $name placeholder in the template, and Render produces the final
                // text.
                string output = props
                    .Set("url", dibsInfo.Url)
                    .Set("merchantId", dibsInfo.MerchantId.Mask())
                    .Set("isTest", dibsInfo.IsTest)
                    .Set("currency", dibsInfo.Currency)
                    .Set("payType", dibsInfo.PayType)
                    .Set("transaction", dibsInfo.Transaction)
                    .Set("hmacKey", dibsInfo.HmacKey.Mask(0))
                    .Render();

                response.Write(output);
            }

            public bool IsReusable
            {
                get { return false; }
            }
        }
    }
}
