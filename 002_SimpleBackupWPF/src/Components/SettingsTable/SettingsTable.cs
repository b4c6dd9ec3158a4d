/*
 * Frames whatever child content it receives inside a padded MudPaper with rounded corners,
 * stacking the content vertically with a MudStack.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace SimpleBackupWPF.Components.SettingsTable
{
    public class SettingsTable : ComponentBase
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Inject]
        private IStringLocalizer<SettingsTable> Localizer { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        [Parameter]
        public string Style { get; set; } = string.Empty;
        [Parameter]
        public string Class { get; set; } = string.Empty;

        /// <summary>
        /// The paper's class and style are fixed strings in this method: full width, five-unit
        /// padding and a seven-pixel corner radius.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Class", "mud-width-full pa-5");
            builder.AddComponentParameter(2, "Style", "border-radius: 7px;");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(4);
                // ChildContent is inserted as a single content node inside the stack.
                paper.AddAttribute(5, "ChildContent", (RenderFragment)(stack => stack.AddContent(6, ChildContent)));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
