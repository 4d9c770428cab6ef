// Stand-in for the eDocument forms engine (eDocument.Viewer): prefill integrations, which read the
// form fields mapped to their inputs and write into the fields mapped to their outputs.
using System;
using System.Collections.Generic;
using System.Linq;
using eDocument.Controls;

namespace eDocument.Integration.Prefill
{
    /// <summary>Names a prefill in the designer's field list, with the object that edits it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomFieldAttribute : Attribute
    {
        public CustomFieldAttribute(string name, Type propertyGridObjectType)
        {
            Name = name;
            PropertyGridObjectType = propertyGridObjectType;
        }

        public string Name { get; private set; }

        public Type PropertyGridObjectType { get; private set; }
    }

    /// <summary>A form field mapped to an input member of a prefill.</summary>
    [Serializable]
    public class PrefillIntegrationInputField<T>
    {
        public T Member { get; set; }

        public InputField Field { get; set; }
    }

    /// <summary>A form field mapped to an output member of a prefill.</summary>
    [Serializable]
    public class PrefillIntegrationOutputField<T>
    {
        public T Member { get; set; }

        public InputField Field { get; set; }
    }

    /// <summary>What the engine needs of a prefill plug-in whatever its members: its fields and its trigger.</summary>
    public interface IPrefillFields
    {
        IEnumerable<InputField> Inputs { get; }

        IEnumerable<InputField> Outputs { get; }

        void Trigger(PrefillIntegrationContext context);
    }

    [Serializable]
    public abstract class MultipleInputPrefillIntegrationBase<TIn, TOut> : IPrefillFields
    {
        private List<PrefillIntegrationInputField<TIn>> _inputFields = new List<PrefillIntegrationInputField<TIn>>();
        private List<PrefillIntegrationOutputField<TOut>> _outputFields = new List<PrefillIntegrationOutputField<TOut>>();

        public List<PrefillIntegrationInputField<TIn>> InputFields
        {
            get { return _inputFields; }
            set { _inputFields = value; }
        }

        public List<PrefillIntegrationOutputField<TOut>> OutputFields
        {
            get { return _outputFields; }
            set { _outputFields = value; }
        }

        IEnumerable<InputField> IPrefillFields.Inputs
        {
            get { return InputFields.Select(f => f.Field).Where(f => f != null); }
        }

        IEnumerable<InputField> IPrefillFields.Outputs
        {
            get { return OutputFields.Select(f => f.Field).Where(f => f != null); }
        }

        /// <summary>Runs the prefill when its input changes.</summary>
        public abstract void Trigger(PrefillIntegrationContext context);

        /// <summary>The model value of the input field mapped to the member, null when none is mapped.</summary>
        protected string GetInputValue(TIn member, PrefillIntegrationContext context)
        {
            foreach (var input in InputFields)
                if (EqualityComparer<TIn>.Default.Equals(input.Member, member) && input.Field != null)
                    return input.Field.GetStringValue(context.Model, context.ContainerIdentificator);
            return null;
        }

        /// <summary>Writes the value into every output field mapped to the member.</summary>
        protected void SetOutputValue(TOut member, string value, PrefillIntegrationContext context)
        {
            foreach (var output in OutputFields)
                if (EqualityComparer<TOut>.Default.Equals(output.Member, member) && output.Field != null)
                    output.Field.SetStringValue(value, context.Model, context.ContainerIdentificator);
        }
    }
}
