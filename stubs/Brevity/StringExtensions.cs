// Stand-in for Brevity (extension-method library): Brevity.StringExtensions, the string helpers the portal calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Brevity
{
    public static class StringExtensions
    {
        /// <summary>string.Format with the current culture; a null or empty format is returned as is.</summary>
        public static string FormatWith(this string format, params object[] args)
        {
            if (string.IsNullOrEmpty(format)) return format;
            return string.Format(CultureInfo.CurrentCulture, format, args ?? new object[0]);
        }

        /// <summary>Appends <paramref name="suffix"/> unless the value already ends with it; null or empty is returned as is.</summary>
        public static string EnsureTrailing(this string value, string suffix)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(suffix)) return value;
            return value.EndsWith(suffix, StringComparison.Ordinal) ? value : value + suffix;
        }

        /// <summary>Parses an integer (invariant culture, surrounding white space allowed); 0 when it cannot be parsed.</summary>
        public static int ToInt(this string value)
        {
            int result;
            return int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Reads "key=value" items (one per line by default). Keys and values are trimmed, empty items and items starting
        /// with <paramref name="lineComment"/> are skipped, items without the separator are skipped, and a repeated key keeps
        /// its last value. Only the first separator splits, so values may contain it.
        /// </summary>
        public static IDictionary<string, string> ToDictionary(this string text, string keyValueSeparator = "=", string itemSeparator = "\n", string lineComment = "#")
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text)) return result;
            foreach (var rawItem in text.Split(new[] { itemSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = rawItem.Trim();
                if (item.Length == 0) continue;
                if (!string.IsNullOrEmpty(lineComment) && item.StartsWith(lineComment, StringComparison.Ordinal)) continue;
                var at = item.IndexOf(keyValueSeparator, StringComparison.Ordinal);
                if (at <= 0) continue;
                result[item.Substring(0, at).Trim()] = item.Substring(at + keyValueSeparator.Length).Trim();
            }
            return result;
        }

        /// <summary>Deserialises JSON with Json.NET; null or empty text gives default(T).</summary>
        public static T FromJson<T>(this string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Removes every (ordinal) occurrence of each given string; null or empty is returned as is.</summary>
        public static string Remove(this string value, params string[] remove)
        {
            if (string.IsNullOrEmpty(value) || remove == null) return value;
            foreach (var r in remove.Where(r => !string.IsNullOrEmpty(r)))
                value = value.Replace(r, "");
            return value;
        }

        /// <summary>Keeps the first <paramref name="visible"/> characters and replaces the rest with '*'.</summary>
        public static string Mask(this string value, int visible)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (visible < 0) visible = 0;
            if (visible >= value.Length) return value;
            return value.Substring(0, visible) + new string('*', value.Length - visible);
        }

        /// <summary>Masks the second half of the value (the first half, rounded down, stays visible).</summary>
        public static string Mask(this string value)
        {
            return value == null ? null : value.Mask(value.Length / 2);
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>Puts <paramref name="wrap"/> before and after each item.</summary>
        public static IEnumerable<string> WrapWith(this IEnumerable<string> source, string wrap)
        {
            return source == null ? Enumerable.Empty<string>() : source.Select(s => wrap + s + wrap);
        }

        /// <summary>Joins the non-empty items with <paramref name="separator"/>.</summary>
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return values == null ? string.Empty : string.Join(separator, values.Where(v => !string.IsNullOrEmpty(v)));
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>Serialises with Json.NET, indented; null gives "null".</summary>
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>The messages of the exception and all its inner exceptions, outermost first, one per line.</summary>
        public static string GetAllMessages(this Exception exception)
        {
            var sb = new StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(e.Message);
            }
            return sb.ToString();
        }
    }

    public static class StreamExtensions
    {
        /// <summary>Reads the stream from its current position to the end; null gives null.</summary>
        public static byte[] ToBinary(this System.IO.Stream stream)
        {
            if (stream == null) return null;
            var ms = stream as System.IO.MemoryStream;
            if (ms != null && ms.Position == 0) return ms.ToArray();
            using (var copy = new System.IO.MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
