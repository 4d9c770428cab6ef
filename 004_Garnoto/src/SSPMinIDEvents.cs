using System;
using System.Web;
using System.Web.Security;
using SSP.MinID;

namespace Garnoto
{
    /// <summary>
    /// Wires MinID sign-in and sign-out to forms authentication and session state; Setup must run
    /// once at startup, since each call adds another handler.
    /// </summary>
    public class SSPMinIdEvents {

        private SSPMinIdEvents() { }
        public static void Setup() {
            Manager.Instance.Authenticated += Authenticated;
            Manager.Instance.SignedOut += LoggedOut;
        }

        private static void LoggedOut(object sender, EventArgs e) {
            FormsAuthentication.SignOut();
            HttpContext.Current.Session.Abandon();
        }

        /// <summary>
        /// Session keys "Assertion" and "SecurityLevel" must match wherever they are read; the
        /// cookie is non-persistent, so it ends with the browser.
        /// </summary>
        private static void Authenticated(object sender, SSP.MinID.Core.AuthenticatedArgs e) {
            HttpContext.Current.Session["Assertion"] = e.Xml;
            HttpContext.Current.Session["SecurityLevel"] = e.securitylevel;
            FormsAuthentication.SetAuthCookie(e.uid, false); // Session cookies is downloaded to browser and distinguish users.
        }
    }
}
