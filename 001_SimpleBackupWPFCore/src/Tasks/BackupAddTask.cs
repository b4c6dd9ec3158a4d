/*
 * Runs a queued add job for one backup plan. Init stores the plan, the task type and the changed
 * path, and ExecuteAsync hands the task and an open zip file to BackupSystem.AddToBackup. A Retry
 * result may put this same task back on the shared queue, and only a Success result stamps the
 * plan.
 */
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SimpleBackupWPF.Core.Services;
using System.Collections.Concurrent;

namespace SimpleBackupWPF.Core.Tasks;

public class BackupAddTask : BackupTask
{
    private readonly BackupSystem _backupSystem;

    public BackupAddTask(ILogger<BackupAddTask> logger,
        BackupSystem backupSystem,
        BackupPlanLogManager logManager,
        IStringLocalizer<SimpleBackupResources> localizer) : base(localizer, logger, logManager)
    {
        _backupSystem = backupSystem;
    }

    /// <summary>
    /// ExecuteAsync reads the plan and path stored here, so Init has to run first; it also calls
    /// the base GetFileSize.
    /// </summary>
    public void Init(BackupPlan backup, BackupTaskType type, string changedPath)
    {
        ChangedPath = changedPath;
        TaskType = type;
        BackupPlan = backup;
        GetFileSize();
    }

    public override async Task ExecuteAsync(ZipFile? zipFile, ConcurrentQueue<IBackupTask> queue)
    {
        Debugger.Log(0, "Info", $"Adding. Task: {BackupPlan.Id}" + "\n");
        try
        {
            if (zipFile == null)
            {
                // This is thrown inside the try but is not caught there, because only
                // TaskCanceledException is handled, so a null zip file reaches the caller.
                throw new ArgumentNullException(nameof(zipFile), "ZipFile is null.");
            }
            var val = await _backupSystem.AddToBackup(this, zipFile);
            if (val == TaskReturnType.Retry)
            {
                // The task re-enqueues itself only when the base Retry returns true; otherwise it
                // is dropped.
                if (await Retry(ChangedPath))
                {
                    queue.Enqueue(this);
                }
            }
            // The timestamp marks a file that was added, not a retry or an error.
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
