/*
 * Property grid wrapper that exposes a FormatValuePrefill's input fields, output fields and format
 * string for editing. Each property reads and writes straight through to the wrapped
 * PrefillIntegration, so this object holds no state of its own.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using eDocument.Controls;
using eDocument.Integration.Prefill;

namespace FormatValuePrefill
{
    public class MultipleInputPropertyGridObject : PropertyGridObjectBase<FormatValuePrefill>
    {
        /// <summary>
        /// Input fields are picked with a multiple-source editor typed to PrefillInputData, whose
        /// only member is Input.
        /// </summary>
        [Category("Preutfylling")]
        [Description("Feltet som utløser preutfylling av data (i.e. oppslagsfeltet).")]
        [Editor(typeof(MultipleSourceFieldEditor<PrefillInputData>), typeof(UITypeEditor))]
        public List<PrefillIntegrationInputField<PrefillInputData>> InputFields
        {
            get { return this.PrefillIntegration.InputFields; }
            set { this.PrefillIntegration.InputFields = value; }
        }

        [Category("Preutfylling")]
        [Description("Angir hvilke felter som skal preutfylles og med hvilke data")]
        [Editor(typeof(OutputFieldEditor<PrefillOutputData>), typeof(UITypeEditor))]
        public List<PrefillIntegrationOutputField<PrefillOutputData>> OutputFields
        {
            get { return this.PrefillIntegration.OutputFields; }
            set { this.PrefillIntegration.OutputFields = value; }
        }

        /// <summary>
        /// This property has no category, description or editor attributes, so the grid shows it
        /// with default settings.
        /// </summary>
        public string FormatString
        {
            get { return this.PrefillIntegration.FormatString; }
            set { this.PrefillIntegration.FormatString = value; }
        }
    }
}
