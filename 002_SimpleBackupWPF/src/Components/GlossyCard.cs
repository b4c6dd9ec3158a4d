/*
 * Wraps caller-supplied content in an outlined, elevated MudPaper that fills its parent's height,
 * carries fade-in animation attributes and forwards clicks to the OnClick callback given by the
 * parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SimpleBackupWPF.Components
{
    public class GlossyCard : ComponentBase
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Parameter]
        public EventCallback OnClick { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The outer div takes full height so that the paper's mud-height-full class has a
            // definite height to fill.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "height: 100%");
            builder.OpenComponent<MudPaper>(2);
            builder.AddComponentParameter(3, "Elevation", 2);
            builder.AddComponentParameter(4, "data-aos", "fade-in");
            builder.AddComponentParameter(5, "data-aos-once", "true");
            builder.AddComponentParameter(6, "data-aos-duration", "800");
            builder.AddComponentParameter(7, "Class", "clickableCard glossyCard mud-height-full");
            builder.AddComponentParameter(8, "Outlined", true);
            // Wraps the parent's OnClick in a MouseEventArgs callback owned by this component, so
            // a click anywhere on the paper invokes it.
            builder.AddComponentParameter(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(paper =>
            {
                // The inner div adds padding and also stretches to full height, so short content
                // still fills the card.
                paper.OpenElement(11, "div");
                paper.AddAttribute(12, "class", "pa-4 mud-height-full");
                paper.AddContent(13, ChildContent);
                paper.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
