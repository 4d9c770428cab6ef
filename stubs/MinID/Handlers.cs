// Stand-in for SSP.MinID (ID-porten sign-in): the HTTP handlers. LoginPage plays the identity provider (a form where a
// test identity is entered), AssertionConsumer receives its post and raises Manager.Authenticated, SingleLogout raises
// Manager.SignedOut.
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Xml.Linq;
using SSP.MinID.Core;

namespace SSP.MinID.Web.Handlers
{
    /// <summary>The sign-in page (GET ?RequestId=..[&amp;error=..]); its form posts to the assertion consumer.</summary>
    public class LoginPage : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var id = context.Request.QueryString["RequestId"];
            var request = Manager.Instance.Find(id, false);
            context.Response.ContentType = "text/html";
            context.Response.Charset = "utf-8";
            if (request == null || request.IsLogout)
            {
                context.Response.StatusCode = 400;
                context.Response.Write("<!DOCTYPE html><html><body><p>Ukjent eller utløpt innloggingsforespørsel.</p></body></html>");
                return;
            }
            Func<string, string> e = HttpUtility.HtmlAttributeEncode;
            var error = context.Request.QueryString["error"];
            context.Response.Write(
                "<!DOCTYPE html><html lang=\"" + e(context.Request.QueryString["locale"] ?? "no") + "\"><head><meta charset=\"utf-8\"><title>ID-porten (test)</title></head><body>" +
                "<h1>Logg inn med ID-porten (test)</h1>" +
                (string.IsNullOrEmpty(error) ? "" : "<p class=\"error\">" + HttpUtility.HtmlEncode(error) + "</p>") +
                "<form method=\"post\" action=\"" + e(Manager.Setting("SSP.MinID.AssertionConsumerUrl", "~/minid/consumer.ashx")) + "\">" +
                "<input type=\"hidden\" name=\"RequestId\" value=\"" + e(id) + "\">" +
                "<p><label>Fødselsnummer <input name=\"pid\" maxlength=\"11\" pattern=\"\\d{11}\" required></label></p>" +
                "<p><label>Sikkerhetsnivå <select name=\"securitylevel\">" +
                (request.SecurityLevel <= 3 ? "<option value=\"3\">3 (MinID)</option>" : "") +
                "<option value=\"4\">4 (BankID)</option></select></label></p>" +
                "<p><label>E-post <input name=\"email\" type=\"email\"></label></p>" +
                "<p><label>Mobil <input name=\"mobile\"></label></p>" +
                "<p><label>Reservert mot digital kontakt <select name=\"reservasjon\"><option>NEI</option><option>JA</option></select></label></p>" +
                "<p><button type=\"submit\">Logg inn</button></p></form></body></html>");
        }
    }

    /// <summary>
    /// Receives the sign-in form (RequestId, pid, securitylevel, email, mobile, reservasjon), raises
    /// Manager.Authenticated and sends the browser back to the address given to Manager.Authenticate.
    /// Invalid input goes back to the sign-in page with a message; an unknown or used RequestId gives 400.
    /// </summary>
    public class AssertionConsumer : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var form = context.Request.Form;
            var id = form["RequestId"];
            var request = Manager.Instance.Find(id, false);
            if (request == null || request.IsLogout)
            {
                context.Response.StatusCode = 400;
                context.Response.Write("Unknown or expired sign-in request.");
                context.ApplicationInstance.CompleteRequest();
                return;
            }
            var pid = (form["pid"] ?? "").Trim();
            int level;
            string error = null;
            if (!IsNationalIdentityNumber(pid)) error = "Ugyldig fødselsnummer.";
            else if (!int.TryParse(form["securitylevel"], out level) || level < 3 || level > 4) error = "Ugyldig sikkerhetsnivå.";
            else if (level < request.SecurityLevel) error = "Tjenesten krever sikkerhetsnivå " + request.SecurityLevel + ".";
            if (error != null)
            {
                Manager.Redirect(Manager.Setting("SSP.MinID.LoginUrl", "~/minid/login.ashx") + "?RequestId=" + HttpUtility.UrlEncode(id) + "&error=" + HttpUtility.UrlEncode(error));
                return;
            }
            Manager.Instance.Find(id, true);

            var email = Empty(form["email"]);
            var mobile = Empty(form["mobile"]);
            var args = new AuthenticatedArgs
            {
                securitylevel = int.Parse(form["securitylevel"]),
                uid = pid,
                onBehalfOf = request.OnBehalfOf,
                reservasjon = form["reservasjon"] == "JA" ? "JA" : "NEI",
                email = email,
                mobilePhone = mobile,
                digitalContactInfoStatus = email != null || mobile != null ? "AKTIV" : "IKKE_REGISTRERT",
            };
            args.Xml = new XElement("Assertion",
                new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")), new XAttribute("InResponseTo", id),
                new XAttribute("IssueInstant", DateTime.UtcNow.ToString("o")),
                new XElement("Subject", pid),
                new XElement("Attribute", new XAttribute("Name", "SecurityLevel"), args.securitylevel),
                new XElement("Attribute", new XAttribute("Name", "onBehalfOf"), args.onBehalfOf ?? ""),
                new XElement("Attribute", new XAttribute("Name", "reservasjon"), args.reservasjon),
                new XElement("Attribute", new XAttribute("Name", "epostadresse"), email ?? ""),
                new XElement("Attribute", new XAttribute("Name", "mobiltelefonnummer"), mobile ?? ""),
                new XElement("Attribute", new XAttribute("Name", "status"), args.digitalContactInfoStatus)).ToString();

            Manager.Instance.OnAuthenticated(args);
            Manager.Redirect(request.ReturnUrl.ToString());
        }

        private static string Empty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>11 digits whose two mod-11 check digits are right.</summary>
        internal static bool IsNationalIdentityNumber(string pid)
        {
            if (pid == null || !Regex.IsMatch(pid, @"^\d{11}$")) return false;
            int[] w1 = { 3, 7, 6, 1, 8, 9, 4, 5, 2 }, w2 = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            Func<int[], int> check = w =>
            {
                var sum = 0;
                for (var i = 0; i < w.Length; i++) sum += w[i] * (pid[i] - '0');
                var k = 11 - sum % 11;
                return k == 11 ? 0 : k;
            };
            return check(w1) == pid[9] - '0' && check(w2) == pid[10] - '0';
        }
    }

    /// <summary>
    /// Single logout: raises Manager.SignedOut, then returns to the address given to Manager.Signout (by RelayState);
    /// without one (logout started by the identity provider) it answers with a short page.
    /// </summary>
    public class SingleLogout : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var request = Manager.Instance.Find(context.Request.QueryString["RelayState"], true);
            Manager.Instance.OnSignedOut();
            if (request != null && request.IsLogout && request.ReturnUrl != null)
            {
                Manager.Redirect(request.ReturnUrl.ToString());
                return;
            }
            context.Response.ContentType = "text/html";
            context.Response.Write("<!DOCTYPE html><html><body><p>Du er logget ut av ID-porten.</p></body></html>");
        }
    }
}
