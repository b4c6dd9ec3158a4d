/*
 * Renders one backup plan's dashboard row: the plan name and number of outstanding tasks on the
 * left, and on the right either an idle "last run" message or a progress percentage, the size
 * being processed, a progress bar and a cancel button. Running tasks come from
 * BackupBackgroundService.CurrentTasks, queued tasks from BackupTaskManager.GetBackupQueues and
 * completed counts from BackupBackgroundService.CompletedTasks, each filtered by the plan's Id.
 * BuildRenderTree reads these sources once per render and passes the results into the
 * RenderSummary and RenderStatus fragments. No figures are kept between renders, so every
 * re-render recomputes them from the services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Tasks;

namespace SimpleBackupWPF.Components
{
    public class BackupDashboardStatusComponent : ComponentBase
    {
        [Inject]
        private BackupBackgroundService BackupBackgroundService { get; set; }

        [Inject]
        private BackupTaskManager BackupTaskManager { get; set; }

        [Inject]
        private IStringLocalizer<SimpleBackupResources> Localizer { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        [Parameter, EditorRequired]
        public BackupPlan BackupPlan { get; set; } = new BackupPlan();

        /// <summary>
        /// Lays out a full-width row with a four-column summary, a thin vertical divider and an
        /// eight-column status area; all sequence numbers are fixed literals so Blazor's diffing
        /// can match frames across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Row", true);
            builder.AddComponentParameter(2, "AlignItems", AlignItems.End);
            builder.AddComponentParameter(3, "Class", "mud-width-full py-3");
            builder.AddComponentParameter(4, "Spacing", 5);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                // Copies the running tasks into a list once, so the count here and the status
                // checks in RenderStatus see the same set of tasks.
                var currentTasks = BackupBackgroundService.CurrentTasks.Values.ToList();
                var tasksCount = currentTasks.Count(x => x.BackupPlan.Id == BackupPlan.Id);
                // With no queue registered for this plan, the default pair's Value is null and the
                // null-coalescing falls back to an empty list, so the count and status logic still
                // work.
                var backupQueue = BackupTaskManager.GetBackupQueues.FirstOrDefault(x => x.Key == BackupPlan.Id).Value?.ToList() ??
                                  new List<IBackupTask>();
                // Outstanding work is queued plus running; for example, 2 queued and 1 running
                // gives 3, which is the large number shown in the summary.
                var backupTasksCount = backupQueue.Count + tasksCount;
                // When there is no entry for this plan, FirstOrDefault yields a default pair whose
                // int Value is 0, so progress is computed as if nothing had completed.
                var completedTasks = BackupBackgroundService.CompletedTasks.FirstOrDefault(x => x.Key == BackupPlan.Id).Value;

                var progress = CalculateValue(backupTasksCount, completedTasks);

                content.OpenComponent<MudItem>(6);
                content.AddComponentParameter(7, "xs", 4);
                content.AddAttribute(8, "ChildContent", RenderSummary(backupTasksCount));
                content.CloseComponent();

                content.OpenComponent<MudDivider>(9);
                content.AddComponentParameter(10, "Vertical", true);
                content.AddComponentParameter(11, "FlexItem", true);
                content.AddComponentParameter(12, "Style", "border-radius: 22px; width: 5px; border-width: 5px; border-color: white; opacity: 0.3");
                content.CloseComponent();

                content.OpenComponent<MudItem>(13);
                content.AddComponentParameter(14, "xs", 8);
                content.AddComponentParameter(15, "Class", "mud-width-full");
                content.AddAttribute(16, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudStack>(17);
                    item.AddComponentParameter(18, "Style", "justify-content: flex-end;");
                    item.AddAttribute(19, "ChildContent", RenderStatus(currentTasks, backupQueue, progress));
                    item.CloseComponent();
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Shows the plan name as an h3 clipped with an ellipsis, with the outstanding-task count
        /// as a large h1 number and the localized "Tasks" label beside it, aligned to the bottom.
        /// </summary>
        private RenderFragment RenderSummary(int backupTasksCount) => builder =>
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(2);
                stack.AddComponentParameter(3, "Style", "white-space: nowrap; text-overflow: ellipsis; overflow-x: hidden;");
                stack.AddComponentParameter(4, "Typo", Typo.h3);
                stack.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, BackupPlan.Name)));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(7);
                stack.AddComponentParameter(8, "Row", true);
                stack.AddComponentParameter(9, "Style", "align-items: flex-end; flex-wrap: wrap;");
                stack.AddAttribute(10, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudText>(11);
                    row.AddComponentParameter(12, "Typo", Typo.h1);
                    row.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, backupTasksCount)));
                    row.CloseComponent();

                    row.OpenComponent<MudText>(15);
                    row.AddComponentParameter(16, "Typo", Typo.h3);
                    row.AddComponentParameter(17, "Class", "mb-1");
                    row.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, Localizer["txt.Tasks"])));
                    row.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Chooses between the idle view and the active view from the same lists that
        /// BuildRenderTree used for the counts.
        /// </summary>
        private RenderFragment RenderStatus(List<IBackupTask> currentTasks, List<IBackupTask> backupQueue, double progress) => builder =>
        {
            // Idle only when nothing is queued and none of the running tasks belong to this plan.
            if (!backupQueue.Any() && currentTasks.All(x => x.BackupPlan.Id != BackupPlan.Id))
            {
                builder.OpenComponent<MudText>(0);
                builder.AddComponentParameter(1, "Align", Align.Center);
                builder.AddComponentParameter(2, "Typo", Typo.h4);
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(4, Localizer["lbl.LastRun"].ToString().Replace("{0}", BackupPlan.TimeStamp.ToString(CultureInfo.CurrentCulture)))));
                builder.CloseComponent();

                builder.OpenComponent<MudText>(5);
                builder.AddComponentParameter(6, "Align", Align.Center);
                builder.AddComponentParameter(7, "Typo", Typo.h4);
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, Localizer["lbl.WaitingForTasks"])));
                builder.CloseComponent();
                return;
            }

            // Adds the sizes of all queued tasks to those of this plan's running tasks, and
            // BytesToString turns the total into readable text.
            var processSize = backupQueue.Sum(x => x.GetTaskSize()) + currentTasks.Where(x => x.BackupPlan.Id == BackupPlan.Id).Sum(x => x.GetTaskSize());

            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.h4);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(13, progress);
                text.AddContent(14, "% | ");
                text.AddContent(15, BackupHelperFunctions.BytesToString(processSize));
                text.AddContent(16, " ");
                text.AddContent(17, Localizer["lbl.ProcessingSize"]);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(18);
            builder.AddComponentParameter(19, "Row", true);
            builder.AddComponentParameter(20, "AlignItems", AlignItems.Center);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudProgressLinear>(22);
                row.AddComponentParameter(23, "Color", Color.Info);
                // While the plan is InProgress the bar animates indeterminately instead of showing
                // the percentage.
                row.AddComponentParameter(24, "Indeterminate", BackupPlan.Status == BackupStatus.InProgress);
                row.AddComponentParameter(25, "Class", "mud-width-full");
                row.AddComponentParameter(26, "Style", "height: 30px");
                row.AddComponentParameter(27, "Value", progress);
                row.AddComponentParameter(28, "Rounded", true);
                row.AddComponentParameter(29, "Max", 100d);
                row.CloseComponent();

                row.OpenComponent<MudIconButton>(30);
                row.AddComponentParameter(31, "Style", "border-radius: 13px; color: white;");
                // Cancel is only enabled when tasks are queued and the plan is not InProgress; a
                // click calls StopBackupTasks for this plan's Id.
                row.AddComponentParameter(32, "Disabled", !backupQueue.Any() || BackupPlan.Status == BackupStatus.InProgress);
                row.AddComponentParameter(33, "Icon", Icons.Material.Filled.Cancel);
                row.AddComponentParameter(34, "Variant", Variant.Text);
                row.AddComponentParameter(35, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => BackupTaskManager.StopBackupTasks(BackupPlan.Id)));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// The first argument is the number of outstanding tasks; progress is the completed share
        /// of outstanding plus completed. For example, 3 outstanding and 1 completed gives total 4
        /// and 100 / 4 * (4 - 3) = 25.
        /// </summary>
        private double CalculateValue(int currentTasks, int completedTasks)
        {
            var totalTasks = currentTasks + completedTasks;
            double value = 0;

            // If both counts are 0, this guard skips the division and the result stays 0.
            if (totalTasks != 0)
            {
                value = 100.0 / totalTasks * (totalTasks - currentTasks);
            }

            // Rounds to two decimals, so 1 of 3 done shows as 33.33 rather than a long fraction.
            return Math.Round(value, 2);
        }

        /// <summary>
        /// Calls Cancel on each task in the queue while enumerating it, then returns an already
        /// completed Task because nothing here is awaited.
        /// </summary>
        private static Task CancelAllTasks(ConcurrentQueue<IBackupTask> backupQueue)
        {
            foreach (var backupTask in backupQueue)
                backupTask.Cancel();

            return Task.CompletedTask;
        }
    }
}
