/*
 * Runs a one-time startup check of all backup plans once the plan manager has loaded them, and
 * starts or stops plans through the file watcher. The constructor subscribes to the manager's
 * PropertyChanged and, if loading has already finished, calls the handler itself; an interlocked
 * flag lets only the first caller run the check. The check verifies each plan's source and save
 * folders and stops activated plans whose folders are gone. It then starts the activated plans
 * that don't use authentication. StartBackupPlan and StopBackupPlan each call the watcher, then
 * raise the manager's change notification and save.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using System.ComponentModel;

namespace SimpleBackupWPF.Core.Services;

public class BackupPlanActivatorService
{
    private readonly FileWatcherService _fileWatcherService;
    private readonly ILogger<BackupPlanActivatorService> _logger;
    private readonly IStringLocalizer<SimpleBackupResources> _localizer;
    private readonly BackupPlanManager _backupPlanManager;
    private readonly MessageHub _messageHub;
    private readonly BackupEncryptionManager _backupEncryptionManager;
    /// <summary>
    /// 0 until the startup check is claimed; Interlocked.Exchange sets it to 1 and returns the old
    /// value, so only the caller that sees 0 proceeds.
    /// </summary>
    private int _startupCheckStarted;

    public BackupPlanActivatorService(FileWatcherService fileWatcherService, ILogger<BackupPlanActivatorService> logger, IStringLocalizer<SimpleBackupResources> localizer, BackupPlanManager backupPlanManager, MessageHub messageHub, BackupEncryptionManager backupEncryptionManager)
    {
        _fileWatcherService = fileWatcherService;
        _logger = logger;
        _localizer = localizer;
        _backupPlanManager = backupPlanManager;
        _messageHub = messageHub;
        _backupEncryptionManager = backupEncryptionManager;

        // The manager starts loading in its own constructor, so loading may finish before this
        // subscription; the startup check then runs here instead of on the event.
        _backupPlanManager.PropertyChanged += BackupPlanManagerOnPropertyChanged;
        if (_backupPlanManager.InitFinished)
        {
            BackupPlanManagerOnPropertyChanged(_backupPlanManager, new PropertyChangedEventArgs(nameof(BackupPlanManager.InitFinished)));
        }
    }

    private async void BackupPlanManagerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Runs once, whether the event or the constructor got here first.
        if (e.PropertyName == "InitFinished" && Interlocked.Exchange(ref _startupCheckStarted, 1) == 0)
        {
            await CheckBackupsIntegrity();
        }
    }

    /// <summary>
    /// Returns a completed task: false for an unknown id or a missing folder, true once both
    /// folders exist. On a missing folder it marks the plan Error and clears IsActivated directly,
    /// without going through StopBackupPlan or saving.
    /// </summary>
    public Task<bool> CheckBackupIntegrity(Guid planId)
    {
        BackupPlan backup = _backupPlanManager.GetBackupPlan(planId);
        if (backup is null)
            return Task.FromResult(false);

        if (!Directory.Exists(backup.PathToBackup))
        {
            _logger.LogWarning("Backup path for {Name} does not exist anymore. Deactivating...", backup.Name);
            // The localized text keeps the literal token {backup.Name}, which string.Replace fills
            // in, so a translation must keep that exact token for the name to appear.
            _messageHub.CreateMessage(_localizer["Backup path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), _localizer["Backup path does not exist"], Severity.Warning);
            backup.Status = BackupStatus.Error;
            backup.ErrorMsgs.Add(new ErrorTextClass(_localizer["Backup path does not exist"], _localizer["Backup path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), ErrorTextType.Error));
            backup.IsActivated = false;
            return Task.FromResult(false);
        }

        // Reached only when the source folder exists, so one call reports at most one missing
        // folder.
        if (!Directory.Exists(backup.PathToSave))
        {
            _logger.LogWarning("Save path for {Name} does not exist anymore. Deactivating...", backup.Name);
            _messageHub.CreateMessage(_localizer["Save path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), _localizer["Save path does not exist"], Severity.Warning);
            backup.Status = BackupStatus.Error;
            backup.ErrorMsgs.Add(new ErrorTextClass(_localizer["Save path does not exist"], _localizer["Save path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), ErrorTextType.Error));
            backup.IsActivated = false;
            return Task.FromResult(false);
        }

        backup.LatestBackups.Purge();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The first pass checks every plan; starting waits for the second pass, so no plan is started
    /// before all have been checked.
    /// </summary>
    private async Task CheckBackupsIntegrity()
    {
        foreach (BackupPlan backup in _backupPlanManager.GetBackupPlans())
        {
            // Re-applies the plan's stored Limit through SetBackupLimit, the same call the editor
            // uses when the count changes.
            backup.SetBackupLimit(backup.Limit);
            // Clears earlier messages, so after the check the list holds only what this run adds.
            backup.ErrorMsgs.Clear();
            if (!Directory.Exists(backup.PathToBackup))
            {
                _logger.LogWarning("Backup path for {Name} does not exist anymore. Deactivating...", backup.Name);
                // A missing folder on an inactive plan is only logged: no message, error entry or
                // stop.
                if (backup.IsActivated)
                {
                    _messageHub.CreateMessage(_localizer["Backup path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), _localizer["Backup path does not exist"], Severity.Warning);
                    backup.ErrorMsgs.Add(new ErrorTextClass(_localizer["Backup path does not exist"], _localizer["Backup path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), ErrorTextType.Error));
                    await StopBackupPlan(backup);
                    // Stopping leaves a plan Idle, so the error status is set afterwards.
                    backup.Status = BackupStatus.Error;
                }
            }

            // Checked even after the source folder failed, so a plan missing both folders can get
            // two error entries if it is still activated here.
            if (!Directory.Exists(backup.PathToSave))
            {
                _logger.LogWarning("Save path for {Name} does not exist anymore. Deactivating...", backup.Name);
                if (backup.IsActivated)
                {
                    _messageHub.CreateMessage(_localizer["Save path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), _localizer["Save path does not exist"], Severity.Warning);
                    backup.ErrorMsgs.Add(new ErrorTextClass(_localizer["Save path does not exist"], _localizer["Save path for {backup.Name} does not exist anymore. Deactivating..."].ToString().Replace("{backup.Name}", backup.Name), ErrorTextType.Error));
                    await StopBackupPlan(backup);
                    backup.Status = BackupStatus.Error;
                }
            }

            backup.LatestBackups.Purge();
        }

        // Only activated plans without authentication are started here; plans that use
        // authentication are left for the notice below.
        foreach (BackupPlan backup in _backupPlanManager.GetBackupPlans().Where(x => x.IsActivated))
        {
            if (!backup.Options.UsesAuthentication)
            {
                await StartBackupPlan(backup);
            }
        }

        // A single notice covers any number of activated authenticated plans whose backup is not
        // yet decrypted.
        if (_backupPlanManager.GetBackupPlans().Any(x => x is { IsActivated: true, Options: { UsesAuthentication: true } } && !_backupEncryptionManager.IsBackupDecrypted(x.Id)))
        {
            _messageHub.CreateMessage(_localizer["Backup needs attention"], "DorviTro", Severity.Normal);
        }
    }

    /// <summary>
    /// The watcher call is awaited, but SaveBackups is async void, so this returns before the plan
    /// file is written.
    /// </summary>
    public async Task StartBackupPlan(BackupPlan plan)
    {
        await _fileWatcherService.StartBackupPlan(plan);
        _backupPlanManager.BackupsChanged();
        _backupPlanManager.SaveBackups();
    }

    public async Task StopBackupPlan(BackupPlan plan)
    {
        await _fileWatcherService.StopBackupPlan(plan);
        _backupPlanManager.BackupsChanged();
        _backupPlanManager.SaveBackups();
    }
}
