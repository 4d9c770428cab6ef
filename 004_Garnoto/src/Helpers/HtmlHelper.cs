/*
 * Encodes text for views: HtmlEncode only HTML-encodes, while Encode and EncodeStatic HTML-encode
 * and then URL-path-encode. Null or empty input is returned unchanged.
 */
using System.Web;

namespace Garnoto.Helpers
{
    public class HtmlHelper
    {
        public string Encode(string text)
        {
            return EncodeStatic(text);
        }

        public string HtmlEncode(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return HttpUtility.HtmlEncode(text);
        }

        public static string EncodeStatic(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return HttpUtility.UrlPathEncode(HttpUtility.HtmlEncode(text));
        }
    }
}
