// Stand-in for the eDocument forms engine (eDocument.Viewer): custom validators that a form
// definition names, and the request the engine runs them with.
using System;
using eDocument.Controls;
using eDocument.Core.Model;

namespace eDocument.Integration.Validator
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ValidatorAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public interface IValidateRequest
    {
        ICoreModel Model { get; }

        IFieldIdentificator ContainerIdentificator { get; }
    }

    public class ValidateRequest : IValidateRequest
    {
        public ValidateRequest(ICoreModel model, IFieldIdentificator containerIdentificator)
        {
            Model = model;
            ContainerIdentificator = containerIdentificator;
        }

        public ICoreModel Model { get; private set; }

        public IFieldIdentificator ContainerIdentificator { get; private set; }
    }
}

namespace eDocument.Controls.Validators
{
    using eDocument.Integration.Validator;

    /// <summary>A field of the form that checks other fields rather than holding a value.</summary>
    public interface IValidator
    {
        ValidateResult Validate(IValidateRequest request);
    }

    [Serializable]
    public abstract class Validator : IValidator
    {
        public abstract ValidateResult Validate(IValidateRequest request);

        protected ValidateResult Valid()
        {
            return new ValidateResult { IsValid = true };
        }

        /// <summary>A failed validation whose message is shown on the given field.</summary>
        protected ValidateResult Invalid(string message, Field field)
        {
            return new ValidateResult { IsValid = false, ErrorMessage = message, Field = field };
        }
    }
}
