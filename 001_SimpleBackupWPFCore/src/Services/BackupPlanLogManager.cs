/*
 * Records a log message on a backup plan and carries out the behaviour the message asks for. Stop
 * stops the plan and sets it to Error; Restart stops it and starts it again; None and unknown
 * behaviours only record the message.
 */
using SimpleBackupWPF.Core.Models;

namespace SimpleBackupWPF.Core.Services;

public class BackupPlanLogManager
{
    private readonly BackupPlanManager _planManager;
    private readonly BackupPlanActivatorService _activatorService;

    public BackupPlanLogManager(BackupPlanManager planManager, BackupPlanActivatorService activatorService)
    {
        _planManager = planManager;
        _activatorService = activatorService;
    }

    public async Task AddLogMessage(ErrorTextClass message, Guid backupPlanId)
    {
        BackupPlan? backupPlan = _planManager.GetBackupPlan(backupPlanId);
        // The message is recorded before any stop or restart, so it is on the plan even if a later
        // step throws.
        backupPlan?.ErrorMsgs.Add(message);

        switch (message.GetBehaviour())
        {
            case LogBehaviour.Stop:
                // An unknown plan, such as one just removed, is left alone.
                if (backupPlan != null)
                {
                    await _activatorService.StopBackupPlan(backupPlan);
                    // Set after stopping so that Error is the final status; ChangeBackupStatus
                    // also posts a message, adds an entry and saves.
                    _planManager.ChangeBackupStatus(backupPlanId, BackupStatus.Error);
                }
                break;
            case LogBehaviour.Restart:
                if (backupPlan != null)
                {
                    // Stop and start are awaited in turn, so the start only begins after the
                    // watcher has finished stopping.
                    await _activatorService.StopBackupPlan(backupPlan);
                    await _activatorService.StartBackupPlan(backupPlan);
                }
                break;
            case LogBehaviour.None:
            default:
                break;
        }
    }
}
