// Stand-in for SSP.MinID (ID-porten sign-in): Manager starts sign-in and sign-out and raises Authenticated/SignedOut;
// AuthenticatedArgs carries the signed-in identity. The identity provider is the plain page of Web.Handlers.LoginPage.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace SSP.MinID.Core
{
    /// <summary>The identity ID-porten asserted (member names as the SSP library spells them).</summary>
    [Serializable]
    public class AuthenticatedArgs : EventArgs
    {
        public int securitylevel;
        /// <summary>The national identity number (fødselsnummer).</summary>
        public string uid;
        public string onBehalfOf;
        /// <summary>"NEI" or "JA": whether the person has reserved against digital contact.</summary>
        public string reservasjon;
        public string email;
        public string mobilePhone;
        public string digitalContactInfoStatus;
        /// <summary>The assertion as XML text.</summary>
        public string Xml;
    }
}

namespace SSP.MinID
{
    using SSP.MinID.Core;

    public class Manager
    {
        private static readonly Manager instance = new Manager();
        public static Manager Instance { get { return instance; } }

        public event EventHandler<AuthenticatedArgs> Authenticated;
        public event EventHandler SignedOut;

        // Sign-in and sign-out requests that were sent and not yet answered, by id (as SAML's InResponseTo/RelayState).
        private readonly Dictionary<string, PendingRequest> _pending = new Dictionary<string, PendingRequest>();

        private Manager() { }

        /// <summary>Sends the browser to the sign-in page, asking for at least <paramref name="securityLevel"/>.</summary>
        public void Authenticate(Uri returnUrl, int securityLevel, string onBehalfOf, string language)
        {
            if (returnUrl == null) throw new ArgumentNullException("returnUrl");
            var id = Add(new PendingRequest { ReturnUrl = returnUrl, SecurityLevel = Math.Max(securityLevel, 3), OnBehalfOf = onBehalfOf });
            Redirect(Setting("SSP.MinID.LoginUrl", "~/minid/login.ashx") + "?RequestId=" + id + (string.IsNullOrEmpty(language) ? "" : "&locale=" + HttpUtility.UrlEncode(language)));
        }

        /// <summary>Sends the browser through single logout, which raises SignedOut and returns to <paramref name="returnUrl"/>.</summary>
        public void Signout(Uri returnUrl, string language)
        {
            var id = Add(new PendingRequest { ReturnUrl = returnUrl, IsLogout = true });
            Redirect(Setting("SSP.MinID.SingleLogoutUrl", "~/minid/slo.ashx") + "?RelayState=" + id);
        }

        internal static string Setting(string key, string fallback)
        {
            var value = ConfigurationManager.AppSettings.Get(key);
            if (string.IsNullOrEmpty(value)) value = fallback;
            return value.StartsWith("~/") ? VirtualPathUtility.ToAbsolute(value) : value;
        }

        internal PendingRequest Find(string id, bool remove)
        {
            lock (_pending)
            {
                PendingRequest request;
                if (string.IsNullOrEmpty(id) || !_pending.TryGetValue(id, out request)) return null;
                if (remove) _pending.Remove(id);
                return request.Expires < DateTime.UtcNow ? null : request;
            }
        }

        internal void OnAuthenticated(AuthenticatedArgs args)
        {
            var handler = Authenticated;
            if (handler != null) handler(this, args);
        }

        internal void OnSignedOut()
        {
            var handler = SignedOut;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private string Add(PendingRequest request)
        {
            var id = "_" + Guid.NewGuid().ToString("N");
            request.Expires = DateTime.UtcNow.AddMinutes(30);
            lock (_pending)
            {
                foreach (var old in _pending.Where(p => p.Value.Expires < DateTime.UtcNow).Select(p => p.Key).ToList()) _pending.Remove(old);
                _pending[id] = request;
            }
            return id;
        }

        internal static void Redirect(string url)
        {
            var context = HttpContext.Current;
            if (context == null) throw new InvalidOperationException("ID-porten sign-in needs a current HTTP request.");
            context.Response.Redirect(url, false);
            context.ApplicationInstance.CompleteRequest();
        }

        internal class PendingRequest
        {
            public Uri ReturnUrl;
            public int SecurityLevel;
            public string OnBehalfOf;
            public bool IsLogout;
            public DateTime Expires;
        }
    }
}
