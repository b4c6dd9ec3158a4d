/*
 * Turns a plan id and a kind of change into a queued backup task. It looks up the plan, resolves
 * the matching task class from the service provider, initialises it with the plan, kind and paths,
 * and hands it to BackupTaskManager's per-plan queue. After a successful enqueue it tells the plan
 * manager that backups changed.
 */
using Microsoft.Extensions.DependencyInjection;
using SimpleBackupWPF.Core.Tasks;

namespace SimpleBackupWPF.Core.Services;

public class BackupTaskFactory
{
    private readonly BackupPlanManager _planManager;
    private readonly BackupTaskManager _taskManager;
    private readonly IServiceProvider _serviceProvider;

    public BackupTaskFactory(BackupPlanManager planManager, BackupTaskManager taskManager,
        IServiceProvider serviceProvider)
    {
        _planManager = planManager;
        _taskManager = taskManager;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// oldPath is read only by the Change branch, where it carries the path before a rename; the
    /// other kinds ignore it.
    /// </summary>
    public async Task CreateBackupTask(Guid backupPlanId, BackupTaskType taskType, string changedPath, string oldPath = "")
    {
        var backupPlan = _planManager.GetBackupPlan(backupPlanId);

        // An unknown or removed plan id ends the call quietly: nothing is enqueued and
        // BackupsChanged is not raised.
        if (backupPlan == null)
            return;

        switch (taskType)
        {
            case BackupTaskType.Sync:
                await CreateSyncTask(backupPlan, changedPath);
                break;
            case BackupTaskType.Add:
                await CreateAddTask(backupPlan, changedPath);
                break;
            case BackupTaskType.Change:
                await CreateChangeTask(backupPlan, changedPath, oldPath);
                break;
            case BackupTaskType.Delete:
                await CreateDeleteTask(backupPlan, changedPath);
                break;
            default:
                // An unlisted enum value throws here, before BackupsChanged, so listeners are
                // notified only after a task was actually enqueued.
                throw new ArgumentOutOfRangeException(nameof(taskType), taskType, null);
        }

        // Runs once per call, after the awaited enqueue has finished.
        _planManager.BackupsChanged();
    }

    private async Task CreateAddTask(Models.BackupPlan backupPlan, string changedPath)
    {
        // Each task gets Init before it is enqueued, because the task manager files it under the
        // Id of the plan set here.
        var addTask = _serviceProvider.GetRequiredService<BackupAddTask>();
        addTask.Init(backupPlan, BackupTaskType.Add, changedPath);
        await _taskManager.EnqueueBackupTask(addTask);
    }

    private async Task CreateChangeTask(Models.BackupPlan backupPlan, string changedPath, string oldPath)
    {
        // A Change is handled by the rename task, which gets both the new path and the old one.
        var renameTask = _serviceProvider.GetRequiredService<BackupRenameTask>();
        renameTask.Init(backupPlan, BackupTaskType.Change, changedPath, oldPath);
        await _taskManager.EnqueueBackupTask(renameTask);
    }

    private async Task CreateDeleteTask(Models.BackupPlan backupPlan, string changedPath)
    {
        var removeTask = _serviceProvider.GetRequiredService<BackupRemoveTask>();
        removeTask.Init(backupPlan, BackupTaskType.Delete, changedPath);
        await _taskManager.EnqueueBackupTask(removeTask);
    }

    private async Task CreateSyncTask(Models.BackupPlan backupPlan, string changedPath)
    {
        var syncTask = _serviceProvider.GetRequiredService<BackupSyncTask>();
        syncTask.Init(backupPlan, BackupTaskType.Sync, changedPath);
        await _taskManager.EnqueueBackupTask(syncTask);
    }
}
