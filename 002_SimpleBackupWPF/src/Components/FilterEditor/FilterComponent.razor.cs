/*
 * Holds the logic behind one filter category's editor. Toggling the category or removing an
 * extension changes the bound Filter directly, and then the same Filter object is passed to the
 * parent through OnFilterChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;

namespace SimpleBackupWPF.Components.FilterEditor;

public partial class FilterComponent : ComponentBase
{
    [Parameter] public EventCallback<Filter> OnFilterChanged { get; set; }
    [Inject] IStringLocalizer<SimpleBackupResources> Localizer { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }
    [Parameter] public string FilterCategoryName { get; set; } = string.Empty;
    /// <summary>
    /// The default icon is raw SVG path markup, used when the parent passes no Icon.
    /// </summary>
    [Parameter] public string Icon { get; set; } = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>";
    [Parameter] public Filter Filter { get; set; } = new();
    private bool _infoVisible = false;

    private void SetFilter()
    {
        // Each call flips the current state, so two calls in a row restore it.
        Filter.IsActive = !Filter.IsActive;
        OnFilterChanged.InvokeAsync(Filter);
    }

    private Task RemoveFilter(string fileExtension)
    {
        Filter.Filters.Remove(fileExtension);
        // The parent's handler is handed back to the caller, so its failure is not lost.
        return OnFilterChanged.InvokeAsync(Filter);
    }
}
