/*
 * Starts a full backup of one plan and turns the outcome into the plan's status, a log entry and a
 * user message. ExecuteAsync ignores both the zip file argument and the queue, and
 * BackupSystem.CreateBackupFile does the work under the task's CancellationToken. Cancellation
 * always ends the same way, whether it comes back as a result, is noticed after a Success, or is
 * thrown as TaskCanceledException: the status becomes Idle and a PlanCanceled info entry is logged
 * with ForceShutdown behaviour.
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

public class BackupSyncTask : BackupTask
{
	private readonly BackupSystem _backupSystem;
	private readonly MessageHub _messageHub;
	public BackupSyncTask(ILogger<BackupSyncTask> logger,
		BackupSystem backupSystem,
		BackupPlanLogManager logManager,
		MessageHub messageHub,
		IStringLocalizer<SimpleBackupResources> localizer) : base(localizer, logger, logManager)
	{
		_backupSystem = backupSystem;
		_messageHub = messageHub;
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
		try
		{
			var val = await _backupSystem.CreateBackupFile(this, CancellationToken);
			switch (val)
			{
				case TaskReturnType.Success:
                    // A Success can still arrive after cancellation was requested, and it is then
                    // handled as a cancel, so the plan is neither marked Working nor stamped.
                    if (CancellationToken.IsCancellationRequested)
                    {
                        BackupPlan.Status = BackupStatus.Idle;
                        await BackupPlanLogManager.AddLogMessage(new ErrorTextClass(Localizer["info.Title.PlanCanceled"], Localizer["info.Lbl.PlanCanceled"], ErrorTextType.Info, LogBehaviour.ForceShutdown), BackupPlan.Id);
                    }
                    else
                    {
						BackupPlan.Status = BackupStatus.Working;
						BackupPlan.SetTimeStamp();
                        // The localized text carries a {0} placeholder, which is filled with the
                        // plan name by plain string replacement.
                        _messageHub.CreateMessage(Localizer["Backup started"].ToString().Replace("{0}", BackupPlan.Name), "DorviTro", Severity.Success);
                    }
                    break;
				case TaskReturnType.Cancelled:
                    BackupPlan.Status = BackupStatus.Idle;
                    await BackupPlanLogManager.AddLogMessage(new ErrorTextClass(Localizer["info.Title.PlanCanceled"], Localizer["info.Lbl.PlanCanceled"], ErrorTextType.Info, LogBehaviour.ForceShutdown), BackupPlan.Id);
                    break;
				// The default label shares this branch, so any result other than Success and
				// Cancelled, Retry included, marks the plan as Error; nothing is re-queued.
				default:
				case TaskReturnType.Error:
				case TaskReturnType.Retry:
					BackupPlan.Status = BackupStatus.Error;
                    _messageHub.CreateMessage(Localizer["Backup {name} stopped! A error has occured. For more info check the corresponding Backup!"].ToString().Replace("{name}", BackupPlan.Name), "DorviTro", Severity.Error);
                    break;
			}
		}
		catch (TaskCanceledException ex)
		{
			Logger.LogError(ex, "Task canceled. Task: {Id}", BackupPlan.Id);
			BackupPlan.Status = BackupStatus.Idle;
            await BackupPlanLogManager.AddLogMessage(new ErrorTextClass(Localizer["info.Title.PlanCanceled"], Localizer["info.Lbl.PlanCanceled"], ErrorTextType.Info, LogBehaviour.ForceShutdown), BackupPlan.Id);
        }
    }
}
