/*
 * Dashboard page that, after its first render, waits for the backup plan manager to finish
 * initializing and then counts all plans, activated plans, and plans in error or warning status.
 * The loading flag stays set until these counts are taken. Then the page asks for a re-render.
 * When plans exist, it also subscribes to the manager's PropertyChanged event so later changes
 * re-render the page. Dispose removes that subscription.
 */
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using MudBlazor;

namespace SimpleBackupWPF.Pages.Index;

public partial class Index : ComponentBase, IDisposable
{
    [Inject] private BackupPlanActivatorService ActivatorService                           { get; set; } = default!;
    [Inject] private IOptions<BackupLiteSettings> BackupLiteSettings                       { get; set; } = default!;
    [Inject] private IStringLocalizer<SimpleBackupResources> Localizer                     { get; set; } = default!;
    [Inject] private BackupPlanManager BackupPlanManager                                   { get; set; } = default!;
    [Inject] private NavigationManager NavManager                                          { get; set; } = default!;
    [Inject] private ISnackbar Snackbar                                                    { get; set; } = default!;

    private const string customSvg = "<svg viewBox=\"0 0 48 48\" style=\"width:144;height:144\">\r\n  <path d=\"M36.5,6h-25C8.468,6,6,8.468,6,11.5v25c0,3.032,2.468,5.5,5.5,5.5h25c3.032,0,5.5-2.468,5.5-5.5v-25 C42,8.468,39.532,6,36.5,6z M27.5,31h-13c-0.828,0-1.5-0.672-1.5-1.5s0.672-1.5,1.5-1.5h13c0.828,0,1.5,0.672,1.5,1.5 S28.328,31,27.5,31z M33.5,25h-19c-0.828,0-1.5-0.672-1.5-1.5s0.672-1.5,1.5-1.5h19c0.828,0,1.5,0.672,1.5,1.5S34.328,25,33.5,25z M33.5,19h-19c-0.828,0-1.5-0.672-1.5-1.5s0.672-1.5,1.5-1.5h19c0.828,0,1.5,0.672,1.5,1.5S34.328,19,33.5,19z\" fill=\"currentColor\" />\r\n  \r\n</svg>";

    private const string arrowUpSvg = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,20c-4.41,0-8-3.59-8-8s3.59-8,8-8s8,3.59,8,8S16.41,20,12,20 M12,22c5.52,0,10-4.48,10-10c0-5.52-4.48-10-10-10 C6.48,2,2,6.48,2,12C2,17.52,6.48,22,12,22L12,22z M11,12l0,4h2l0-4h3l-4-4l-4,4H11z\"/></g>";

    private int                                     _totalBackups;
    private int                                     _activeBackups;
    private int                                     _failedBackups;
    /// <summary>
    /// Starts true so the first render shows the loading state until the counts exist.
    /// </summary>
    private bool                                    _loading = true;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Polls every 250 ms, so plans are read only after InitFinished becomes true.
            while (!BackupPlanManager.InitFinished)
            {
                await Task.Delay(250);
            }

            // Materialized once so that Any and both Count passes run over the same list.
            var backupsPlans = BackupPlanManager.GetBackupPlans().ToList();

            if (backupsPlans.Any())
            {
                _totalBackups  = backupsPlans.Count;
                _activeBackups = backupsPlans.Count(b => b.IsActivated);
                // Warning counts as failed alongside Error, so plans with Error, Warning and
                // another status give 2.
                _failedBackups = backupsPlans.Count(b => b.Status is BackupStatus.Error or BackupStatus.Warning);
                
                BackupPlanManager.PropertyChanged += BackupPlanManagerOnPropertyChanged;
            }
            
            _loading = false;
            // OnAfterRenderAsync does not re-render by itself, so without this call the page would
            // keep showing the loading state.
            StateHasChanged();
        }
    }

    private async void BackupPlanManagerOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // InvokeAsync runs the re-render on the component's dispatcher, because the event may be
        // raised on another thread.
        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // If no plans existed, the handler was never added, and removing it does nothing.
        BackupPlanManager.PropertyChanged -= BackupPlanManagerOnPropertyChanged;
    }
}
