/*
 * Gives typed access to per-user values kept in the ASP.NET session under keys equal to the
 * property names. String properties return null when the key is missing and otherwise the stored
 * value's ToString(). Bool properties return false when the key is missing. ConsumerUsername is
 * read and written by ConsumerFilter, and Shortname prefixes custom resource keys in ResHelper.
 */
using System;
using System.Web;

namespace Garnoto.Models
{
    public static class SessionVariables
    {
        public static string PendingForm
        {
            // Storing null reads back as null, the same as a key never set.
            get { return HttpContext.Current.Session["PendingForm"] == null ? null : HttpContext.Current.Session["PendingForm"].ToString(); }
            set { HttpContext.Current.Session["PendingForm"] = value; }
        }
        public static bool TermsAccepted
        {
            // The stored value is unboxed with (bool), so anything other than a bool under this
            // key makes the getter throw.
            get { return HttpContext.Current.Session["TermsAccepted"] != null && (bool)HttpContext.Current.Session["TermsAccepted"]; }
            set { HttpContext.Current.Session["TermsAccepted"] = value; }
        }
        public static bool IsNewViewerContext
        {
            get { return HttpContext.Current.Session["IsNewViewerContext"] != null && (bool)HttpContext.Current.Session["IsNewViewerContext"]; }
            set { HttpContext.Current.Session["IsNewViewerContext"] = value; }
        }
        public static bool SavedValuesToCoreModel
        {
            get { return HttpContext.Current.Session["SavedValuesToCoreModel"] != null && (bool)HttpContext.Current.Session["SavedValuesToCoreModel"]; }
            set { HttpContext.Current.Session["SavedValuesToCoreModel"] = value; }
        }
        public static string PreviousRequestAction
        {
            get { return HttpContext.Current.Session["PreviousRequestAction"] == null ? null : HttpContext.Current.Session["PreviousRequestAction"].ToString(); }
            set { HttpContext.Current.Session["PreviousRequestAction"] = value; }
        }
        public static string PreviousRequestLocation
        {
            get { return HttpContext.Current.Session["PreviousRequestLocation"] == null ? null : HttpContext.Current.Session["PreviousRequestLocation"].ToString(); }
            set { HttpContext.Current.Session["PreviousRequestLocation"] = value; }
        }
        public static bool JustSubmitted
        {
            get { return HttpContext.Current.Session["JustSubmitted"] != null && (bool)HttpContext.Current.Session["JustSubmitted"]; }
            set { HttpContext.Current.Session["JustSubmitted"] = value; }
        }
        public static string ConsumerUsername
        {
            get
            {
                // Only this property tolerates a missing session. Any exception from the lookup,
                // such as from a null Session, becomes null.
                try
                {
                    if (HttpContext.Current.Session["ConsumerUsername"] == null) return null;
                    return HttpContext.Current.Session["ConsumerUsername"].ToString();

                }
                catch (Exception)
                {
                    return null; // A session object may be NULL
                }
            }
            set
            {
                // Without a session the value is dropped instead of throwing.
                if (HttpContext.Current.Session == null) return;
                HttpContext.Current.Session["ConsumerUsername"] = value;
            }
        }
        public static string Shortname
        {
            get
            {
                return HttpContext.Current.Session["Shortname"] == null ? null : HttpContext.Current.Session["Shortname"].ToString();
            }
            set
            {
                HttpContext.Current.Session["Shortname"] = value;
            }
        }
    }
}
