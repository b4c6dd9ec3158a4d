using ICSharpCode.SharpZipLib.Zip;
using MudBlazor;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using Xunit;

namespace SimpleBackupWPF.Tests;

/// <summary>
/// The core's jobs driven through its services: live changes, daily rollover, the startup check,
/// password plans and what is saved.
/// </summary>
[Collection(nameof(DataFolderCollection))]
public class BackupEngineTests
{
    private static async Task<BackupPlan> StartAndSync(TestHost host, BackupPlan plan)
    {
        var manager = await host.Start();
        manager.AddBackupPlan(plan);
        await host.Get<BackupPlanActivatorService>().StartBackupPlan(plan);
        await TestHost.WaitFor(() => plan.Status == BackupStatus.Working);
        return plan;
    }

    [Fact]
    public async Task LiveChanges_AreAppliedToArchiveByBackgroundLoop()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan(options: new BackupPlanOptions { Overwrite = true, DeleteFiles = true });
        File.WriteAllText(Path.Combine(plan.PathToBackup, "old.txt"), "a");
        File.WriteAllText(Path.Combine(plan.PathToBackup, "gone.txt"), "b");
        await StartAndSync(host, plan);
        var archive = TestHost.ArchivePath(plan);

        File.WriteAllText(Path.Combine(plan.PathToBackup, "new.txt"), "c");
        await WaitForEntries(archive, "gone.txt", "new.txt", "old.txt");

        File.Move(Path.Combine(plan.PathToBackup, "old.txt"), Path.Combine(plan.PathToBackup, "renamed.txt"));
        await WaitForEntries(archive, "gone.txt", "new.txt", "renamed.txt");

