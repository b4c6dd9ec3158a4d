/*
 * Blazor page that lets the user restore or delete the stored backup archives of one backup plan.
 * OnInitialized resolves the plan from the route Id and sends the user home if that fails. The
 * folder dialog fills _restorePath, which RestoreSelectedBackup needs before it extracts a zip
 * into a subfolder named after the plan id and opens that folder in Explorer. The file helpers
 * return fallback values instead of throwing when a file is missing or unreadable.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;

namespace SimpleBackupWPF.Pages.Restore;

[Route("/restore/{Id}")]
public partial class Restore : ComponentBase
{
    [Parameter]
    public string Id { get; set; } = string.Empty;

    [Inject]
    private ILogger<Restore> Logger { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SimpleBackupResources> Localizer { get; set; } = null!;

    [Inject]
    private BackupPlanManager BackupPlanManager { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    private BackupPlan Backup { get; set; } = null!;

    private string _restorePath = string.Empty;

    private bool Loading { get; set; }

    protected override void OnInitialized()
    {
        if (string.IsNullOrEmpty(Id))
        {
            NavigationManager.NavigateTo("/", false, false);
            return;
        }

        // An Id that is not a valid GUID becomes Guid.Empty, so it is still looked up instead of
        // throwing; a null plan redirects home.
        var backup = BackupPlanManager.GetBackupPlan(Guid.TryParse(Id, out var guid) ? guid : Guid.Empty);
        if (backup == null || string.IsNullOrEmpty(backup.Id.ToString()))
        {
            NavigationManager.NavigateTo("/", false, false);
            return;
        }

        backup.LatestBackups.Purge();
        Backup = backup;
    }

    private void OpenFolderDialog()
    {
        var folderBrowserDialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
        {
            ShowNewFolderButton = true,
            Description = Localizer["Select a folder"],
            UseDescriptionForTitle = true
        };

        // ShowDialog returns a nullable bool: only an explicit false (cancel) keeps the previous
        // path, while true or null takes SelectedPath.
        if (folderBrowserDialog.ShowDialog() == false)
            return;

        _restorePath = folderBrowserDialog.SelectedPath;
        StateHasChanged();
    }

    /// <summary>
    /// Gives the archive length in bytes, or 0 when the file is missing or FileInfo throws, so a
    /// missing file and an empty one look alike.
    /// </summary>
    private long GetFileSize(string path)
    {
        if (!File.Exists(path))
            return 0;

        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Failed to retrieve information for latest backup on Restore");
            return 0;
        }
    }

    /// <summary>
    /// Missing or unreadable files fall back to the current time, so such an entry shows as written
    /// just now.
    /// </summary>
    private DateTime GetFileWriteDate(string path)
    {
        if (!File.Exists(path))
            return DateTime.Now;

        try
        {
            return new FileInfo(path).LastWriteTime;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Failed to retrieve information for latest backup on Restore");
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Returns the folder to extract into, or an empty string as a failure signal after the user is
    /// told. If the folder exists, a name with a yyyy-MM-dd_HH-mm-ss suffix of the current time is
    /// returned but not created, since extraction creates it.
    /// </summary>
    private string CheckAndCorrectRestorePath(string path)
    {
        try
        {
            // Explicit naming for backups with the same name
            if (Directory.Exists(path))
                return $"{path}-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";

            Directory.CreateDirectory(path);
            return path;

        }
        catch (Exception exception)
        {
            Snackbar.Add(Localizer["Restore.Message.CreateRestoreDirFailed"]);
            Logger.LogError(exception, "Failed to create or access the restore directory.");
            return string.Empty;
        }
    }

    private static void OpenPath(string path) => System.Diagnostics.Process.Start("explorer.exe", path); 
    
    /// <summary>
    /// Flips rather than sets the flag, so every path that turns loading on must turn it off
    /// exactly once.
    /// </summary>
    private void EnableDisableLoadingState()
    {
        Loading = !Loading;
        StateHasChanged();
    }

    private async Task DeleteBackupFile(string path)
    {
        if (!File.Exists(path))
            return;

        var result = await DialogService.ShowMessageBox(Localizer["Delete"], Localizer["message.deleteBackupFile"], Localizer["Yes"], Localizer["No"]);

        // The result is a nullable bool; closing the box without choosing gives null and counts as
        // No.
        if(result == true)
        {
            try
            {
                File.Delete(path);

                // The entry leaves the list only after the delete succeeds, so a failed delete
                // keeps it visible.
                Backup.LatestBackups.Remove(path);
                StateHasChanged();

            }
            catch(Exception exception)
            {
                Logger.LogError(exception, "Failed to delete backup file!");
                Snackbar.Add(Localizer["warn.deleteBackupFileFailed"], Severity.Warning);
            }
        }
    }

    /// <summary>
    /// All work runs synchronously, and the returned Task is already completed.
    /// </summary>
    private Task RestoreSelectedBackup(string path)
    {
        if (string.IsNullOrEmpty(_restorePath) || !Directory.Exists(_restorePath))
        {
            Snackbar.Add(Localizer["error.invalidRestorePath"], Severity.Error);
            return Task.CompletedTask;
        }

        EnableDisableLoadingState();
        // For example, a restore folder D:\Restore and plan id X give D:\Restore\X. A fresh folder
        // is picked because ExtractToDirectory throws if an extracted file would overwrite an
        // existing one.
        var restorePath = CheckAndCorrectRestorePath(Path.Combine(_restorePath, Backup.Id.ToString()));
        if (string.IsNullOrEmpty(restorePath))
        {
            EnableDisableLoadingState();
            return Task.CompletedTask;
        }

        try
        {
            ZipFile.ExtractToDirectory(path, restorePath);
            Snackbar.Add(Localizer["Restore successfull!"], Severity.Info);
            OpenPath(restorePath);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Failed to extract backup");
            Snackbar.Add(Localizer["error.extractBackupFailed"], Severity.Error);
        }

        EnableDisableLoadingState();
        return Task.CompletedTask;
    }
}
