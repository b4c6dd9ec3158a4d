/*
 * Renders one backup plan as a card and connects its buttons to the plan services. BuildRenderTree
 * lays out the card and hands off to BuildHeader, BuildDetails and BuildActions. Those methods
 * read the Backup parameter on every render, so the status, activation state and log count shown
 * are whatever the plan holds at that moment. Click handlers are EventCallbacks bound to this
 * component, so the card renders again after each handler completes. An active plan shows only a
 * Deactivate button and a disabled Actions menu. An inactive plan shows Activate plus a menu for
 * restore, settings, logs and delete.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Tasks;
using SimpleBackupWPF.Dialogs;
using MudBlazor;

namespace SimpleBackupWPF.Components;

public class BackupComponent : ComponentBase
{
    /// <summary>
    /// SVG markup used as the Icon of the status MudIcon in the header. Its path uses fill
    /// currentColor, so the Color from GetColor decides how it is tinted.
    /// </summary>
    private const string StatusIcon =
        "<svg viewBox=\"0 0 48 48\" style=\"width:144;height:144\">\r\n  <path d=\"M36.5,6h-25C8.468,6,6,8.468,6,11.5v25c0,3.032,2.468,5.5,5.5,5.5h25c3.032,0,5.5-2.468,5.5-5.5v-25 C42,8.468,39.532,6,36.5,6z M27.5,31h-13c-0.828,0-1.5-0.672-1.5-1.5s0.672-1.5,1.5-1.5h13c0.828,0,1.5,0.672,1.5,1.5 S28.328,31,27.5,31z M33.5,25h-19c-0.828,0-1.5-0.672-1.5-1.5s0.672-1.5,1.5-1.5h19c0.828,0,1.5,0.672,1.5,1.5S34.328,25,33.5,25z M33.5,19h-19c-0.828,0-1.5-0.672-1.5-1.5s0.672-1.5,1.5-1.5h19c0.828,0,1.5,0.672,1.5,1.5S34.328,19,33.5,19z\" fill=\"currentColor\" />\r\n  \r\n</svg>";

    /// <summary>
    /// Toggled by the expander button in BuildDetails. It picks the icon from GetMoreInfoIcon and
    /// whether the button label reads more or less info. It starts false, so every new card shows
    /// the more-info state.
    /// </summary>
    private bool _moreInfo;

    /// <summary>
    /// The injector sets these services before the first render; the null! initialisers only
    /// silence nullable warnings.
    /// </summary>
    [Inject] private IStringLocalizer<SimpleBackupResources> Localizer { get; set; } = null!;
    [Inject] private BackupPlanLogManager BackupPlanLogManager { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private BackupEncryptionManager BackupEncryptionManager { get; set; } = null!;
    [Inject] private BackupPlanActivatorService ActivatorService { get; set; } = null!;
    [Inject] private BackupTaskManager BackupTaskManager { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private BackupBackgroundService BackupBackgroundService { get; set; } = null!;
    [Inject] private BackupPlanManager BackupPlanManager { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;


    /// <summary>
    /// The plan this card shows. Every render reads it afresh, and the handlers pass it, or its Id,
    /// to the services and dialogs.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required BackupPlan Backup { get; set; }

    /// <summary>
    /// Target of the log-messages menu item; it opens the same dialog as clicking the log count in
    /// the details.
    /// </summary>
    private async Task OpenPlanLogs()
    {
        await OpenBackupLogMessages();
    }

    /// <summary>
    /// Stops the plan at once if no queue for this plan has pending tasks. If tasks are pending, it
    /// first asks the user. On Yes, it cancels every task in the plan's queue, writes a warning log
    /// entry, and then stops the plan. The click handler awaits the returned task, so the card
    /// renders again once the stop is done and a failure reaches the renderer.
    /// </summary>
    private async Task DeactivateBackup()
    {
        // Keeps only queues whose key is this plan's id and that are not empty. The list is
        // therefore empty both when the plan has no queue and when its queue has nothing pending.
        var backupTasks = BackupTaskManager.GetBackupQueues.Where(x => x.Key == Backup.Id && !x.Value.IsEmpty)
            .ToList();

        if (!backupTasks.Any())
        {
            await ActivatorService.StopBackupPlan(Backup);
            return;
        }

        var result = await DialogService.ShowMessageBox(Localizer["Warning"],
            Localizer["This backup is currently doing stuff. Do you want to cancel it?"], Localizer["Yes"],
            cancelText: Localizer["No"]);

        // Both checks return unless the user pressed Yes, so dismissing the box leaves the plan
        // running and its tasks untouched.
        if (!result.HasValue) return;
        if (!result.Value) return;

        // Indexing by Backup.Id works here because the filter above found a non-empty entry under
        // that key.
        foreach (var task in BackupTaskManager.GetBackupQueues[Backup.Id])
        {
            task.Cancel();
        }

        // The warning entry is written under the plan's Id before the plan is stopped, so it lands
        // in this plan's log.
        await BackupPlanLogManager.AddLogMessage(
            new ErrorTextClass("Backup has been canceled!",
                "The backup and all its processes have been canceled!",
                ErrorTextType.Warning, LogBehaviour.RedundantCopy), Backup.Id);

        await ActivatorService.StopBackupPlan(Backup);
    }

    /// <summary>
    /// The plan is only started if the integrity check for its id passes. On failure nothing is
    /// started, and this method shows no message. Awaited by the click handler, as the stop is.
    /// </summary>
    private async Task ActivateBackup()
    {
        if (await ActivatorService.CheckBackupIntegrity(Backup.Id))
        {
            await ActivatorService.StartBackupPlan(Backup);
        }
    }

    /// <summary>
    /// Maps the status to the MudBlazor color of the header icon. Any status other than the four
    /// listed falls back to Default.
    /// </summary>
    private Color GetColor()
    {
        return Backup.Status switch
        {
            BackupStatus.Error => Color.Error,
            BackupStatus.Paused => Color.Warning,
            BackupStatus.InProgress => Color.Info,
            BackupStatus.Success => Color.Success,
            _ => Color.Default
        };
    }

    /// <summary>
    /// Builds the localized filter summary. Each filter's FilterType becomes a key
    /// title.{type}Files, and the looked-up texts are joined with a comma and space. For two
    /// filters of types A and B the result is the text for title.AFiles, then ", ", then the text
    /// for title.BFiles. Duplicate types appear twice, in list order. An empty filter list returns
    /// the lbl.NoFiltersSelected text instead.
    /// </summary>
    private string GetFilterText()
    {
        var list = Backup.Options.Filter.Select(x => x.FilterType).ToList();

        var text = new string[] { };

        // Aggregate appends one localized string per filter type, building a new array at each
        // step and keeping the filter list's order.
        text = list.Aggregate(text,
            (current, type) =>
                current.Append(Localizer[$"title.{type}Files"]).ToArray());

        if (!list.Any())
            return Localizer["lbl.NoFiltersSelected"];

        return string.Join(", ", text);
    }

    /// <summary>
    /// Opens the settings dialog and passes the plan under the name Backup, which the dialog reads
    /// as a parameter of that name. Escape and backdrop clicks do not close it, so it closes only
    /// through its close button or its own content.
    /// </summary>
    private async Task EditBackup()
    {
        var parameters = new DialogParameters { { "Backup", Backup }, };

        await DialogService.ShowAsync<BackupInfoDialog>("", parameters, new DialogOptions()
        {
            MaxWidth = MaxWidth.ExtraLarge, CloseButton = true, CloseOnEscapeKey = false, BackdropClick = false,
            FullWidth = true
        });
    }

    /// <summary>
    /// Opens the log dialog with the same parameter name and the same dialog options as the
    /// settings dialog.
    /// </summary>
    private async Task OpenBackupLogMessages()
    {
        var parameters = new DialogParameters { { "Backup", Backup }, };

        await DialogService.ShowAsync<BackupLogDialog>("", parameters, new DialogOptions()
        {
            MaxWidth = MaxWidth.ExtraLarge, CloseButton = true, CloseOnEscapeKey = false, BackdropClick = false,
            FullWidth = true
        });
    }

    /// <summary>
    /// Asks for confirmation and removes the plan by Id only when Yes is chosen. A null or false
    /// result from the message box leaves the plan in place.
    /// </summary>
    private async Task RemoveBackup()
    {
        var result = await DialogService.ShowMessageBox(Localizer["Delete"],
            Localizer["Are you sure you want to delete this backup? All saved files will also be deleted! Make sure to restore your backup before deleting!"],
            Localizer["Yes"],
            noText: Localizer["No"]);

        if (result is true) BackupPlanManager.RemoveBackupPlan(Backup.Id);
    }

    /// <summary>
    /// Returns one of two SVG path strings for the expander button's end icon, chosen by _moreInfo,
    /// so the icon switches on each click.
    /// </summary>
    private string GetMoreInfoIcon()
    {
        return _moreInfo
            ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>"
            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>";
    }

    /// <summary>
    /// Starts explorer.exe with the path as a single entry in ArgumentList, which handles quoting,
    /// so a path with spaces arrives whole. A null or empty path does nothing, and the started
    /// Process is not kept.
    /// </summary>
    private static void OpenInExplorer(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        var startInfo = new ProcessStartInfo("explorer.exe");
        startInfo.ArgumentList.Add(path);
        Process.Start(startInfo);
    }

    /// <summary>
    /// Lays out the card: a MudPaper holding a stack made of the header row, a divider, and a row
    /// that splits into details (xs 7) and actions (xs 5). The sequence numbers are literals so
    /// Blazor's diff can match frames across renders; keep them fixed when moving lines.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "mt-2 ashbutton");
        builder.AddComponentParameter(2, "Elevation", 3);
        builder.AddComponentParameter(3, "Style", "width: 100%; border-radius: 15px;");
        // The data-aos values are not MudPaper parameters, so MudPaper captures them as unmatched
        // attributes on its element.
        builder.AddComponentParameter(4, "data-aos", "fade-in");
        builder.AddComponentParameter(5, "data-aos-once", "true");
        builder.AddComponentParameter(6, "data-aos-offset", "-50");
        builder.AddComponentParameter(7, "data-aos-duration", "800");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(9);
            paper.AddComponentParameter(10, "Class", "mud-width-full ashbutton-inner pa-5");
            paper.AddAttribute(11, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudStack>(12);
                stack.AddComponentParameter(13, "Row", true);
                stack.AddComponentParameter(14, "Justify", Justify.Center);
                // Each section is a method group cast to RenderFragment, so it renders through its
                // own builder call with its own sequence numbers starting at zero.
                stack.AddAttribute(15, "ChildContent", (RenderFragment)BuildHeader);
                stack.CloseComponent();

                stack.OpenComponent<MudDivider>(16);
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(17);
                stack.AddComponentParameter(18, "Row", true);
                stack.AddComponentParameter(19, "Spacing", 15);
                stack.AddAttribute(20, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudItem>(21);
                    row.AddComponentParameter(22, "xs", 7);
                    row.AddAttribute(23, "ChildContent", (RenderFragment)BuildDetails);
                    row.CloseComponent();

                    row.OpenComponent<MudItem>(24);
                    row.AddComponentParameter(25, "xs", 5);
                    row.AddAttribute(26, "ChildContent", (RenderFragment)BuildActions);
                    row.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header row. The plan name fills the left half. The right half shows the localized status
    /// name followed by StatusIcon tinted by GetColor.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudText>(3);
            item.AddComponentParameter(4, "Align", Align.Left);
            item.AddComponentParameter(5, "Inline", true);
            item.AddComponentParameter(6, "Typo", Typo.h3);
            item.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, Backup.Name)));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(9);
        builder.AddComponentParameter(10, "xs", 6);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudStack>(12);
            item.AddComponentParameter(13, "Row", true);
            item.AddComponentParameter(14, "Justify", Justify.FlexEnd);
            item.AddComponentParameter(15, "Spacing", 2);
            item.AddAttribute(16, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(17);
                stack.AddComponentParameter(18, "Align", Align.Right);
                stack.AddComponentParameter(19, "Typo", Typo.h3);
                stack.AddAttribute(20, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(21, Localizer[Backup.Status.ToString()].Value)));
                stack.CloseComponent();

                stack.OpenComponent<MudIcon>(22);
                stack.AddComponentParameter(23, "Class", "ml-3");
                stack.AddComponentParameter(24, "Size", Size.Large);
                stack.AddComponentParameter(25, "Icon", StatusIcon);
                stack.AddComponentParameter(26, "Color", GetColor());
                stack.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Details column, stacked top to bottom: the filter summary, the log count, two path cards and
    /// the more-info toggle.
    /// </summary>
    private void BuildDetails(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Justify", Justify.Center);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Start);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudText>(5);
            stack.AddComponentParameter(6, "Typo", Typo.h5);
            stack.AddComponentParameter(7, "Align", Align.Left);
            stack.AddComponentParameter(8, "Class", "mb-1");
            stack.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(10, Localizer["lbl.Filter"].Value);
                text.AddContent(11, " ");
                text.OpenComponent<MudText>(12);
                text.AddComponentParameter(13, "Typo", Typo.h5);
                text.AddComponentParameter(14, "Inline", true);
                text.AddComponentParameter(15, "Style", "color: var(--outgrayed-text)");
                text.AddAttribute(16, "ChildContent", (RenderFragment)(inner => inner.AddContent(17, GetFilterText())));
                text.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(18);
            stack.AddComponentParameter(19, "Typo", Typo.h5);
            stack.AddComponentParameter(20, "Align", Align.Left);
            stack.AddComponentParameter(21, "Class", "mt-2 mb-1");
            stack.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(23, Localizer["lbl.LogMessages"].Value);
                text.AddContent(24, " ");
                text.OpenComponent<MudText>(25);
                text.AddComponentParameter(26, "Typo", Typo.h5);
                text.AddComponentParameter(27, "Style",
                    "color: var(--outgrayed-text); text-decoration: underline; cursor: pointer;");
                // Clicking the count opens the log dialog. The callback is bound to this
                // component, so the card renders again after the dialog call returns.
                text.AddComponentParameter(28, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OpenBackupLogMessages));
                text.AddComponentParameter(29, "Inline", true);
                // Shows how many entries ErrorMsgs holds at render time.
                text.AddAttribute(30, "ChildContent", (RenderFragment)(inner => inner.AddContent(31, Backup.ErrorMsgs.Count)));
                text.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenElement(32, "div");
            stack.AddAttribute(33, "class", "panel");
            // Each path card gets its own region sequence, 34 and 35, which lets BuildPathCard
            // reuse its internal numbers for both calls.
            BuildPathCard(stack, 34, Localizer["Folder to monitor"], Backup.PathToBackup,
                "overflow: hidden; text-overflow: ellipsis; color: var(--outgrayed-text)");
            BuildPathCard(stack, 35, Localizer["Backup Save Path"], Backup.PathToSave,
                "overflow: hidden; text-overflow: ellipsis; color: var(--outgrayed-text);");
            stack.CloseElement();

            stack.OpenComponent<MudButton>(36);
            // Flipping _moreInfo inside an EventCallback bound to this component triggers a
            // re-render, which updates the end icon and the label.
            stack.AddComponentParameter(37, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _moreInfo = !_moreInfo));
            stack.AddComponentParameter(38, "IconSize", Size.Small);
            stack.AddComponentParameter(39, "Style", "padding: 0 0");
            stack.AddComponentParameter(40, "Class", "mt-1 accordion");
            stack.AddComponentParameter(41, "EndIcon", GetMoreInfoIcon());
            stack.AddAttribute(42, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<MudText>(43);
                button.AddComponentParameter(44, "Typo", Typo.body2);
                button.AddComponentParameter(45, "Style", "color: var(--outgrayed-text)");
                button.AddAttribute(46, "ChildContent", (RenderFragment)(text =>
                {
                    // The two branches use different sequence numbers, 47 and 48, so the diff
                    // treats switching labels as replacing one text frame with another.
                    if (_moreInfo)
                        text.AddContent(47, Localizer["btn.LessInfo"].Value);
                    else
                        text.AddContent(48, Localizer["btn.MoreInfo"].Value);
                }));
                button.CloseComponent();
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a titled, outlined card showing a path; clicking the card opens that path in
    /// Explorer. Wrapping the output in a region at the caller's sequence keeps the internal
    /// numbers 0 to 20 separate for each call.
    /// </summary>
    private void BuildPathCard(RenderTreeBuilder builder, int sequence, string title, string path, string pathStyle)
    {
        builder.OpenRegion(sequence);

        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h5);
        builder.AddComponentParameter(2, "Align", Align.Left);
        builder.AddComponentParameter(3, "Class", "mt-2 mb-1");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, title)));
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(6);
        builder.AddComponentParameter(7, "Outlined", true);
        builder.AddComponentParameter(8, "Style", "padding: 5px;");
        builder.AddComponentParameter(9, "Class", "clickableCardBorder");
        builder.AddComponentParameter(10, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenInExplorer(path)));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudStack>(12);
            card.AddComponentParameter(13, "Spacing", 2);
            card.AddAttribute(14, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(15);
                stack.AddComponentParameter(16, "Typo", Typo.h5);
                stack.AddComponentParameter(17, "Align", Align.Left);
                stack.AddComponentParameter(18, "Style", pathStyle);
                stack.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, path)));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseRegion();
    }

    /// <summary>
    /// Action area. The tooltip around the Actions menu shows on hover only while the plan is
    /// active. That is the same condition that disables the menu, so the tooltip explains why the
    /// menu cannot be used.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "Justify", Justify.FlexEnd);
        builder.AddComponentParameter(4, "Row", true);
        builder.AddComponentParameter(5, "Style", "flex-wrap: wrap;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudTooltip>(7);
            stack.AddComponentParameter(8, "Text", Localizer["BackupComponent.Tooltip.DeactivateToTakeActions"].Value);
            stack.AddComponentParameter(9, "Arrow", true);
            stack.AddComponentParameter(10, "ShowOnHover", Backup.IsActivated);
            stack.AddComponentParameter(11, "ShowOnClick", false);
            stack.AddComponentParameter(12, "ShowOnFocus", false);
            stack.AddAttribute(13, "ChildContent", (RenderFragment)BuildActionMenu);
            stack.CloseComponent();

            // An active plan gets only the Deactivate button; the return skips the Activate button
            // below.
            if (Backup.IsActivated)
            {
                stack.OpenComponent<MudButton>(14);
                // While a run is in progress the button is disabled and shows an indeterminate
                // spinner in place of its label. Deactivation is therefore possible only when the
                // status is not InProgress.
                stack.AddComponentParameter(15, "Disabled", Backup.Status == BackupStatus.InProgress);
                stack.AddComponentParameter(16, "Variant", Variant.Filled);
                stack.AddComponentParameter(17, "Color", Color.Error);
                stack.AddComponentParameter(18, "Size", Size.Large);
                stack.AddComponentParameter(19, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, DeactivateBackup));
                stack.AddAttribute(20, "ChildContent", (RenderFragment)(button =>
                {
                    if (Backup.Status == BackupStatus.InProgress)
                    {
                        button.OpenComponent<MudProgressCircular>(21);
                        button.AddComponentParameter(22, "Indeterminate", true);
                        button.AddComponentParameter(23, "Size", Size.Small);
                        button.CloseComponent();
                        return;
                    }

                    BuildButtonText(button, 24, Localizer["Deactivate"]);
                }));
                stack.CloseComponent();
                return;
            }

            // Reached only when the plan is not activated.
            stack.OpenComponent<MudButton>(25);
            stack.AddComponentParameter(26, "Size", Size.Large);
            stack.AddComponentParameter(27, "IconSize", Size.Large);
            stack.AddComponentParameter(28, "Variant", Variant.Filled);
            stack.AddComponentParameter(29, "Color", Color.Primary);
            stack.AddComponentParameter(30, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ActivateBackup));
            stack.AddAttribute(31, "ChildContent", (RenderFragment)(button =>
                BuildButtonText(button, 32, Localizer["Activate"])));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Actions menu, opened by a left click on its outlined button. Both the menu and its button
    /// are disabled while the plan is active. The items lead to the restore page for this Id, the
    /// settings dialog, the log dialog and the delete prompt.
    /// </summary>
    private void BuildActionMenu(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudMenu>(0);
        builder.AddComponentParameter(1, "Size", Size.Large);
        builder.AddComponentParameter(2, "Disabled", Backup.IsActivated);
        builder.AddComponentParameter(3, "ActivationEvent", MouseEvent.LeftClick);
        builder.AddAttribute(4, "ActivatorContent", (RenderFragment)(activator =>
        {
            activator.OpenComponent<MudButton>(5);
            activator.AddComponentParameter(6, "Disabled", Backup.IsActivated);
            activator.AddComponentParameter(7, "Size", Size.Large);
            activator.AddComponentParameter(8, "IconSize", Size.Large);
            activator.AddComponentParameter(9, "Variant", Variant.Outlined);
            activator.AddComponentParameter(10, "StartIcon",
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>");
            activator.AddAttribute(11, "ChildContent", (RenderFragment)(button =>
                BuildButtonText(button, 12, Localizer["btn.Actions"])));
            activator.CloseComponent();
        }));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(menu =>
        {
            BuildMenuItem(menu, 14,
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z\"/>",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => NavigationManager.NavigateTo($"/restore/{Backup.Id}")),
                Localizer["Restore"]);

            BuildMenuItem(menu, 15,
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>",
                EventCallback.Factory.Create<MouseEventArgs>(this, EditBackup),
                Localizer["Backup Settings"]);

            BuildMenuItem(menu, 16,
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenPlanLogs),
                Localizer["lbl.LogMessages.DropDown"]);

            BuildMenuItem(menu, 17,
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zm2.46-7.12l1.41-1.41L12 12.59l2.12-2.12 1.41 1.41L13.41 14l2.12 2.12-1.41 1.41L12 15.41l-2.12 2.12-1.41-1.41L10.59 14l-2.13-2.12zM15.5 4l-1-1h-5l-1 1H5v2h14V4z\"/>",
                EventCallback.Factory.Create<MouseEventArgs>(this, RemoveBackup),
                Localizer["Delete"]);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one MudMenuItem with an SVG icon, a click callback and text, all inside a region.
    /// Callers pass one sequence per item, and the internal numbers 0 to 4 can repeat across items.
    /// </summary>
    private static void BuildMenuItem(RenderTreeBuilder builder, int sequence, string icon,
        EventCallback<MouseEventArgs> onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudMenuItem>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item => item.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a button label as an h5 MudText at 18px, inside a region at the caller's sequence.
    /// The Deactivate, Activate and Actions buttons all use it.
    /// </summary>
    private static void BuildButtonText(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h5);
        builder.AddComponentParameter(2, "Style", "font-size: 18px;");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
