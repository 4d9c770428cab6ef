// Stand-in for the eDocument forms engine (eDocument.Viewer): the form model that holds the value
// of each field, per container (a page, a panel row or a grid row), with the form's meta values
// (workflow status and the like) and the culture it is filled in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace eDocument.Core.Model
{
    public interface IFieldIdentificator
    {
        string OuterGuid { get; }
    }

    [Serializable]
    public class FieldIdentificator : IFieldIdentificator
    {
        public FieldIdentificator(string outerGuid)
        {
            OuterGuid = outerGuid;
        }

        public string OuterGuid { get; private set; }
    }

    public interface ICoreModel
    {
        /// <summary>The culture the form is filled in (e.g. nb-NO).</summary>
        string EffectiveUICulture { get; }

        /// <summary>A meta value of the form (e.g. "edoc:Workflow.CurrentStatus"), null when it has none.</summary>
        string GetMeta(string key);

        /// <summary>The value the model holds for a field in a container, null when it holds none.</summary>
        string GetValue(string fieldId, IFieldIdentificator container);

        void SetValue(string fieldId, IFieldIdentificator container, string value);
    }

    /// <summary>The form model: the values of the fields, keyed by container and field.</summary>
    [Serializable]
    public class CoreModel : ICoreModel
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _locked = new HashSet<string>();
        private string _culture = "nb-NO";

        private static string Key(string fieldId, IFieldIdentificator container)
        {
            return (container == null ? "" : container.OuterGuid) + "/" + fieldId;
        }

        public string EffectiveUICulture
        {
            get { return _culture; }
            set { _culture = string.IsNullOrEmpty(value) ? "nb-NO" : value; }
        }

        public string GetMeta(string key)
        {
            string value;
            return _meta.TryGetValue(key, out value) ? value : null;
        }

        public void SetMeta(string key, string value)
        {
            if (value == null) _meta.Remove(key);
            else _meta[key] = value;
        }

        public string GetValue(string fieldId, IFieldIdentificator container)
        {
            string value;
            return _values.TryGetValue(Key(fieldId, container), out value) ? value : null;
        }

        public void SetValue(string fieldId, IFieldIdentificator container, string value)
        {
            _values[Key(fieldId, container)] = value;
        }

        /// <summary>Whether the field keeps its value (it was set by the server, e.g. from a login).</summary>
        public bool IsLocked(string fieldId, IFieldIdentificator container)
        {
            return _locked.Contains(Key(fieldId, container));
        }

        public void SetLocked(string fieldId, IFieldIdentificator container, bool locked)
        {
            if (locked) _locked.Add(Key(fieldId, container));
            else _locked.Remove(Key(fieldId, container));
        }

        /// <summary>
        /// The model as XML: &lt;data culture&gt; with &lt;meta key&gt; and &lt;value field container&gt; elements.
        /// </summary>
        /// <param name="includeMeta">Whether the meta values are included.</param>
        /// <param name="includeEmptyValues">Whether fields without a value are included.</param>
        /// <param name="includeLocks">Whether locked fields are marked (locked="true").</param>
        public XmlNode ExtractXml(bool includeMeta, bool includeEmptyValues, bool includeLocks)
        {
            var data = new XElement("data", new XAttribute("culture", _culture));
            if (includeMeta)
                foreach (var meta in _meta.OrderBy(m => m.Key))
                    data.Add(new XElement("meta", new XAttribute("key", meta.Key), meta.Value));
            foreach (var value in _values.OrderBy(v => v.Key, StringComparer.Ordinal))
            {
                if (string.IsNullOrEmpty(value.Value) && !includeEmptyValues) continue;
                var slash = value.Key.IndexOf('/');
                var e = new XElement("value", new XAttribute("field", value.Key.Substring(slash + 1)), value.Value ?? "");
                if (slash > 0) e.Add(new XAttribute("container", value.Key.Substring(0, slash)));
                if (includeLocks && _locked.Contains(value.Key)) e.Add(new XAttribute("locked", true));
                data.Add(e);
            }
            var document = new XmlDocument();
            using (var reader = data.CreateReader()) document.Load(reader);
            return document.DocumentElement;
        }

        /// <summary>A model with the values (and meta values and locks) of XML that ExtractXml gave.</summary>
        public static CoreModel FromXml(XElement data)
        {
            var model = new CoreModel { EffectiveUICulture = (string)data.Attribute("culture") };
            foreach (var meta in data.Elements("meta")) model.SetMeta((string)meta.Attribute("key"), meta.Value);
            foreach (var value in data.Elements("value"))
            {
                var container = (string)value.Attribute("container");
                var id = container == null ? null : new FieldIdentificator(container);
                model.SetValue((string)value.Attribute("field"), id, value.Value);
                if ((bool?)value.Attribute("locked") == true) model.SetLocked((string)value.Attribute("field"), id, true);
            }
            return model;
        }
    }
}
