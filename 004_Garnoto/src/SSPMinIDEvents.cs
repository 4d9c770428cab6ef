using System;
using System.Web;
using System.Web.Security;
using SSP.MinID;

namespace Garnoto
{
    /// <summary>
    /// Wires MinID sign-in and sign-out to forms authentication and session state; each call of
    /// Setup adds another pair of handlers.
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

        private static void Authenticated(object sender, SSP.MinID.Core.AuthenticatedArgs e) {
            HttpContext.Current.Session["Assertion"] = e.Xml;
            HttpContext.Current.Session["SecurityLevel"] = e.securitylevel;
            FormsAuthentication.SetAuthCookie(e.uid, false); // Session cookies is downloaded to browser and distinguish users.
        }
    }
}
