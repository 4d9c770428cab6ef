/*
 * Unit tests for two form plugins, run against an in-memory CoreModel with no portal.
 * TestValidator is shown to pass only the value 10, or an empty field, and to report failures
 * against its field. FormatValuePrefill fills every output field with its format string applied to
 * the input field's value. MultipleInputPropertyGridObject is shown to edit the prefill it wraps
 * rather than keep its own copies. Field values are stored per container (FieldIdentificator), so
 * one field object can hold a different value in each row.
 */
using DRAVARIO.eDocument;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.Integration.Prefill;
using eDocument.Integration.Validator;
using FormatValuePrefill;
using Xunit;

namespace Enterprise.Tests.Plugins
{
    public class TestValidatorTests
    {
        /// <summary>
        /// Builds a fresh model, stores the value in a NumberBox under the given container (null
        /// means none), and validates with a request for that same container, so the validator
        /// reads back exactly the value set here.
        /// </summary>
        private static ValidateResult Validate(string value, IFieldIdentificator container = null)
        {
            var model = new CoreModel();
            var field = new NumberBox { OuterGuid = "Antall" };
            field.SetStringValue(value, model, container);
            var validator = new TestValidator { Field = field, ErrorMessage = "Må være 10" };
            return validator.Validate(new ValidateRequest(model, container));
        }

        [Fact]
        public void OnlyTenPassesAndAnotherNumberFailsOnTheField()
        {
            Assert.True(Validate("10").IsValid);
            var result = Validate("7");
            Assert.False(result.IsValid);
            Assert.Equal("Må være 10", result.ErrorMessage);
            // A failing result points back at the field it came from, matched here by OuterGuid.
            Assert.Equal("Antall", result.Field.OuterGuid);
        }

        [Fact]
        public void EmptyFieldPasses()
        {
            // Both the empty string and null count as an empty field, and an empty field passes.
            Assert.True(Validate("").IsValid);
            Assert.True(Validate(null).IsValid);
        }

        [Fact]
        public void ReadsTheValueOfTheRequestsContainer()
        {
            var model = new CoreModel();
            var field = new NumberBox { OuterGuid = "Antall" };
            // One field holds two values under two containers. The request's container picks the
            // value that is checked: "10" in rad1 passes, and "3" in rad2 fails.
            field.SetStringValue("10", model, new FieldIdentificator("rad1"));
            field.SetStringValue("3", model, new FieldIdentificator("rad2"));
            var validator = new TestValidator { Field = field };
            Assert.True(validator.Validate(new ValidateRequest(model, new FieldIdentificator("rad1"))).IsValid);
            Assert.False(validator.Validate(new ValidateRequest(model, new FieldIdentificator("rad2"))).IsValid);
        }
    }

    public class FormatValuePrefillTests
    {
        [Fact]
        public void EveryOutputFieldGetsTheFormattedInput()
        {
            var model = new CoreModel();
            var input = new TextBox { OuterGuid = "in" };
            var outputs = new[] { new TextBox { OuterGuid = "out1" }, new TextBox { OuterGuid = "out2" } };
            // {0} is the composite-format slot for the input value, so "42" becomes "Saksnr: 42".
            var prefill = new FormatValuePrefill.FormatValuePrefill { FormatString = "Saksnr: {0}" };
            prefill.InputFields.Add(new PrefillIntegrationInputField<PrefillInputData> { Member = PrefillInputData.Input, Field = input });
            foreach (var output in outputs)
                prefill.OutputFields.Add(new PrefillIntegrationOutputField<PrefillOutputData> { Member = PrefillOutputData.Output, Field = output });
            // The input must already hold its value in the model when Trigger runs, because
            // Trigger reads it from the model passed in the context.
            input.SetStringValue("42", model, null);

            prefill.Trigger(new PrefillIntegrationContext { Model = model });

            foreach (var output in outputs)
                Assert.Equal("Saksnr: 42", output.GetStringValue(model, null));
        }

        [Fact]
        public void PropertyPanelObjectEditsThePrefillItWraps()
        {
            var prefill = new FormatValuePrefill.FormatValuePrefill();
            var panel = new MultipleInputPropertyGridObject { PrefillIntegration = prefill };
            panel.FormatString = "Ref {0}";
            // Adding to the panel's list lands in the prefill's list, so the panel's getter hands
            // out the prefill's own collection.
            panel.InputFields.Add(new PrefillIntegrationInputField<PrefillInputData> { Member = PrefillInputData.Input });
            panel.OutputFields = new System.Collections.Generic.List<PrefillIntegrationOutputField<PrefillOutputData>>();

            Assert.Equal("Ref {0}", prefill.FormatString);
            Assert.Single(prefill.InputFields);
            // Assert.Same shows the assigned list instance itself is stored on the prefill, not a
            // copy of it.
            Assert.Same(panel.OutputFields, prefill.OutputFields);
        }
    }
}
