/*
 * Exercises the backup core without the card UI. Each test builds a TestHost with its own data and
 * plan folders, writes or adds plans, and starts the manager. It then observes archives, statuses,
 * log entries and the saved JSON. Results are polled through TestHost.WaitFor, because syncing,
 * the background loop and saving all run apart from the test's own flow.
 */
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
    [Fact]
    public async Task LiveChanges_AreAppliedToArchiveByBackgroundLoop()
    {
        await using var host = new TestHost();
        // Both options are set because the rename and delete steps below expect archive entries to
        // be replaced and removed, not only added.
        var plan = host.NewPlan(options: new BackupPlanOptions { Overwrite = true, DeleteFiles = true });
        File.WriteAllText(Path.Combine(plan.PathToBackup, "old.txt"), "a");
        File.WriteAllText(Path.Combine(plan.PathToBackup, "gone.txt"), "b");
        await host.StartAndSync(plan);
        var archive = TestHost.ArchivePath(plan);

        File.WriteAllText(Path.Combine(plan.PathToBackup, "new.txt"), "c");
        // Starting from gone.txt and old.txt, the new file adds a third entry; the names are
        // listed in sorted order.
        await WaitForEntries(archive, "gone.txt", "new.txt", "old.txt");

        File.Move(Path.Combine(plan.PathToBackup, "old.txt"), Path.Combine(plan.PathToBackup, "renamed.txt"));
        // The rename replaces old.txt's entry with renamed.txt instead of keeping both.
        await WaitForEntries(archive, "gone.txt", "new.txt", "renamed.txt");

        File.Delete(Path.Combine(plan.PathToBackup, "gone.txt"));
        await WaitForEntries(archive, "new.txt", "renamed.txt");
    }

    /// <summary>
    /// Order sorts the archive's names, so callers pass them already sorted. A missing or extra
    /// entry keeps the wait polling.
    /// </summary>
    private static Task WaitForEntries(string archive, params string[] names) =>
        TestHost.WaitFor(() => TestHost.EntryNames(archive).Order().SequenceEqual(names));

    [Fact]
    public async Task LiveChanges_HeldFileWaitsForLaterPassWithoutFailedAttempts()
    {
        await using var host = new TestHost();
        var plan = await host.StartAndSync(host.NewPlan(options: new BackupPlanOptions { Overwrite = true }));
        using (var held = new FileStream(Path.Combine(plan.PathToBackup, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            held.Write("held"u8);
            held.Flush();
            // A pass of the 5 s loop and a 1.5 s wait for the held file fit in this time.
            await Task.Delay(TimeSpan.FromSeconds(8));
        }

        await WaitForEntries(TestHost.ArchivePath(plan), "held.txt");
        // A file held through the 8 s wait is picked up after release with no failure logged, so
        // waiting on a locked file does not count as a failed attempt.
        Assert.DoesNotContain(plan.ErrorMsgs, x => x.GetTitle() == "Backup task failed");
    }

    [Fact]
    public async Task LiveChanges_FolderWithHeldFile_IsRetriedUntilReleased()
    {
        await using var host = new TestHost();
        var plan = await host.StartAndSync(host.NewPlan());
        var incoming = host.NewFolder("incoming");
        using (new FileStream(Path.Combine(incoming, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            Directory.Move(incoming, Path.Combine(plan.PathToBackup, "incoming"));
            // A folder moved in with a locked file does fail, and logs Backup task failed while
            // the lock is held.
            await TestHost.WaitFor(() => plan.ErrorMsgs.Any(x => x.GetTitle() == "Backup task failed"));
        }

        // Once the stream is disposed, the retried task succeeds and the file reaches the archive.
        await WaitForEntries(TestHost.ArchivePath(plan), "held.txt");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Sync_FileHeldInSubfolder_FailsThePlan(bool archiveFromToday)
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        var activator = host.Get<BackupPlanActivatorService>();
        // True first syncs and stops the plan, so today's archive exists. False only adds the
        // plan, so the sync starts with no archive.
        if (archiveFromToday)
        {
            await host.StartAndSync(plan);
            await activator.StopBackupPlan(plan);
        }
        else
        {
            (await host.Start()).AddBackupPlan(plan);
        }
        var folder = Directory.CreateDirectory(Path.Combine(plan.PathToBackup, "sub")).FullName;
        using var held = new FileStream(Path.Combine(folder, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None);

        await activator.StartBackupPlan(plan);

        // After the sync leaves Syncing, the locked file in sub must have turned the plan to Error
        // in both cases.
        await TestHost.WaitFor(() => plan.Status != BackupStatus.Syncing);
        Assert.Equal(BackupStatus.Error, plan.Status);
    }

    [Fact]
    public async Task Sync_ArchiveFromEarlierDay_MovesToDatedNameAndDropsOldestPastLimit()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        plan.PathToSave = host.NewFolder("store.zipped");
        // The plan is saved as active, so starting the manager syncs it at once.
        plan.IsActivated = true;
        File.WriteAllText(Path.Combine(plan.PathToBackup, "a.txt"), "a");
        var oldest = Path.Combine(plan.PathToSave, "oldest.zip");
        File.WriteAllText(oldest, "oldest");
        plan.LatestBackups.Add(oldest);
        var archive = TestHost.ArchivePath(plan);
        File.WriteAllText(archive, "yesterday");
        // A creation time one day back marks this archive as being from an earlier day.
        File.SetCreationTime(archive, DateTime.Now.AddDays(-1));
        host.WritePlans(plan);

        var loaded = (await host.Start()).GetBackupPlan(plan.Id);

        await TestHost.WaitFor(() => loaded.Status == BackupStatus.Working);
        // The moved archive is named with the plan Id and today's date as two-digit year, month
        // and day, and it keeps its old content.
        var dated = Path.Combine(plan.PathToSave, $"{plan.Id}-Backup.{DateTime.Now:yy-MM-dd}.zip");
        Assert.Equal("yesterday", File.ReadAllText(dated));
        Assert.Equal([dated], loaded.LatestBackups.ToList());
        // The dated archive takes the only place in LatestBackups, and the older listed archive is
        // deleted from disk, not only from the list.
        Assert.False(File.Exists(oldest));
        // A fresh archive holding a.txt is written at the plan's usual archive path.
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
        // Plain text at the archive path cannot be opened as a zip.
        File.WriteAllText(archive, "not a zip");
        host.WritePlans(plan);

        var loaded = (await host.Start()).GetBackupPlan(plan.Id);

        await TestHost.WaitFor(() => loaded.Status == BackupStatus.Working);
        // The unreadable file is moved aside under today's dated name with a -corrupted suffix. It
        // is listed in LatestBackups and logged, and then a new archive is built.
        var corrupted = Path.Combine(plan.PathToSave, $"{plan.Id}-Backup.{DateTime.Now:yy-MM-dd}-corrupted.zip");
        Assert.Equal("not a zip", File.ReadAllText(corrupted));
        Assert.Contains(corrupted, loaded.LatestBackups);
        Assert.Contains(loaded.ErrorMsgs, x => x.GetTitle() == "Backup file corrupted.");
        Assert.Equal(["a.txt"], TestHost.EntryNames(archive));
    }

    [Fact]
    public async Task Sync_TodaysArchiveFailingToUpdate_IsKeptAndPlanFails()
    {
        await using var host = new TestHost();
        var plan = host.NewPlan();
        File.WriteAllText(Path.Combine(plan.PathToBackup, "a.txt"), "a");
        var activator = host.Get<BackupPlanActivatorService>();
        await host.StartAndSync(plan);
        await activator.StopBackupPlan(plan);
        var archive = TestHost.ArchivePath(plan);
        var damaged = File.ReadAllBytes(archive);
        // The central directory is still found, but its first entry no longer starts with its signature.
        damaged[damaged.AsSpan().IndexOf("PK\u0001\u0002"u8)] = 0;
        File.WriteAllBytes(archive, damaged);

        await activator.StartBackupPlan(plan);

        await TestHost.WaitFor(() => plan.Status != BackupStatus.Syncing);
        Assert.Equal(BackupStatus.Error, plan.Status);
        // The archive stays byte for byte as damaged. A failed update of today's archive neither
        // rewrites it nor sets it aside, unlike the unreadable file above.
        Assert.Equal(damaged, File.ReadAllBytes(archive));
    }

    [Fact]
    public async Task Start_WithoutDataFolder_StillLoadsAndKeepsRunningWhenSaving()
    {
        await using var host = new TestHost();
        // The whole data folder is removed after the host is built, so backup.json is absent when
        // the plans load.
        Directory.Delete(host.DataFolder, true);

        var manager = await host.Start();
        manager.AddBackupPlan(host.NewPlan());
        // The save runs unawaited; give a failing one time to surface.
        await Task.Delay(500);

        // The plan is still in memory and no exception surfaced, so a failing save did not stop
        // the manager.
        Assert.Single(manager.GetBackupPlans());
    }

    [Fact]
    public async Task StartupCheck_RestartsActivePlansAndDeactivatesThoseWithMissingFolder()
    {
        await using var host = new TestHost();
        var healthy = host.NewPlan("Healthy");
        healthy.IsActivated = true;
        var missing = host.NewPlan("Missing");
        missing.IsActivated = true;
        // Deleting the watched folder makes this plan fail the startup check.
        Directory.Delete(missing.PathToBackup);
        var locked = host.NewPlan("Locked", new BackupPlanOptions { UsesAuthentication = true });
        locked.IsActivated = true;
        // This plan has only a stored hash and no password in its options.
        locked.EncryptedPassword = BackupEncryptionManager.HashPassword("password1");
        host.WritePlans(healthy, missing, locked);

        var manager = await host.Start();

        // The check's last step; snackbars hide again after a few seconds.
        await TestHost.WaitFor(() => host.Get<ISnackbar>().ShownSnackbars.Any(x => x.Message == "Backup needs attention"));
        var deactivated = manager.GetBackupPlan(missing.Id);
        Assert.Equal((false, BackupStatus.Error), (deactivated.IsActivated, deactivated.Status));
        // Exactly one log entry is written for the missing folder.
        var entry = Assert.Single(deactivated.ErrorMsgs);
        Assert.Equal((ErrorTextType.Error, "Backup path does not exist"), (entry.GetErrorTextType(), entry.GetTitle()));
        // The password plan is left AWAITING, neither restarted nor failed.
        Assert.Equal(BackupStatus.AWAITING, manager.GetBackupPlan(locked.Id).Status);
        await TestHost.WaitFor(() => manager.GetBackupPlan(healthy.Id).Status == BackupStatus.Working);
    }

    [Fact]
    public async Task PasswordPlan_EncryptsEntriesAndChecksPasswordAgainstHash()
    {
        await using var host = new TestHost();
        // The options carry the password used to encrypt entries, while EncryptedPassword holds
        // its hash for later checks.
        var plan = host.NewPlan(options: new BackupPlanOptions { UsesAuthentication = true, Password = "password1" });
        plan.EncryptedPassword = BackupEncryptionManager.HashPassword("password1");
        File.WriteAllText(Path.Combine(plan.PathToBackup, "secret.txt"), "secret");

        await host.StartAndSync(plan);

        using (var zip = new ZipFile(TestHost.ArchivePath(plan)) { Password = "password1" })
        {
            var entry = zip.Cast<ZipEntry>().Single(x => x.IsFile);
            // Each file entry is AES-encrypted with a 256-bit key and reads back with the
            // password.
            Assert.Equal((true, 256), (entry.IsCrypted, entry.AESKeySize));
            Assert.Equal("secret", new StreamReader(zip.GetInputStream(entry)).ReadToEnd());
        }

        var encryption = host.Get<BackupEncryptionManager>();
        // TryEncryptBackupPlan returns true only for the password matching the stored hash; a
        // wrong or empty one gives false.
        Assert.True(encryption.TryEncryptBackupPlan("password1", plan.Id));
        Assert.False(encryption.TryEncryptBackupPlan("password2", plan.Id));
        Assert.False(encryption.TryEncryptBackupPlan(string.Empty, plan.Id));
    }

    [Fact]
    public async Task SavedPlan_KeepsOptionsAndLastRunAfterRestart()
    {
        string json;
        // Initialised only so that plan is assigned outside the first host's scope; NewPlan
        // replaces it.
        var plan = new BackupPlan();
        await using (var first = new TestHost())
        {
            plan = first.NewPlan(options: new BackupPlanOptions
            {
                Overwrite = true,
                Filter = [new Filter { FilterType = FilterType.Photo, Filters = ["*.jpg"], IsActive = true }]
            });
            (await first.Start()).AddBackupPlan(plan);
            // The save finishes after AddBackupPlan returns, so the test waits until the file
            // holds the filter before copying it.
            await TestHost.WaitFor(() => File.ReadAllText(first.BackupFile).Contains("*.jpg"));
            json = File.ReadAllText(first.BackupFile);
        }

        await using var second = new TestHost();
        // The second host starts from nothing but the first host's saved JSON.
        File.WriteAllText(second.BackupFile, json);
        var loaded = (await second.Start()).GetBackupPlan(plan.Id);

        // TimeStamp surviving the round trip shows it is written to and read from backup.json.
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

        // The file is written indented, with a space after each colon.
        Assert.Contains("\"CurrentCultureString\": \"de-DE\"", File.ReadAllText(Path.Combine(host.DataFolder, "settings.json")));
    }
}
