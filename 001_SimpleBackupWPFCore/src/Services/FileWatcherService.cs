/*
 * Watches each activated backup plan's source folder with a FileSystemWatcher and turns file
 * events into queued backup tasks. StartBackupPlan creates the watcher, stores it by plan Id and
 * enqueues an initial Sync for the plan's folder. The event handlers are closures over their plan:
 * they filter each path through attribute and wildcard checks, then call BackupTaskFactory.
 * StopBackupPlan disposes the watcher and cancels the plan's queued tasks, and a watcher error
 * triggers that stop. The watcher map keeps one watcher per plan.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;

namespace SimpleBackupWPF.Core.Services;

public class FileWatcherService
{
    private readonly BackupTaskFactory _taskFactory;
    private readonly ILogger<FileWatcherService> _logger;
    private readonly BackupTaskManager _taskManager;
    private readonly MessageHub _messageHub;
    private readonly IStringLocalizer<SimpleBackupResources> _localizer;
    /// <summary>
    /// One watcher per plan Id; a second start for the same plan is refused by TryAdd.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileSystemWatcher> _activeBackups = new();

    public FileWatcherService(BackupTaskFactory taskFactory, ILogger<FileWatcherService> logger, BackupTaskManager taskManager, MessageHub messageHub, IStringLocalizer<SimpleBackupResources> localizer)
    {
        _taskFactory = taskFactory;
        _logger = logger;
        _taskManager = taskManager;
        _messageHub = messageHub;
        _localizer = localizer;
    }

    /// <summary>
    /// True only for a rooted path whose root begins with two backslashes, as a UNC share path
    /// does. The Task wrapper carries no asynchronous work.
    /// </summary>
    private static Task<bool> IsNetworkPath(string path)
    {
        return Task.FromResult(!string.IsNullOrEmpty(path) &&
               Path.IsPathRooted(path) &&
               Path.GetPathRoot(path).StartsWith(@"\\"));
    }

    public async Task StartBackupPlan(BackupPlan backupPlan)
    {
        // Events are enabled at construction, before the handlers are attached and before the
        // duplicate check, which is why a watcher that loses the TryAdd is disposed below. A
        // network path gets a 64 KiB internal buffer and a local one 128 KiB.
        var watcher = new FileSystemWatcher(backupPlan.PathToBackup)
        {
            NotifyFilter = NotifyFilters.FileName |
                           NotifyFilters.DirectoryName |
                           NotifyFilters.Attributes |
                           NotifyFilters.Size |
                           NotifyFilters.CreationTime,
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
            InternalBufferSize = await IsNetworkPath(backupPlan.PathToBackup) ? 65536 : 131072
        };

        RegisterWatcherEvents(watcher, backupPlan);

        if (_activeBackups.TryAdd(backupPlan.Id, watcher))
        {
            // The progress and deep-link arguments matter only when MessageHub falls back to a
            // toast, which then gets an indeterminate progress bar and click activation.
            _messageHub.CreateMessage(_localizer["Backup {backup.Name} is starting..."].ToString().Replace("{backup.Name}", backupPlan.Name),"DorviTro", Severity.Info, new Dictionary<string, object>
            {
                {"progress", null},
                {"execute-deep-link", "com.pelmerel.backuplite://show" }
            });

            backupPlan.IsActivated = true;
            backupPlan.Status = BackupStatus.Syncing;
            // The Sync task is given the plan's root folder as its path rather than a single
            // changed file.
            await _taskFactory.CreateBackupTask(backupPlan.Id, BackupTaskType.Sync, backupPlan.PathToBackup);
        }
        else
        {
            // The plan already has a watcher, so this duplicate is released without touching the
            // plan's flags or its queue.
            watcher.Dispose();
        }
    }

    private void RegisterWatcherEvents(FileSystemWatcher watcher, BackupPlan backupPlan)
    {
        watcher.Changed += Changed(backupPlan);
        watcher.Renamed += Rename(backupPlan);
        watcher.Error += Error(backupPlan);

        watcher.Created += Created(backupPlan);

        // Deletions are watched only when the plan allows deleting files, and the handler checks
        // that option again when an event arrives.
        if (backupPlan.Options.DeleteFiles)
        {
            watcher.Deleted += Deleted(backupPlan);
        }
    }

    public async Task StopBackupPlan(BackupPlan backupPlan)
    {
        if (_activeBackups.ContainsKey(backupPlan.Id))
        {
            // If another caller removed the watcher between the check and here, this call returns
            // without resetting the plan's flags.
            if (!_activeBackups.Remove(backupPlan.Id, out var watcher))
                return;

            watcher.Dispose();

            await _taskManager.StopBackupTasks(backupPlan.Id);

            _messageHub.CreateMessage(_localizer["Message.StopBackup"].ToString().Replace("{0}", backupPlan.Name), "DorviTro", Severity.Info);
        }

        // Also reached for a plan with no watcher, so stopping an inactive plan still marks it
        // inactive and Idle.
        backupPlan.IsActivated = false;
        backupPlan.Status = BackupStatus.Idle;
    }

    /// <summary>
    /// Returns false for hidden or temporary files when those filters are on, and otherwise defers
    /// to the wildcard check. A file that vanished before its attributes could be read is logged
    /// and skipped. Other exceptions propagate to the calling event handler.
    /// </summary>
    private async Task<bool> ShouldProcessFile(BackupPlan backupPlan, string path)
    {
        try
        {
            var fileAttributes = File.GetAttributes(path);

            // is hidden && filter is activated
            if (backupPlan.Options.FilterHiddenFiles && (fileAttributes & FileAttributes.Hidden) ==
                FileAttributes.Hidden)
                return false;

            // is temp && filter is activated
            if (backupPlan.Options.FilterTempFiles && ( (fileAttributes & FileAttributes.Temporary) == FileAttributes.Temporary | Path.GetExtension(path).Equals(".tmp", StringComparison.CurrentCultureIgnoreCase)))
                return false;

            return await ProcessWildcard(backupPlan, path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            _logger.LogWarning(e, "File captured by FileSystemWatcher was not found! Skip processing of that file.");
        }

        return false;
    }

    private FileSystemEventHandler Deleted(BackupPlan backupPlan)
    {
        return (_, args) =>
        {
            if (args.ChangeType != WatcherChangeTypes.Deleted)
                return;

            if (backupPlan.Options.DeleteFiles)
            {
                // A deleted file has no attributes left to read, so only the wildcard check is
                // applied here, not ShouldProcessFile.
                if (ProcessWildcard(backupPlan, args.FullPath).Result)
                    _taskFactory.CreateBackupTask(backupPlan.Id, BackupTaskType.Delete, args.FullPath).Wait();
            }

            _logger.LogDebug("Deleted event: {FullPath}. Deleted in: {Name}", args.FullPath, backupPlan.Name);
        };
    }

    private FileSystemEventHandler Created(BackupPlan backupPlan)
    {
        return (_, args) =>
        {
            if (args.ChangeType != WatcherChangeTypes.Created)
                return;

            // Each handler waits on the async calls with Result and Wait, so the watcher's
            // callback thread is held until the task is enqueued.
            if (ShouldProcessFile(backupPlan, args.FullPath).Result)
                _taskFactory.CreateBackupTask(backupPlan.Id, BackupTaskType.Add, args.FullPath).Wait();

            _logger.LogDebug("Created event: {FullPath}. Added to: {Name}", args.FullPath, backupPlan.Name);
        };
    }

    private ErrorEventHandler Error(BackupPlan backupPlan)
    {
        return (_, args) =>
        {
            // The error is recorded on the plan itself, so its status and message list show why
            // the watcher stopped.
            backupPlan.Status = BackupStatus.Error;
            
            backupPlan.ErrorMsgs.Add(new ErrorTextClass(
                $"Error in {backupPlan.Name} watcher",
                args.GetException().Message,
                ErrorTextType.Error,
                LogBehaviour.None));

            _messageHub.CreateMessage(_localizer["Backup {name} stopped! A error has occured. For more info check the corresponding Backup!"].ToString().Replace("{name}", backupPlan.Name),
                "DorviTro", Severity.Error);

            _logger.LogWarning(args.GetException(), "Removed watcher for {Name} because of error", backupPlan.Name);

            // The stop runs on a thread-pool thread, not inside the watcher's own error callback.
            // It disposes this watcher and cancels the plan's queued tasks.
            Task.Run(()=> StopBackupPlan(backupPlan));
        };
    }
    
    private RenamedEventHandler Rename(BackupPlan backupPlan)
    {
        return (_, args) =>
        {
            if (args.ChangeType != WatcherChangeTypes.Renamed)
                return;

            // Renames are queued only when the plan allows overwriting. The task gets both the new
            // and the old full path.
            if (backupPlan.Options.Overwrite && ShouldProcessFile(backupPlan, args.FullPath).Result)
                _taskFactory.CreateBackupTask(backupPlan.Id, BackupTaskType.Change, args.FullPath, args.OldFullPath).Wait();

            _logger.LogDebug("Renamed {OldName} to {Name} for {Name}", args.OldName, args.Name, backupPlan.Name);
        };
    }

    private FileSystemEventHandler Changed(BackupPlan backupPlan)
    {
        return (_, args) =>
        {
            if (args.ChangeType != WatcherChangeTypes.Changed)
                return;

            // A content or attribute change is queued as an Add task, the same kind a newly
            // created file gets.
            if (ShouldProcessFile(backupPlan, args.FullPath).Result)
                _taskFactory.CreateBackupTask(backupPlan.Id, BackupTaskType.Add, args.FullPath).Wait();

            _logger.LogDebug("Changed: {FullPath} {ChangeType}. Applied changes in: {Name}", args.FullPath,
                args.ChangeType, backupPlan.Name);
        };
    }

    private static Task<bool> ProcessWildcard(BackupPlan backupPlan, string changedPath)
    {
        var fileInfo = new FileInfo(changedPath);

        // With no filters or for a directory, everything passes. Otherwise a match of any wildcard
        // from any filter group against the file name is enough. A deleted path has no attributes
        // left, so it counts as a file.
        if (backupPlan.Options.Filter.Count == 0 || Directory.Exists(changedPath))
            return Task.FromResult(true);

        // Filter groups are flattened into one list of wildcard patterns. Each pattern is
        // converted to a regex and tested against the file name only, so for C:\Data\report.docx
        // just "report.docx" is matched.
        return Task.FromResult(backupPlan.Options.Filter
            .Select(x => x.Filters)
            .SelectMany(x => x)
            .Any(x => 
                Regex.IsMatch(fileInfo.Name, BackupHelperFunctions.WildCardToRegular(x))));
    }
}
