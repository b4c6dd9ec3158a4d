using Bunit;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Pages.Backups;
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

        page.WaitForAssertion(() => Assert.Equal(["Dashboard", "3", "1", "1"],
            page.FindAll("h1").Take(4).Select(x => x.TextContent.Trim())));
        var cards = page.FindComponents<SimpleBackupWPF.Components.BackupDashboardStatusComponent>();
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

        var page = host.Render<Backups>(p => p.Add(x => x.Filter, nameof(PlanFilter.FailedBackups)));

        page.WaitForAssertion(() => Assert.Equal("Failed",
            Assert.Single(page.FindComponents<SimpleBackupWPF.Components.BackupComponent>()).Instance.Backup.Name));
    }
}
