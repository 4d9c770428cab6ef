/*
 * Hands a single field, its optional container and the bag to PageComponent.RenderField, along
 * with a callback that renders a named view straight to the response writer.
 */
using Castle.MonoRail.Framework;
using eDocument.Controls;
using eDocument.Core.Model;
using eDocument.Viewer.Model.Context;

namespace Garnoto.Components
{
    [ViewComponentDetails("Field")]
    public class FieldComponent : ViewerComponent
    {
        [ViewComponentParam("field", Required = true)]
        public Field Field { get; set; }

        [ViewComponentParam("container", Required = false)]
        public IFieldIdentificator Container { get; set; }

        public override void Render()
        {
            PageComponent.RenderField(Field, Container, PropertyBag, ViewerContext, viewName => RenderView(viewName, Context.Writer));
        }
    }
}
