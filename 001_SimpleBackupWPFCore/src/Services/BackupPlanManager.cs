/*
 * Holds the list of backup plans in memory, loads it from backup.json under the local application
 * data folder and writes it back on every change. The constructor applies the configured culture,
 * reapplies it whenever the settings provider reports a change, and starts loading on the thread
 * pool without waiting. InitFinished turns true and is announced once loading ends, even if
 * loading failed, which is the signal the activator waits for. Other services find plans by id,
 * change them and then call BackupsChanged and SaveBackups.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using System.Globalization;
using System.Text.Json;

namespace SimpleBackupWPF.Core.Services;

public class BackupPlanManager : ObservableObject
{
    /// <summary>
    /// Starts empty and is replaced as a whole by the loaded list, so any reference taken before
    /// loading ends points to the old empty list.
    /// </summary>
    private List<BackupPlan> _backupPlans = [];
    private readonly IStringLocalizer<SimpleBackupResources> _localizer;
    private readonly ILogger<BackupPlanManager> _logger;
    private readonly MessageHub _messageHub;

    public bool InitFinished { get; private set; }

    public BackupPlanManager(IStringLocalizer<SimpleBackupResources> localizer, ILogger<BackupPlanManager> logger, MessageHub messageHub, IOptions<BackupLiteSettings> settings, SettingsProvider settingsProvider)
    {
        SetCulture(settings.Value);
        // The handler ignores which property changed and reapplies the culture on every change.
        settingsProvider.PropertyChanged += (_, _) => { SetCulture(settings.Value); };
        _localizer = localizer;
        _logger = logger;
        _messageHub = messageHub;

        // Not awaited, so the constructor returns before loading; InitFinished may turn true
        // before or after others subscribe.
        Task.Run(async () => { await Init(); });
    }

    /// <summary>
    /// Sets the culture for the current thread and, through the Default properties, for threads
    /// created later. An unknown culture name makes GetCultureInfo throw CultureNotFoundException.
    /// </summary>
    private static void SetCulture(BackupLiteSettings settings)
    {
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(settings.CurrentCultureString);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(settings.CurrentCultureString);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo(settings.CurrentCultureString);
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(settings.CurrentCultureString);
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(settings.CurrentCultureString);
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(settings.CurrentCultureString);
    }

    private async Task Init()
    {
        // A second call after loading returns at once and raises no event.
        if (InitFinished)
        {
            return;
        }

        _logger.LogDebug("Initializing PlanManager...");
        // A missing file or folder, or a file that is no plan list, is logged and keeps the empty
        // list, so loading still finishes.
        try
        {
            string json = await File.ReadAllTextAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviTro", "Data", "backup.json"));
            // An empty or whitespace-only file keeps the empty list, and so does the JSON text
            // null, which deserializes to null.
            if (!string.IsNullOrWhiteSpace(json))
            {
                List<BackupPlan>? plans = JsonSerializer.Deserialize<List<BackupPlan>>(json);
                if (plans != null)
                {
                    _backupPlans = plans;
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not load the backup plans");
        }

        // Set after the catch, so a failed load still ends with InitFinished true and an empty
        // plan list.
        InitFinished = true;
        OnPropertyChanged(nameof(InitFinished));
    }

    public void BackupsChanged()
    {
        // The event carries the name _backupPlans, so a listener filtering by property name must
        // compare against that string.
        OnPropertyChanged(nameof(_backupPlans));
    }

    /// <summary>
    /// Adds without checking for a plan that already has the same id.
    /// </summary>
    public void AddBackupPlan(BackupPlan plan)
    {
        _backupPlans.Add(plan);
        OnPropertyChanged(nameof(_backupPlans));
        SaveBackups();
    }

    /// <summary>
    /// For a known plan, deletes each file in LatestBackups.Files and then the save archive. A
    /// failed delete is logged and the loop goes on, so one locked file does not stop the others.
    /// An unknown id skips the deletes; RemoveAll then removes nothing, and the event and save
    /// still run.
    /// </summary>
    public void RemoveBackupPlan(Guid backupPlanId)
    {
        BackupPlan plan = GetBackupPlan(backupPlanId);
        if (plan != null)
        {
            foreach (string file in plan.LatestBackups.Files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Could not delete latest backup");
                }
            }

            // For a save folder D:\Saves the archive is D:\Saves\{Id}-Backup.zip, with the plan's
            // Guid in place of {Id}.
            string backupPath = Path.Combine(plan.PathToSave, $"{plan.Id}-Backup.zip");
            if (File.Exists(backupPath))
            {
                try
                {
                    File.Delete(backupPath);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Could not delete save file");
                }
            }
        }

        _backupPlans.RemoveAll(x => x.Id == backupPlanId);
        OnPropertyChanged(nameof(_backupPlans));
        SaveBackups();
    }

    public IEnumerable<BackupPlan> GetBackupPlans()
    {
        // Returns the list itself, not a copy; enumerating it while AddBackupPlan or
        // RemoveBackupPlan changes it throws InvalidOperationException.
        return _backupPlans;
    }

    public BackupPlan GetBackupPlan(Guid backupPlanId)
    {
        // Returns null when no plan has the id, even though the return type is not marked
        // nullable.
        return _backupPlans.FirstOrDefault(x => x.Id == backupPlanId);
    }

    /// <summary>
    /// Async void: callers cannot await the write, and overlapping saves may finish in any order. A
    /// failed write is logged, since nothing could catch it.
    /// </summary>
    public async void SaveBackups()
    {
        _logger.LogInformation("Saving backups");
        try
        {
            // Polls every 250 ms with no upper limit, so the save waits as long as IsFileLocked
            // reports the file as locked.
            while (BackupHelperFunctions.IsFileLocked(new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviTro", "Data", "backup.json"))))
            {
                await Task.Delay(250);
            }
            // Serializes the list as it is at write time, so a save that waited also writes
            // changes made during the wait.
            await File.WriteAllTextAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviTro", "Data", "backup.json"), JsonSerializer.Serialize(_backupPlans, SerializerOptions.IndentedOptions));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not save the backup plans");
        }
    }

    public void ChangeBackupStatus(Guid backupId, BackupStatus newBackupStatus)
    {
        // First throws InvalidOperationException for an unknown id, unlike GetBackupPlan, which
        // returns null.
        BackupPlan plan = _backupPlans.First(x => x.Id == backupId);
        plan.Status = newBackupStatus;

        // The status name is used as a localizer key, so Error is shown as the text found under
        // the key Error.
        _messageHub.CreateMessage(_localizer["Backup {backup.Name} has changed status to: {newBackupStatus}"].ToString().Replace("{backup.Name}", plan.Name).Replace("{newBackupStatus}", _localizer[newBackupStatus.ToString()]), "DorviTro", GetSeverity(newBackupStatus));
        plan.ErrorMsgs.Add(new ErrorTextClass(_localizer["Backup status changed"], _localizer["Backup {backup.Name} has changed status to: {newBackupStatus}"].ToString().Replace("{backup.Name}", plan.Name).Replace("{newBackupStatus}", _localizer[newBackupStatus.ToString()]), ErrorTextType.Info));
        SaveBackups();
    }

    private Severity GetSeverity(BackupStatus newBackupStatus)
    {
        // Working maps to Success, and both Syncing and Idle map to Info; any value outside these
        // five throws ArgumentOutOfRangeException.
        return newBackupStatus switch
        {
            BackupStatus.Error => Severity.Error,
            BackupStatus.Syncing => Severity.Info,
            BackupStatus.Working => Severity.Success,
            BackupStatus.Warning => Severity.Warning,
            BackupStatus.Idle => Severity.Info,
            _ => throw new ArgumentOutOfRangeException(nameof(newBackupStatus), newBackupStatus, null)
        };
    }
}
