// Stand-in for the eDocument forms engine (eDocument.Viewer): card payment of a form before it is
// submitted, and the payment window's data (a signed request and the answer it posts back).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.DOM;

namespace eDocument.Integration.Dibs
{
    [Serializable]
    public class PaymentInfo
    {
        public enum PaymentStatus
        {
            None,
            Success,
            Declined,
            Cancelled
        }

        public PaymentStatus Status { get; set; }

        /// <summary>The amount the form asks to pay, in kroner: the form's payment field if it names one, else its fixed amount.</summary>
        public static decimal GetAmount(Document document, ICoreModel model)
        {
            if (document == null) return 0m;
            if (!string.IsNullOrEmpty(document.PaymentField))
            {
                var field = document.GetFirstFieldWithName(document.PaymentField) as NumberBox;
                if (field != null) return field.GetValue(model, null) ?? 0m;
            }
            return document.PaymentAmount;
        }
    }

    /// <summary>
    /// A payment through the payment window. new DibsPaymentInfo(true) takes the window's settings
    /// from appSettings eDocument.Dibs.Url, .MerchantId, .HmacKey, .IsTest, .Currency, .PayType
    /// and .Transaction; new DibsPaymentInfo(false) starts empty.
    /// </summary>
    [Serializable]
    public class DibsPaymentInfo : PaymentInfo
    {
        public DibsPaymentInfo(bool readSettings)
        {
            Currency = "NOK";
            if (!readSettings) return;
            var settings = ConfigurationManager.AppSettings;
            Url = settings["eDocument.Dibs.Url"];
            MerchantId = settings["eDocument.Dibs.MerchantId"] ?? "";
            HmacKey = settings["eDocument.Dibs.HmacKey"] ?? "";
            IsTest = string.Equals(settings["eDocument.Dibs.IsTest"], "true", StringComparison.OrdinalIgnoreCase);
            Currency = settings["eDocument.Dibs.Currency"] ?? Currency;
            PayType = settings["eDocument.Dibs.PayType"];
            Transaction = settings["eDocument.Dibs.Transaction"];
        }

        public string ConsumerUsername { get; set; }
        public string MerchantId { get; set; }
        public string HmacKey { get; set; }
        public string Acquirer { get; set; }
        public string CardNumberMasked { get; set; }
        public string CardTypeName { get; set; }
        public string Currency { get; set; }
        public string TransactionId { get; set; }
        public string ViewerUrl { get; set; }
        public string ExternalReferenceId { get; set; }
        public string TemplateVersionId { get; set; }
        public string OrderId { get; set; }

        /// <summary>The amount asked for, in øre.</summary>
        public int AmountRequest { get; set; }

        /// <summary>The amount paid, in øre.</summary>
        public int AmountResult { get; set; }

        public string Url { get; set; }
        public bool IsTest { get; set; }
        public string PayType { get; set; }
        public string Transaction { get; set; }

        /// <summary>
        /// The message authentication code of the parameters: "key=value" pairs sorted by key, joined
        /// with '&amp;', signed with HMAC-SHA256 under the hex-encoded key; lower-case hex.
        /// </summary>
        public static string CalculateMac(Dictionary<string, object> parameters, string hmacKey)
        {
            var message = string.Join("&", parameters.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            var key = new byte[(hmacKey ?? "").Length / 2];
            for (var i = 0; i < key.Length; i++) key[i] = Convert.ToByte(hmacKey.Substring(i * 2, 2), 16);
            using (var hmac = new HMACSHA256(key))
                return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)).Select(b => b.ToString("x2")));
        }
    }
}
