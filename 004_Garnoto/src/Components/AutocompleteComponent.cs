/*
 * A view component that gives its view one value: the autocomplete's "autocompleteId" metadata,
 * looked up against the viewer's core model and the optional container.
 */
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Services.Service;

using eDocument.Core;
using eDocument.Core.Model;
using eDocument.Controls.Calculation;
using Garnoto.Common;

namespace Garnoto.Components
{
    [ViewComponentDetails("Autocomplete")]
    public class AutocompleteComponent : ViewerComponent
    {
        [ViewComponentParam("autocomplete", Required = true)]
        public Autocomplete Autocomplete { get; set; }

        [ViewComponentParam("container", Required = false)]
        public IFieldIdentificator Container { get; set; }

        /// <summary>
        /// GetMeta's null result becomes an empty string, so autocompleteHiddenValue is never null
        /// in the view.
        /// </summary>
        public override void Render()
        {
            // Set component proerties
            PropertyBag["autocompleteHiddenValue"] = Autocomplete.GetMeta("autocompleteId", ViewerContext.CoreModel, Container) ?? "";
        }
    }
}
