using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using Xunit;

namespace SimpleBackupWPF.Tests;

[Collection(nameof(DataFolderCollection))]
public class BackupEngineTests
{
    [Fact]
    public async Task StartedPlan_WritesFullArchiveOfWatchedFolder()
    {
        await using var host = new TestHost();
        var manager = await host.Start();
        var plan = host.NewPlan();
        File.WriteAllText(Path.Combine(plan.PathToBackup, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(plan.PathToBackup, "sub"));
        File.WriteAllText(Path.Combine(plan.PathToBackup, "sub", "b.txt"), "b");
        manager.AddBackupPlan(plan);

        await host.Get<BackupPlanActivatorService>().StartBackupPlan(plan);

        await TestHost.WaitFor(() => plan.Status == BackupStatus.Working);
        Assert.True(plan.IsActivated);
        Assert.Equal(["a.txt", "b.txt"], TestHost.EntryNames(TestHost.ArchivePath(plan)).Order());
    }
}
