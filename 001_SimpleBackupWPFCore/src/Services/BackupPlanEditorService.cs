/*
 * Changes single settings of a stored backup plan by id and persists each change through the plan
 * manager. Every edit method looks the plan up, changes the field only when the plan exists, then
 * raises the manager's change notification and saves even for an unknown id. The Task-returning
 * methods finish synchronously, and the save they trigger is not awaited.
 */
using SimpleBackupWPF.Core.Models;

namespace SimpleBackupWPF.Core.Services;

public class BackupPlanEditorService
{
    private readonly BackupPlanManager _planManager;

    public BackupPlanEditorService(BackupPlanManager planManager)
    {
        _planManager = planManager;
    }

    public void EditName(Guid backupPlanId, string name)
    {
        BackupPlan plan = _planManager.GetBackupPlan(backupPlanId);
        if (plan != null)
        {
            // The new value is assigned as given, with no check for empty text.
            plan.Name = name;
        }

        _planManager.BackupsChanged();
        _planManager.SaveBackups();
    }

    public Task EditSavePath(Guid backupPlanId, string savePath)
    {
        BackupPlan plan = _planManager.GetBackupPlan(backupPlanId);
        if (plan != null)
        {
            plan.PathToSave = savePath;
        }

        _planManager.BackupsChanged();
        _planManager.SaveBackups();

        return Task.CompletedTask;
    }

    public Task EditBackupPath(Guid backupPlanId, string backupPath)
    {
        BackupPlan plan = _planManager.GetBackupPlan(backupPlanId);
        if (plan != null)
        {
            plan.PathToBackup = backupPath;
        }

        _planManager.BackupsChanged();
        _planManager.SaveBackups();

        return Task.CompletedTask;
    }

    public Task EditOptions(Guid backupPlanId, BackupPlanOptions options)
    {
        BackupPlan plan = _planManager.GetBackupPlan(backupPlanId);
        if (plan != null)
        {
            // Replaces the whole options object, so the plan shares this instance with the caller.
            plan.Options = options;
        }

        _planManager.BackupsChanged();
        _planManager.SaveBackups();

        return Task.CompletedTask;
    }

    public Task EditBackupCount(Guid backupPlanId, int count)
    {
        // The null-conditional skips the limit change for an unknown id; notification and save
        // still run.
        _planManager.GetBackupPlan(backupPlanId)?.SetBackupLimit(count);
        _planManager.BackupsChanged();
        _planManager.SaveBackups();

        return Task.CompletedTask;
    }
}
