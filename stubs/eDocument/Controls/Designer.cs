// Stand-in for the eDocument forms engine (eDocument.Viewer): the form designer's property panel and
// its field pickers. The designer itself is not part of this stand-in; these types let plug-ins
// declare how their properties are edited.
using System.Drawing.Design;

namespace eDocument.Controls
{
    /// <summary>Picks one field of the form.</summary>
    public class SelectField : UITypeEditor
    {
    }

    /// <summary>Maps form fields to the input members of a prefill.</summary>
    public class MultipleSourceFieldEditor<T> : UITypeEditor
    {
    }

    /// <summary>Maps form fields to the output members of a prefill.</summary>
    public class OutputFieldEditor<T> : UITypeEditor
    {
    }

    /// <summary>An object shown in the property panel in place of the integration it edits.</summary>
    public abstract class PropertyGridObjectBase<T>
    {
        public T PrefillIntegration { get; set; }
    }
}
