/*
 * Renders one label/value row of a settings list. The row splits into two equal six-column halves,
 * with Text on the left and Value on the right in a muted color. An optional divider can follow
 * the row. Both Value and Text are required parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SimpleBackupWPF.Components.SettingsTable
{
    public class SettingTableItem : ComponentBase
    {
        [Parameter, EditorRequired]
        public required string Value { get; set; }

        [Parameter, EditorRequired]
        public required string Text { get; set; }

        [Parameter]
        public bool UseDivider { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        /// <summary>
        /// Sequence numbers 21 and 22 are reserved for the divider, so frames stay stable whether
        /// or not it renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudStack>(3);
                item.AddComponentParameter(4, "Row", true);
                item.AddAttribute(5, "ChildContent", (RenderFragment)(row =>
                {
                    // The label cell is a flex container with vertically centered items, so the
                    // label lines up with a value that may be taller.
                    row.OpenComponent<MudItem>(6);
                    row.AddComponentParameter(7, "xs", 6);
                    row.AddComponentParameter(8, "Class", "d-flex");
                    row.AddComponentParameter(9, "Style", "align-items: center;");
                    row.AddAttribute(10, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudText>(11);
                        cell.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Text)));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudItem>(14);
                    row.AddComponentParameter(15, "xs", 6);
                    row.AddAttribute(16, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudText>(17);
                        // Long values are clipped horizontally with an ellipsis instead of
                        // widening the row; the color comes from the --outgrayed-text CSS
                        // variable.
                        cell.AddComponentParameter(18, "Style", "color: var(--outgrayed-text); overflow-x: hidden; text-overflow: ellipsis;");
                        cell.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, Value)));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();

            // The divider is a sibling after the row item, so it only appears when UseDivider is
            // true, and it is false by default.
            if (UseDivider)
            {
                builder.OpenComponent<MudDivider>(21);
                builder.AddComponentParameter(22, "FlexItem", true);
                builder.CloseComponent();
            }
        }
    }
}
