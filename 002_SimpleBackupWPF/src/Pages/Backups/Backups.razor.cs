/*
 * Shows the plan cards from BackupPlanManager, narrowed by the Filter parameter. The first render
 * waits until the manager has loaded its plans, then subscribes to PropertyChanged and clears
 * _loading. After that, each change re-renders the page through the component's dispatcher.
 * Dispose removes the subscription so the manager no longer calls into a disposed page.
 */
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace SimpleBackupWPF.Pages.Backups;

public partial class Backups : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SimpleBackupResources> Localizer                     { get; set; } = default!;
    [Inject] private BackupPlanManager BackupPlanManager                                   { get; set; } = default!;

    /// <summary>
    /// A <see cref="PlanFilter"/> name; FailedBackups shows only the plans in Error or Warning.
    /// </summary>
    [Parameter] public string? Filter { get; set; }

    /// <summary>
    /// Stays true until the first render's wait for loaded plans has ended.
    /// </summary>
    private bool                                    _loading = true;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Waits for the plans as the dashboard does.
            while (!BackupPlanManager.InitFinished)
            {
                // Polls every 250 ms with no time limit.
                await Task.Delay(250);
            }

            // Activation, status changes and removal all raise PropertyChanged.
            BackupPlanManager.PropertyChanged += BackupPlanManagerOnPropertyChanged;
            _loading = false;
            StateHasChanged();
        }
    }

    private List<BackupPlan> GetShownPlans()
    {
        var plans = BackupPlanManager.GetBackupPlans().ToList();
        // A null, unknown or AllBackups value falls through to every plan. Only the exact name
        // FailedBackups narrows the list, because this TryParse overload matches case-sensitively.
        if (Enum.TryParse<PlanFilter>(Filter, out var filter) && filter == PlanFilter.FailedBackups)
        {
            return plans.Where(b => b.Status is BackupStatus.Error or BackupStatus.Warning).ToList();
        }

        return plans;
    }

    /// <summary>
    /// It is async void because it is an event handler. InvokeAsync moves StateHasChanged onto the
    /// renderer's dispatcher, since the event may be raised on another thread.
    /// </summary>
    private async void BackupPlanManagerOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        BackupPlanManager.PropertyChanged -= BackupPlanManagerOnPropertyChanged;
    }
}
