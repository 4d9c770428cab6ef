/*
 * Prefill step that reads the input field's value and writes it to the output field, inserted into
 * the configured format string.
 */
using System;
using eDocument.Controls;
using eDocument.Integration.Prefill;

namespace FormatValuePrefill
{
    [Serializable]
    [CustomField("FormatValue", typeof(MultipleInputPropertyGridObject))]
    public class FormatValuePrefill : MultipleInputPrefillIntegrationBase<PrefillInputData, PrefillOutputData>
    {

        private string m_formatString;
        public string FormatString
        {
            get { return m_formatString; }
            set { m_formatString = value; }
        }

        public override void Trigger(PrefillIntegrationContext context)
        {
            string input = GetInputValue(PrefillInputData.Input, context);

            // Example: FormatString "Nr: {0}" with input "42" yields "Nr: 42"; a null FormatString
            // or a {1} placeholder makes string.Format throw.
            SetOutputValue(PrefillOutputData.Output, string.Format(FormatString, input), context);
        }
    }
}
