// Stand-in for Brevity (extension-method library): Brevity.StringTemplate, a tiny "$name" template.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Brevity.StringTemplate
{
    public static class StringTemplateExtensions
    {
        /// <summary>Starts a template from the text and sets its first value.</summary>
        public static Template Set(this string template, string name, object value)
        {
            return new Template(template).Set(name, value);
        }
    }

    /// <summary>
    /// Text with "$name" placeholders (a name is letters, digits and '_'). Render replaces each placeholder that has a
    /// value (name matched ignoring case) and leaves unknown placeholders as they are.
    /// </summary>
    public class Template
    {
        private static readonly Regex Placeholder = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);
        private readonly string _text;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Template(string text)
        {
            _text = text ?? string.Empty;
        }

        public Template Set(string name, object value)
        {
            _values[name] = value;
            return this;
        }

        public string Render()
        {
            return Placeholder.Replace(_text, m =>
            {
                object value;
                if (!_values.TryGetValue(m.Groups[1].Value, out value)) return m.Value;
                return value == null ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
            });
        }

        public override string ToString()
        {
            return Render();
        }
    }
}
