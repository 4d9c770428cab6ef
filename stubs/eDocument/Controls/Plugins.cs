// Stand-in for the eDocument forms engine (eDocument.Viewer): the fields of a form definition that
// hold a plug-in (a custom validator or a prefill integration), made from the plug-in's type name
// and set up from the definition's attributes and mappings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using eDocument.Controls.Validators;
using eDocument.Core.Model;
using eDocument.DOM;
using eDocument.Integration.Prefill;
using eDocument.Integration.Validator;

namespace eDocument.Controls
{
    /// <summary>
    /// A field that holds a plug-in: &lt;validator|prefill id type="Namespace.Type, Assembly" Property="value" ...&gt;.
    /// An attribute names a property of the plug-in; a property of a field type takes the name of a field.
    /// A prefill's &lt;input member field/&gt; and &lt;output member field/&gt; children map its members to fields.
    /// </summary>
    [Serializable]
    public abstract class PluginField : Field
    {
        private static readonly string[] FieldAttributes = { "id", "type", "name", "caption", "x", "y", "hidden" };

        public object Plugin { get; private set; }

        internal void Configure(XElement e, Document document)
        {
            var typeName = (string)e.Attribute("type");
            var type = Type.GetType(typeName, false) ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(typeName.Split(',')[0].Trim(), false)).FirstOrDefault(t => t != null);
            if (type == null) throw new InvalidDataException("The form names a plug-in type that cannot be loaded: " + typeName);
            Plugin = Activator.CreateInstance(type);
            foreach (var a in e.Attributes().Where(a => !FieldAttributes.Contains(a.Name.LocalName)))
            {
                var property = type.GetProperty(a.Name.LocalName);
                if (property == null) throw new InvalidDataException(type.Name + " has no property " + a.Name.LocalName);
                property.SetValue(Plugin, typeof(Field).IsAssignableFrom(property.PropertyType)
                    ? FieldNamed(document, a.Value)
                    : Convert.ChangeType(a.Value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture), null);
            }
            Map(e.Elements("input"), "InputFields", document);
            Map(e.Elements("output"), "OutputFields", document);
        }

        private void Map(IEnumerable<XElement> mappings, string listName, Document document)
        {
            foreach (var m in mappings)
            {
                var list = (IList)Plugin.GetType().GetProperty(listName).GetValue(Plugin, null);
                var itemType = list.GetType().GetGenericArguments()[0];
                var item = Activator.CreateInstance(itemType);
                var member = itemType.GetProperty("Member");
                member.SetValue(item, Enum.Parse(member.PropertyType, (string)m.Attribute("member")), null);
                itemType.GetProperty("Field").SetValue(item, FieldNamed(document, (string)m.Attribute("field")), null);
                list.Add(item);
            }
        }

        private static Field FieldNamed(Document document, string name)
        {
            var field = document.GetFirstFieldWithName(name);
            if (field == null) throw new InvalidDataException("A plug-in names a field the form does not have: " + name);
            return field;
        }
    }

    /// <summary>A custom validator of the form (an IValidator plug-in), run when its page is checked.</summary>
    [Serializable]
    public class ValidatorField : PluginField, IValidator
    {
        public ValidateResult Validate(IValidateRequest request)
        {
            return ((IValidator)Plugin).Validate(request);
        }
    }

    /// <summary>A prefill integration of the form: runs its plug-in when the values of its input fields change.</summary>
    [Serializable]
    public class PrefillField : PluginField, IExecutable, IPrefillIntegration
    {
        private IPrefillFields Prefill
        {
            get { return (IPrefillFields)Plugin; }
        }

        public List<InputField> Input
        {
            get { return Prefill.Inputs.ToList(); }
        }

        public List<Field> Output
        {
            get { return Prefill.Outputs.Cast<Field>().ToList(); }
        }

        /// <summary>The input values the prefill last ran with (joined by '|').</summary>
        public string GetStringValue(ICoreModel model, IFieldIdentificator container = null)
        {
            return model.GetValue(OuterGuid, container);
        }

        public void SetStringValue(string value, ICoreModel model, IFieldIdentificator container = null)
        {
            model.SetValue(OuterGuid, container, value);
        }

        public void Execute(IExecutionContext context, ICoreModel model)
        {
            Prefill.Trigger(new PrefillIntegrationContext
            {
                Model = model,
                SecurityLevel = context != null ? context.SecurityLevel : null,
                Container = context != null ? context.Container : null,
                Consumer = context != null ? context.Consumer : null
            });
        }

        public int? RequiredSecurityLevel
        {
            get { return null; }
        }

        public bool ValidateInput
        {
            get { return false; }
        }

        public bool IsInputValid(PrefillIntegrationContext context)
        {
            return true;
        }

        public bool IsInitialized(PrefillIntegrationContext context)
        {
            return context.Model.GetValue(OuterGuid + ".init", context.ContainerIdentificator) != null;
        }

        public void SetInititalized(PrefillIntegrationContext context)
        {
            context.Model.SetValue(OuterGuid + ".init", context.ContainerIdentificator, "1");
        }

        public void Init(PrefillIntegrationContext context)
        {
        }

        /// <summary>Nothing to show: the prefill writes into its output fields when it runs.</summary>
        public void Render(PrefillIntegrationContext context)
        {
        }
    }
}
