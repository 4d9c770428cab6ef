// A short host for the two eDocument plug-ins: it does the forms engine's part for them (a form
// model with fields, a validation request, a prefill trigger) and prints what they give back.
using System;
using DRAVARIO.eDocument;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.Integration.Prefill;
using eDocument.Integration.Validator;
using FormatValuePrefill;

namespace PluginHost
{
    public static class Program
    {
        public static void Main()
        {
            // TestValidator on a number field.
            var model = new CoreModel();
            var number = new NumberBox { OuterGuid = "Antall", Caption = "Antall" };
            var validator = new TestValidator { Field = number, ErrorMessage = "Verdien må være 10" };
            foreach (var value in new[] { "10", "7", "" })
            {
                number.SetStringValue(value, model, null);
                var result = validator.Validate(new ValidateRequest(model, null));
                Console.WriteLine("TestValidator('{0}'): {1}", value,
                    result.IsValid ? "valid" : "invalid: " + result.ErrorMessage + " (field " + result.Field.OuterGuid + ")");
            }

            // FormatValuePrefill from one input field into two output fields.
            var input = new TextBox { OuterGuid = "Oppslag" };
            var first = new TextBox { OuterGuid = "Saksnummer" };
            var second = new TextBox { OuterGuid = "Referanse" };
            var prefill = new FormatValuePrefill.FormatValuePrefill { FormatString = "Saksnr: {0}" };
            prefill.InputFields.Add(new PrefillIntegrationInputField<PrefillInputData> { Member = PrefillInputData.Input, Field = input });
            prefill.OutputFields.Add(new PrefillIntegrationOutputField<PrefillOutputData> { Member = PrefillOutputData.Output, Field = first });
            prefill.OutputFields.Add(new PrefillIntegrationOutputField<PrefillOutputData> { Member = PrefillOutputData.Output, Field = second });
            input.SetStringValue("42", model, null);
            prefill.Trigger(new PrefillIntegrationContext { Model = model });
            Console.WriteLine("FormatValuePrefill Saksnummer: {0}", first.GetStringValue(model, null));
            Console.WriteLine("FormatValuePrefill Referanse: {0}", second.GetStringValue(model, null));
        }
    }
}