        File.Delete(Path.Combine(plan.PathToBackup, "gone.txt"));
        await WaitForEntries(archive, "new.txt", "renamed.txt");
    }

    private static Task WaitForEntries(string archive, params string[] names) =>
        TestHost.WaitFor(() => TestHost.EntryNames(archive).Order().SequenceEqual(names));

    [Theory]
    [InlineData(true, new[] { "a.txt" })]
    [InlineData(false, new[] { ".hidden", "a.txt", "b.tmp" })]
    public async Task Sync_LeavesOutHiddenAndTempFilesOnlyWhenFiltered(bool filtered, string[] expected)
    {
        await using var host = new TestHost();
        var plan = host.NewPlan(options: new BackupPlanOptions { FilterHiddenFiles = filtered, FilterTempFiles = filtered });
        foreach (var name in new[] { ".hidden", "a.txt", "b.tmp" })
        {
            File.WriteAllText(Path.Combine(plan.PathToBackup, name), name);
        }

        await StartAndSync(host, plan);

        Assert.Equal(expected, TestHost.EntryNames(TestHost.ArchivePath(plan)).Order());
    }

    [Fact]
    public async Task Sync_ArchiveFromEarlierDay_MovesToDatedNameAndDropsOldestPastLimit()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        plan.PathToSave = host.NewFolder("store.zipped");
        plan.IsActivated = true;
        File.WriteAllText(Path.Combine(plan.PathToBackup, "a.txt"), "a");
        var oldest = Path.Combine(plan.PathToSave, "oldest.zip");
        File.WriteAllText(oldest, "oldest");
        plan.LatestBackups.Add(oldest);
        var archive = TestHost.ArchivePath(plan);
        File.WriteAllText(archive, "yesterday");
        File.SetCreationTime(archive, DateTime.Now.AddDays(-1));
        host.WritePlans(plan);

        var loaded = (await host.Start()).GetBackupPlan(plan.Id);

        await TestHost.WaitFor(() => loaded.Status == BackupStatus.Working);
        var dated = Path.Combine(plan.PathToSave, $"{plan.Id}-Backup.{DateTime.Now:yy-MM-dd}.zip");
        Assert.Equal("yesterday", File.ReadAllText(dated));
        Assert.Equal([dated], loaded.LatestBackups.ToList());
        Assert.False(File.Exists(oldest));
        Assert.Equal(["a.txt"], TestHost.EntryNames(archive));
    }

    [Fact]
    public async Task Sync_CorruptedArchive_IsSetAsideAndRebuilt()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        plan.IsActivated = true;
        File.WriteAllText(Path.Combine(plan.PathToBackup, "a.txt"), "a");
        var archive = TestHost.ArchivePath(plan);
        File.WriteAllText(archive, "not a zip");
        host.WritePlans(plan);

        var loaded = (await host.Start()).GetBackupPlan(plan.Id);

        await TestHost.WaitFor(() => loaded.Status == BackupStatus.Working);
        var corrupted = Path.Combine(plan.PathToSave, $"{plan.Id}-Backup.{DateTime.Now:yy-MM-dd}-corrupted.zip");
        Assert.Equal("not a zip", File.ReadAllText(corrupted));
        Assert.Contains(corrupted, loaded.LatestBackups);
        Assert.Contains(loaded.ErrorMsgs, x => x.GetTitle() == "Backup file corrupted.");
        Assert.Equal(["a.txt"], TestHost.EntryNames(archive));
    }

    [Fact]
    public async Task StartupCheck_RestartsActivePlansAndDeactivatesThoseWithMissingFolder()
    {
        await using var host = new TestHost();
        var healthy = host.NewPlan("Healthy");
        healthy.IsActivated = true;
        var missing = host.NewPlan("Missing");
        missing.IsActivated = true;
        Directory.Delete(missing.PathToBackup);
        var locked = host.NewPlan("Locked", new BackupPlanOptions { UsesAuthentication = true });
        locked.IsActivated = true;
        locked.EncryptedPassword = BackupEncryptionManager.HashPassword("password1");
        host.WritePlans(healthy, missing, locked);

        var manager = await host.Start();

        // The check's last step; snackbars hide again after a few seconds.
        await TestHost.WaitFor(() => host.Get<ISnackbar>().ShownSnackbars.Any(x => x.Message == "Backup needs attention"));
        var deactivated = manager.GetBackupPlan(missing.Id);
        Assert.Equal((false, BackupStatus.Error), (deactivated.IsActivated, deactivated.Status));
        var entry = Assert.Single(deactivated.ErrorMsgs);
        Assert.Equal((ErrorTextType.Error, "Backup path does not exist"), (entry.GetErrorTextType(), entry.GetTitle()));
        Assert.Equal(BackupStatus.AWAITING, manager.GetBackupPlan(locked.Id).Status);
        await TestHost.WaitFor(() => manager.GetBackupPlan(healthy.Id).Status == BackupStatus.Working);
    }

    [Fact]
    public async Task PasswordPlan_EncryptsEntriesAndChecksPasswordAgainstHash()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan(options: new BackupPlanOptions { UsesAuthentication = true, Password = "password1" });
        plan.EncryptedPassword = BackupEncryptionManager.HashPassword("password1");
        File.WriteAllText(Path.Combine(plan.PathToBackup, "secret.txt"), "secret");

        await StartAndSync(host, plan);

        using (var zip = new ZipFile(TestHost.ArchivePath(plan)) { Password = "password1" })
        {
            var entry = zip.Cast<ZipEntry>().Single(x => x.IsFile);
            Assert.Equal((true, 256), (entry.IsCrypted, entry.AESKeySize));
            Assert.Equal("secret", new StreamReader(zip.GetInputStream(entry)).ReadToEnd());
        }

        var encryption = host.Get<BackupEncryptionManager>();
        Assert.True(encryption.TryEncryptBackupPlan("password1", plan.Id));
        Assert.False(encryption.TryEncryptBackupPlan("password2", plan.Id));
        Assert.False(encryption.TryEncryptBackupPlan(string.Empty, plan.Id));
    }

    [Fact]
    public async Task SavedPlan_KeepsOptionsAndLastRunAfterRestart()
    {
        string json;
        var plan = new BackupPlan();
        await using (var first = new TestHost())
        {
            plan = first.NewPlan(options: new BackupPlanOptions
            {
                Overwrite = true,
                Filter = [new Filter { FilterType = FilterType.Photo, Filters = ["*.jpg"], IsActive = true }]
            });
            (await first.Start()).AddBackupPlan(plan);
            await TestHost.WaitFor(() => File.ReadAllText(first.BackupFile).Contains("*.jpg"));
            json = File.ReadAllText(first.BackupFile);
        }

        await using var second = new TestHost();
        File.WriteAllText(second.BackupFile, json);
        var loaded = (await second.Start()).GetBackupPlan(plan.Id);

        Assert.Equal(plan.TimeStamp, loaded.TimeStamp);
        Assert.True(loaded.Options.Overwrite);
        var filter = Assert.Single(loaded.Options.Filter);
        Assert.Equal(FilterType.Photo, filter.FilterType);
        Assert.Equal(["*.jpg"], filter.Filters);
    }

    [Fact]
    public async Task SettingsProvider_SavesChosenLanguage()
    {
        await using var host = new TestHost();
        var settings = host.Get<SettingsProvider>();

        settings.CurrentCultureString = "de-DE";
        await settings.SaveSettings();

        Assert.Contains("\"CurrentCultureString\": \"de-DE\"", File.ReadAllText(Path.Combine(host.DataFolder, "settings.json")));
    }
}
