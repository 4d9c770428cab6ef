// Stand-in for the card payment service the portal sends a payer to (DibsController, eDocument.Integration.Dibs): the
// payment window, a plain page where the payer pays or cancels and whose answer goes back through the browser to the
// return url, and the merchant API's CancelTransaction. Each merchant's HMAC key is in appSetting "Dibs.Merchants"
// ("merchant=hexkey;..."). A payment made on the page is declined or cancelled, whatever is posted: a payment is accepted
// only for a test's own call, which posts dibs_action "accept" and dibs_proof, the MAC (under the merchant's key, which
// no browser gets) of the request's fields (but MAC) and dibs_action=accept.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace Dibs
{
    public static class PaymentService
    {
        private static readonly Dictionary<string, Transaction> Transactions = new Dictionary<string, Transaction>();
        private static long _last = DateTime.UtcNow.Ticks / 10000000;

        internal class Transaction
        {
            public string Merchant, Status;
            public bool Cancelled;
        }

        internal static string KeyOf(string merchant)
        {
            return (ConfigurationManager.AppSettings["Dibs.Merchants"] ?? "").Split(';').Select(m => m.Split('='))
                .Where(m => m.Length == 2 && m[0].Trim() == merchant).Select(m => m[1].Trim()).FirstOrDefault();
        }

        /// <summary>HMAC-SHA256 under the hex key of the fields (but MAC) as key=value, sorted by key and joined by '&amp;'; lower-case hex.</summary>
        internal static string Mac(IDictionary<string, string> fields, string hexKey)
        {
            var message = string.Join("&", fields.Where(f => f.Key != "MAC").OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value));
            var key = Enumerable.Range(0, hexKey.Length / 2).Select(i => Convert.ToByte(hexKey.Substring(i * 2, 2), 16)).ToArray();
            using (var hmac = new HMACSHA256(key))
                return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)).Select(b => b.ToString("x2")));
        }

        internal static string Add(string merchant, string status)
        {
            lock (Transactions)
            {
                var id = (++_last).ToString(CultureInfo.InvariantCulture);
                Transactions[id] = new Transaction { Merchant = merchant, Status = status };
                return id;
            }
        }

        /// <summary>Cancels an accepted transaction of the merchant; the reason it can't otherwise.</summary>
        internal static string Cancel(string merchant, string id)
        {
            lock (Transactions)
            {
                Transaction t;
                if (id == null || !Transactions.TryGetValue(id, out t) || t.Merchant != merchant) return "Unknown transaction";
                if (t.Status != "ACCEPTED" || t.Cancelled) return "Transaction is not authorized";
                t.Cancelled = true;
                return null;
            }
        }
    }

    /// <summary>
    /// The payment window. The merchant's form posts merchant, amount (øre), currency, orderId, acceptReturnUrl,
    /// cancelReturnUrl, s_* (given back as they are) and MAC; the page shows the payment and posts back to itself with
    /// dibs_action pay or cancel; the answer (the request's fields, status, transaction, acquirer, cardNumberMasked,
    /// cardTypeName, MAC) is posted by the browser to acceptReturnUrl (cancelReturnUrl when cancelled).
    /// </summary>
    public class PaymentWindow : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var form = context.Request.Form;
            var fields = form.AllKeys.Where(k => k != null && k != "MAC" && !k.StartsWith("dibs_")).ToDictionary(k => k, k => form[k]);
            string merchant, returnUrl, key = fields.TryGetValue("merchant", out merchant) ? PaymentService.KeyOf(merchant) : null;
            int amount;
            Func<string, string> h = HttpUtility.HtmlAttributeEncode;
            context.Response.ContentType = "text/html";
            context.Response.Charset = "utf-8";
            if (key == null || form["MAC"] != PaymentService.Mac(fields, key) || !fields.ContainsKey("acceptReturnUrl") || !int.TryParse(fields.ContainsKey("amount") ? fields["amount"] : null, out amount) || amount <= 0)
            {
                context.Response.StatusCode = 400;
                context.Response.Write("<!DOCTYPE html><html><body><p>Ugyldig betalingsforespørsel.</p></body></html>");
                return;
            }
            var html = new StringBuilder("<!DOCTYPE html><html lang=\"no\"><head><meta charset=\"utf-8\"><title>Betaling (test)</title></head><body>");
            var action = form["dibs_action"];
            if (action == null)
            {
                html.Append("<h1>Betaling (test)</h1><p>Beløp: ").Append((amount / 100m).ToString("N2", CultureInfo.GetCultureInfo("nb-NO"))).Append(' ').Append(HttpUtility.HtmlEncode(fields.ContainsKey("currency") ? fields["currency"] : ""))
                    .Append("<br>Ordre: ").Append(HttpUtility.HtmlEncode(fields.ContainsKey("orderId") ? fields["orderId"] : "")).Append("</p><form method=\"post\" action=\"\">");
                foreach (var f in fields.Concat(new[] { new KeyValuePair<string, string>("MAC", form["MAC"]) }))
                    html.Append("<input type=\"hidden\" name=\"").Append(h(f.Key)).Append("\" value=\"").Append(h(f.Value)).Append("\">");
                html.Append("<p><label>Kortnummer <input name=\"dibs_card\" maxlength=\"19\"></label></p>")
                    .Append("<p><button name=\"dibs_action\" value=\"pay\">Betal</button> <button name=\"dibs_action\" value=\"cancel\">Avbryt</button></p></form>");
                context.Response.Write(html.Append("</body></html>").ToString());
                return;
            }
            var proof = new Dictionary<string, string>(fields) { { "dibs_action", "accept" } };
            var status = action == "cancel" ? "CANCELLED" : action == "accept" && form["dibs_proof"] == PaymentService.Mac(proof, key) ? "ACCEPTED" : "DECLINED";
            fields["status"] = status;
            fields["transaction"] = PaymentService.Add(merchant, status);
            if (status != "CANCELLED")
            {
                var card = new string((form["dibs_card"] ?? "").Where(char.IsDigit).ToArray());
                fields["acquirer"] = "TEST";
                fields["cardTypeName"] = card.StartsWith("4") ? "Visa" : card.StartsWith("5") ? "MasterCard" : "Ukjent";
                fields["cardNumberMasked"] = card.Length > 10 ? card.Substring(0, 6) + new string('X', card.Length - 10) + card.Substring(card.Length - 4) : "";
            }
            fields["MAC"] = PaymentService.Mac(fields, key);
            returnUrl = status == "CANCELLED" && fields.ContainsKey("cancelReturnUrl") ? fields["cancelReturnUrl"] : fields["acceptReturnUrl"];
            html.Append("<form method=\"post\" action=\"").Append(h(returnUrl)).Append("\">");
            foreach (var f in fields) html.Append("<input type=\"hidden\" name=\"").Append(h(f.Key)).Append("\" value=\"").Append(h(f.Value)).Append("\">");
            html.Append("<p>").Append(status == "CANCELLED" ? "Betalingen er avbrutt." : status == "ACCEPTED" ? "Betalingen er godkjent." : "Kortet ble avvist.")
                .Append(" <button>Tilbake til skjemaet</button></p></form><script>document.forms[0].submit();</script>");
            context.Response.Write(html.Append("</body></html>").ToString());
        }
    }

    /// <summary>The merchant API's CancelTransaction: POST request={"merchantId","transactionId","MAC"}; answers {"status":"ACCEPT"} or {"status":"DECLINE","declineReason"}.</summary>
    public class TransactionApi : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var json = new JavaScriptSerializer();
            Dictionary<string, string> request;
            try { request = json.Deserialize<Dictionary<string, string>>(context.Request.Form["request"] ?? ""); }
            catch (ArgumentException) { request = null; }
            string merchant = null, id = null, key = null, reason;
            if (request != null && request.TryGetValue("merchantId", out merchant)) key = PaymentService.KeyOf(merchant);
            if (request != null) request.TryGetValue("transactionId", out id);
            if (key == null || !request.ContainsKey("MAC") || request["MAC"] != PaymentService.Mac(request, key)) reason = "Invalid MAC";
            else reason = PaymentService.Cancel(merchant, id);
            context.Response.ContentType = "application/json";
            context.Response.Write(json.Serialize(reason == null ? new Dictionary<string, string> { { "status", "ACCEPT" } }
                : new Dictionary<string, string> { { "status", "DECLINE" }, { "declineReason", reason } }));
        }
    }
}
