// Stand-in for the eDocument forms engine (eDocument.Viewer): the form model that holds the value
// of each field, per container (a page, a panel row or a grid row).
using System;
using System.Collections.Generic;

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
        /// <summary>The value the model holds for a field in a container, null when it holds none.</summary>
        string GetValue(string fieldId, IFieldIdentificator container);

        void SetValue(string fieldId, IFieldIdentificator container, string value);
    }

    /// <summary>The form model: the values of the fields, keyed by container and field.</summary>
    [Serializable]
    public class CoreModel : ICoreModel
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        private static string Key(string fieldId, IFieldIdentificator container)
        {
            return (container == null ? "" : container.OuterGuid) + "/" + fieldId;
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
    }
}
