/*
 * Renders the dashboard, the backups list, the setup wizard and the restore page against a started
 * TestHost, and checks what each shows or saves. Plans are written to backup.json before Start, so
 * each page sees them once the manager has loaded.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Pages.Backups;
using SimpleBackupWPF.Pages.Restore;
using SimpleBackupWPF.Pages.Setup;
using Xunit;

namespace SimpleBackupWPF.Tests;

[Collection(nameof(DataFolderCollection))]
public class PageTests
{
    [Fact]
    public async Task Dashboard_CountsPlansAndShowsCardPerActivePlan()
    {
        await using var host = new TestHost();
        var active = host.NewPlan("Active");
        active.IsActivated = true;
        var failed = host.NewPlan("Failed");
        failed.Status = BackupStatus.Error;
        host.WritePlans(active, failed, host.NewPlan("Idle"));
        await host.Start();

        var page = host.Render<SimpleBackupWPF.Pages.Index.Index>();

        // The first four h1 texts are the title, the plan total of 3, and then two counts of 1
        // that cover the active plan and the failed plan.
        page.WaitForAssertion(() => Assert.Equal(["Dashboard", "3", "1", "1"],
            page.FindAll("h1").Take(4).Select(x => x.TextContent.Trim())));
        var cards = page.FindComponents<SimpleBackupWPF.Components.BackupDashboardStatusComponent>();
        // Only the activated plan gets a status card; the failed and idle plans have none.
        Assert.Equal("Active", Assert.Single(cards).Instance.BackupPlan.Name);
    }

    [Fact]
    public async Task BackupsList_FailedFilterShowsOnlyFailedPlans()
    {
        await using var host = new TestHost();
        var failed = host.NewPlan("Failed");
        failed.Status = BackupStatus.Error;
        host.WritePlans(failed, host.NewPlan("Idle"));
        await host.Start();

        // Filter gets the enum's name as text, the form the parameter expects.
        var page = host.Render<Backups>(p => p.Add(x => x.Filter, nameof(PlanFilter.FailedBackups)));

        page.WaitForAssertion(() => Assert.Equal("Failed",
            Assert.Single(page.FindComponents<SimpleBackupWPF.Components.BackupComponent>()).Instance.Backup.Name));
    }

    [Fact]
    public async Task Wizard_FinishSavesPlanAndGoesToBackups()
    {
        await using var host = new TestHost();
        var manager = await host.Start();
        var watched = host.NewFolder("watched");
        var save = host.NewFolder("save");
        var page = host.Render<SimpleBackupTest_Setup>();

        var inputs = page.FindAll("input");
        // The first three inputs are the plan name, the watched folder and the save folder.
        inputs[0].Input("Documents");
        inputs[1].Input(watched);
        inputs[2].Input(save);
        page.ClickText("button", "Next");
        // The first Next reaches tab 1 only after the first step validates.
        page.WaitForAssertion(() => Assert.Equal(1, page.FindComponent<MudTabs>().Instance.ActivePanelIndex));
        page.ClickText("button", "Next");
        page.ClickText("button", "Finish");

        var plan = Assert.Single(manager.GetBackupPlans());
        Assert.Equal(("Documents", watched, save), (plan.Name, plan.PathToBackup, plan.PathToSave));
        // Finishing navigates to the backups list, and backup.json is written separately
        // afterwards.
        Assert.EndsWith("/backups", host.Get<NavigationManager>().Uri);
        await TestHost.WaitFor(() => File.ReadAllText(host.BackupFile).Contains(plan.Id.ToString()));
    }

    [Fact]
    public async Task Wizard_EmptyNameStaysOnFirstStep()
    {
        await using var host = new TestHost();
        await host.Start();
        var page = host.Render<SimpleBackupTest_Setup>();
        var inputs = page.FindAll("input");
        inputs[1].Input(host.NewFolder("watched"));
        inputs[2].Input(host.NewFolder("save"));

        page.ClickText("button", "Next");

        // Without a name, Next shows a Backup Name validation error.
        page.WaitForAssertion(() => Assert.Contains("Backup Name", page.Find(".mud-input-error").TextContent));
        // The tabs stay on index 0.
        Assert.Equal(0, page.FindComponent<MudTabs>().Instance.ActivePanelIndex);
    }

    [Fact]
    public async Task Restore_ListsArchivesAndNeedsAFolder()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        host.WritePlans(plan);
        var manager = await host.Start();
        // The archive files are created after Start and hold plain text; the page lists the
        // current archive path and the LatestBackups entries.
        File.WriteAllText(TestHost.ArchivePath(plan), "zip");
        var older = Path.Combine(plan.PathToSave, "older.zip");
        File.WriteAllText(older, "zip");
        manager.GetBackupPlan(plan.Id).LatestBackups.Add(older);

        var page = host.Render<Restore>(p => p.Add(x => x.Id, plan.Id.ToString()));

        Assert.Contains("Newest", page.Markup);
        // One card is for the current archive, marked Newest, and one is for the older listed
        // archive.
        Assert.Equal(2, page.FindAll(".card-shadow-hover").Count);
        page.ClickText("button", "Restore");
        // Restore with no target folder chosen stops at this snackbar.
        Assert.Contains("Please choose an existing folder to restore to.",
            host.Get<ISnackbar>().ShownSnackbars.Select(x => x.Message));
    }
}
