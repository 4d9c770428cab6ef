/*
 * Checks one number field on a form: it passes when the field is empty or holds exactly 10, and
 * otherwise fails with ErrorMessage tied to that field.
 */
using eDocument.Controls;
using eDocument.Controls.Validators;
using eDocument.Integration.Validator;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace DRAVARIO.eDocument
{
    [Serializable]
    [Validator(Name = "Testvalidator")]
    public class TestValidator : Validator
    {
        [Editor(typeof(SelectField), typeof(UITypeEditor))]
        public NumberBox Field { get; set; }

        public string ErrorMessage { get; set; }

        public override ValidateResult Validate(IValidateRequest request)
        {
            // Empty input counts as valid, so this rule never makes the field required.
            if (Field.IsEmpty(request.Model, request.ContainerIdentificator))
                return this.Valid();

            if (Field.GetValue(request.Model, request.ContainerIdentificator) == 10)
                return this.Valid();

            return this.Invalid(ErrorMessage, Field);
        }
    }
}
