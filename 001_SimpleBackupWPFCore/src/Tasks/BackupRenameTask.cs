/*
 * Runs a queued rename job for one plan. Init records the changed path and the old path along with
 * the plan and the task type, and ExecuteAsync passes them to BackupSystem.RenameFileInBackup
 * against the open zip file. A Retry result can re-enqueue this same task on the shared queue, and
 * only Success stamps the plan.
 */
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Localization;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;
using SimpleBackupWPF.Core.Services;
using MudBlazor;

namespace SimpleBackupWPF.Core.Tasks;

public class BackupRenameTask : BackupTask
{
    private readonly BackupSystem _backupSystem;
    public BackupRenameTask(ILogger<BackupAddTask> logger,
        BackupSystem backupSystem,
        BackupPlanLogManager logManager,
        IStringLocalizer<SimpleBackupResources> localizer) : base(localizer, logger, logManager)
    {
        _backupSystem = backupSystem;
    }

    /// <summary>
    /// ExecuteAsync reads ChangedPath and OldPath from here, so Init must run first; they are
    /// passed on in that order, changed path first.
    /// </summary>
    public void Init(BackupPlan backup, BackupTaskType type, string changedPath, string oldPath)
    {
        ChangedPath = changedPath;
        OldPath = oldPath;
        TaskType = type;
        BackupPlan = backup;
        GetFileSize();
    }

    public override async Task ExecuteAsync(ZipFile? zipFile, ConcurrentQueue<IBackupTask> queue)
    {
        try
        {
            if (zipFile == null)
            {
                // Only TaskCanceledException is caught, so this exception propagates out of
                // ExecuteAsync.
                throw new ArgumentNullException(nameof(zipFile), "ZipFile is null.");
            }
            var val = await _backupSystem.RenameFileInBackup(this, ChangedPath, OldPath, zipFile);
            if (val == TaskReturnType.Retry)
            {
                // The base Retry is given the changed path, and when it returns true the task is
                // enqueued again for a later run.
                if (await Retry(ChangedPath))
                {
                    queue.Enqueue(this);
                }
            }
            // Stamped only when the entry was renamed, not for a retry or an error.
            if (val == TaskReturnType.Success)
            {
                BackupPlan.SetTimeStamp();
            }
        }
        catch (TaskCanceledException ex)
        {
            Logger.LogError(ex, "Task canceled. Task: {Id}", BackupPlan.Id);
            System.Diagnostics.Debugger.Log(2, "Error", $"Task canceled. Task: {BackupPlan.Id}" + "\n");
		}
    }
}
