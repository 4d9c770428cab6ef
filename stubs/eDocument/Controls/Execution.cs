// Stand-in for the eDocument forms engine (eDocument.Viewer): what runs while a form is filled
// in (executables such as prefills, and the context they run in) and the consumer's subscription
// to a template (option filters, read-more links, signing).
using System;
using System.Collections.Generic;
using System.Linq;
using eDocument.Core.Model;

namespace eDocument.Controls
{
    /// <summary>What executables run with: the user's security level, the container and the consumer.</summary>
    public interface IExecutionContext
    {
        int? SecurityLevel { get; set; }

        object Container { get; }

        object Consumer { get; }

        SubscriptionContext Subscription { get; }
    }

    /// <summary>A field that does work (a lookup, say) from its input fields into its output fields.</summary>
    public interface IExecutable
    {
        List<InputField> Input { get; }

        List<Field> Output { get; }

        string GetStringValue(ICoreModel model, IFieldIdentificator container = null);

        void SetStringValue(string value, ICoreModel model, IFieldIdentificator container = null);

        void Execute(IExecutionContext context, ICoreModel model);
    }

    public interface IPrefillIntegration
    {
        int? RequiredSecurityLevel { get; }

        bool ValidateInput { get; }

        bool IsInputValid(PrefillIntegrationContext context);

        bool IsInitialized(PrefillIntegrationContext context);

        void SetInititalized(PrefillIntegrationContext context);

        void Init(PrefillIntegrationContext context);

        void Render(PrefillIntegrationContext context);
    }

    /// <summary>What a prefill works on: the model and the container of the field that triggered it.</summary>
    public class PrefillIntegrationContext
    {
        public ICoreModel Model { get; set; }

        public IFieldIdentificator ContainerIdentificator { get; set; }

        public int? SecurityLevel { get; set; }

        public object Container { get; set; }

        public object Consumer { get; set; }
    }

    [Serializable]
    public class SubscriptionReadMoreItem
    {
        public string HrefTarget { get; set; }

        public string Url { get; set; }

        public string Caption { get; set; }
    }

    /// <summary>The options a consumer allows in choice fields, by field name; a field not listed offers all its options.</summary>
    [Serializable]
    public class SubscriptionValues
    {
        private readonly Dictionary<string, List<string>> _allowed = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public void Allow(string fieldName, IEnumerable<string> optionNames)
        {
            _allowed[fieldName] = optionNames.ToList();
        }

        public IFieldOption GetOption(MultipleChoiceControl field, string value)
        {
            var option = field.Options.GetWithName(value);
            List<string> allowed;
            if (option == null || !_allowed.TryGetValue(field.Name ?? field.OuterGuid, out allowed)) return option;
            return allowed.Contains(option.Name) ? option : null;
        }

        /// <summary>The allowed options of the field, null when the subscription does not limit it.</summary>
        public IFieldOption[] GetOptions(MultipleChoiceControl field, ICoreModel model, IFieldIdentificator container)
        {
            List<string> allowed;
            if (!_allowed.TryGetValue(field.Name ?? field.OuterGuid, out allowed)) return null;
            return field.Options.Where(o => allowed.Contains(o.Name)).Cast<IFieldOption>().ToArray();
        }
    }

    /// <summary>A consumer's settings for one template.</summary>
    [Serializable]
    public class SubscriptionContext
    {
        private SubscriptionValues _values = new SubscriptionValues();
        private List<SubscriptionReadMoreItem> _readMoreItems = new List<SubscriptionReadMoreItem>();

        public SubscriptionValues Values
        {
            get { return _values; }
            set { _values = value; }
        }

        public List<SubscriptionReadMoreItem> ReadMoreItems
        {
            get { return _readMoreItems; }
            set { _readMoreItems = value; }
        }

        /// <summary>Whether the form is signed before it is submitted.</summary>
        public bool DifiSign { get; set; }
    }
}
