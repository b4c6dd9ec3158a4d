/*
 * Runs a queued delete job for one plan. Init stores the plan, the task type and the changed path,
 * and ExecuteAsync asks BackupSystem.DeleteFileInBackup to remove that entry from the open zip
 * file, stamping the plan when it succeeds.
 */
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using System.Collections.Concurrent;
using Microsoft.Extensions.Localization;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;
using SimpleBackupWPF.Core.Services;
using MudBlazor;

namespace SimpleBackupWPF.Core.Tasks;

public class BackupRemoveTask : BackupTask
{
    private readonly BackupSystem _backupSystem;
    public BackupRemoveTask(ILogger<BackupAddTask> logger,
        BackupSystem backupSystem,
        BackupPlanLogManager logManager,
        IStringLocalizer<SimpleBackupResources> localizer) : base(localizer, logger, logManager)
    {
        _backupSystem = backupSystem;
    }

    public void Init(BackupPlan backup, BackupTaskType type, string changedPath)
    {
        ChangedPath = changedPath;
        TaskType = type;
        BackupPlan = backup;
        GetFileSize();
    }

    public override async Task ExecuteAsync(ZipFile? zipFile, ConcurrentQueue<IBackupTask> queue)
    {
        Logger.LogInformation("Deleting. Task: {Id}", BackupPlan.Id);
		try
        {
            if (zipFile == null)
            {
                // Only TaskCanceledException is caught below, so this exception propagates to the
                // caller.
                throw new ArgumentNullException(nameof(zipFile), "ZipFile is null.");
            }
            // Only Success is acted on: a Retry or Error result is neither re-queued nor stamped,
            // and the queue argument goes unused.
            var val = await _backupSystem.DeleteFileInBackup(this, zipFile);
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
