/*
 * Drives the plan card through bUnit-rendered components backed by a real TestHost. Each test
 * writes or starts plans, then clicks buttons, menu items and dialog buttons by their text. It
 * then waits for the plan state, the archive, the log or backup.json to change. The shared
 * DataFolderCollection keeps these tests from running in parallel with the other classes in that
 * collection.
 */
using Bunit;
using MudBlazor;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Components;
using SimpleBackupWPF.Pages.Backups;
using Xunit;

namespace SimpleBackupWPF.Tests;

/// <summary>
/// The plan cards of the backups list, driven by clicks as a user does.
/// </summary>
[Collection(nameof(DataFolderCollection))]
public class BackupCardTests
{
    [Fact]
    public async Task Activate_WritesFullArchiveHonouringFilters()
    {
        await using var host = new TestHost();
        // With a Custom filter of *.txt active, only a.txt may reach the archive; the .jpg and
        // .tmp files both fail the pattern.
        var plan = host.NewPlan(options: new BackupPlanOptions
        {
            Filter = [new Filter { FilterType = FilterType.Custom, Filters = ["*.txt"], IsActive = true }]
        });
        File.WriteAllText(Path.Combine(plan.PathToBackup, "a.txt"), "a");
        File.WriteAllText(Path.Combine(plan.PathToBackup, "skipped.jpg"), "b");
        File.WriteAllText(Path.Combine(plan.PathToBackup, "temp.tmp"), "c");
        host.WritePlans(plan);
        var manager = await host.Start();
        var page = host.Render<Backups>();

        // The card's Activate button starts the plan. The archive is checked only after the plan
        // reaches Working, which follows its initial full write.
        page.ClickText("button", "Activate");

        var loaded = manager.GetBackupPlan(plan.Id);
        await TestHost.WaitFor(() => loaded.Status == BackupStatus.Working);
        Assert.True(loaded.IsActivated);
        Assert.Equal(["a.txt"], TestHost.EntryNames(TestHost.ArchivePath(plan)));
    }

    [Fact]
    public async Task Deactivate_WithNoQueuedTasks_StopsAtOnceWithStopMessage()
    {
        await using var host = new TestHost();
        var loaded = await host.StartAndSync(host.NewPlan("Photos"));
        var page = host.Render<Backups>();

        // With an empty queue the stop needs no confirmation dialog. It ends in Idle, with a
        // snackbar naming the plan.
        page.ClickText("button", "Deactivate");

        await TestHost.WaitFor(() => !loaded.IsActivated);
        Assert.Equal(BackupStatus.Idle, loaded.Status);
        Assert.Contains("Backup Photos stopped.", host.Get<ISnackbar>().ShownSnackbars.Select(x => x.Message));
    }

    [Fact]
    public async Task Deactivate_WithQueuedTask_AsksThenCancelsLogsAndShowsActivate()
    {
        await using var host = new TestHost();
        var loaded = await host.StartAndSync(host.NewPlan("Photos"));
        // A held file keeps its task waiting in the plan's queue.
        using var held = new FileStream(Path.Combine(loaded.PathToBackup, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None);
        // Waits until the held file's change is queued, so the Deactivate below meets a pending
        // task.
        await TestHost.WaitFor(() => host.Get<BackupTaskManager>().HasTasks);
        var card = host.Render<BackupComponent>(p => p.Add(x => x.Backup, loaded));

        card.ClickText("button", "Deactivate");
        // A pending task makes Deactivate ask first; answering Yes cancels the queued work.
        host.Dialogs.ClickText("button", "Yes");

        card.WaitForAssertion(() => Assert.Contains(card.FindAll("button"), x => x.TextContent.Trim() == "Activate"));
        Assert.False(loaded.IsActivated);
        // The cancellation is recorded in the plan's log, not only shown on the card.
        Assert.Contains(loaded.ErrorMsgs, x => x.GetTitle() == "Backup has been canceled!");
    }

    [Fact]
    public async Task EditDialog_SavesNewName()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan("Old name");
        host.WritePlans(plan);
        var manager = await host.Start();
        var page = host.Render<Backups>();

        // The Actions menu opens a popover, and Backup Settings in it opens the edit dialog whose
        // first input holds the name.
        page.ClickText(".mud-menu-activator button", "Actions");
        host.Popovers.ClickText(".mud-list-item", "Backup Settings");
        host.Dialogs.WaitForAssertion(() => host.Dialogs.Find("input").Input("New name"));
        host.Dialogs.ClickText("button", "Save");

        // The rename is checked in memory first, then in backup.json, which is written afterwards.
        await TestHost.WaitFor(() => manager.GetBackupPlan(plan.Id).Name == "New name");
        await TestHost.WaitFor(() => File.ReadAllText(host.BackupFile).Contains("New name"));
    }

    [Fact]
    public async Task LogDialog_ListsPlanEntries()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        host.WritePlans(plan);
        await host.Start();
        // One log entry is added directly through the log manager before the page renders.
        await host.Get<BackupPlanLogManager>().AddLogMessage(
            new ErrorTextClass("Disk full", "No space left", ErrorTextType.Error), plan.Id);
        var page = host.Render<Backups>();

        // The h5 shows the plan's log count, 1 here, and clicking it opens the log dialog with its
        // table.
        page.ClickText("h5", "1");

        host.Dialogs.WaitForAssertion(() => Assert.Contains("Disk full", host.Dialogs.Find("tbody").TextContent));
    }

    [Fact]
    public async Task Delete_AfterYes_RemovesPlanAndArchives()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        host.WritePlans(plan);
        var manager = await host.Start();
        var archive = TestHost.ArchivePath(plan);
        var older = Path.Combine(plan.PathToSave, "older.zip");
        File.WriteAllText(archive, "zip");
        File.WriteAllText(older, "zip");
        // Listing the older archive in LatestBackups is what makes the deletion remove that file
        // too.
        manager.GetBackupPlan(plan.Id).LatestBackups.Add(older);
        var page = host.Render<Backups>();

        page.ClickText(".mud-menu-activator button", "Actions");
        host.Popovers.ClickText(".mud-list-item", "Delete");
        host.Dialogs.ClickText("button", "Yes");

        await TestHost.WaitFor(() => manager.GetBackupPlan(plan.Id) == null);
        Assert.False(File.Exists(archive));
        Assert.False(File.Exists(older));
        // The card leaves the list once the manager has removed the plan.
        page.WaitForAssertion(() => Assert.Empty(page.FindComponents<BackupComponent>()));
    }
}
