using ICSharpCode.SharpZipLib.Zip;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using System.Collections.Concurrent;

namespace SimpleBackupWPF.Core.Tasks;

/// <summary>
/// One queued change of a backup plan, run by the background loop against the plan's archive.
/// </summary>
public interface IBackupTask
{
    BackupPlan BackupPlan { get; }

    BackupPlanLogManager BackupPlanLogManager { get; }

    string BackupFilePath { get; }

    string ChangedPath { get; }

    CancellationToken CancellationToken { get; }

    void Cancel();

    long GetTaskSize();

    Task ExecuteAsync(ZipFile? zipFile, ConcurrentQueue<IBackupTask> concurrentQueue);
}
