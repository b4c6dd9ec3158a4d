/*
 * Abstract base for queued backup tasks. It holds the plan, the plan's log manager, the changed
 * and old paths and a per-task cancellation token, and leaves the archive work to ExecuteAsync in
 * each subclass. It also measures and caches the task's size for the large-task warning, limits
 * retries per task and builds the path of the plan's zip archive.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace SimpleBackupWPF.Core.Tasks
{
    public abstract class BackupTask : IBackupTask
    {
        protected readonly ILogger<BackupTask> Logger;
        protected readonly IStringLocalizer<SimpleBackupResources> Localizer;
        /// <summary>
        /// Private, so only Cancel can trigger the token exposed through CancellationToken.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        public required BackupPlanLogManager BackupPlanLogManager { get; set; }
        public required BackupPlan BackupPlan { get; set; }
        public BackupTaskType TaskType { get; set; }
        public CancellationToken CancellationToken { get { return _cancellationTokenSource.Token; } }

        public string ChangedPath { get; set; } = string.Empty;
        protected string OldPath { get; set; } = string.Empty;
        private int _retryCount;
        /// <summary>
        /// Zero means not measured yet, -1 means measuring failed, and any other value is the
        /// cached size.
        /// </summary>
        private long _taskSize;

        protected BackupTask(IStringLocalizer<SimpleBackupResources> localizer, ILogger<BackupTask> logger, BackupPlanLogManager logManager)
        {
            Localizer = localizer;
            Logger = logger;
            BackupPlanLogManager = logManager;
        }

        public abstract Task ExecuteAsync(ZipFile zipFile, ConcurrentQueue<IBackupTask> concurrentQueue);
        protected long GetFileSize()
        {
            // A locked file falls through: it is not a directory either, so the result is 0 and it
            // is measured again on the next call.
            if (File.Exists(ChangedPath) && !BackupHelperFunctions.IsFileLocked(new FileInfo(ChangedPath)))
            {
                try
                {
                    return _taskSize = new FileInfo(ChangedPath).Length;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error while getting file size");
                    return _taskSize = -1;
                }
            }

            // A path that is neither an existing unlocked file nor a directory yields 0.
            if (!Directory.Exists(ChangedPath))
            {
                return _taskSize = 0;
            }
            if (TaskType == BackupTaskType.Sync)
            {
                // Only sync tasks measure a whole folder, blocking on the asynchronous sum; other
                // task types pointing at a directory get -1.
                return _taskSize = GetFolderSize().Result;
            }
            return _taskSize = -1;
        }

        private async Task<long> GetFolderSize()
        {
            long size = 0;
            try
            {
                var di = new DirectoryInfo(ChangedPath);

                // Sums every file below the folder that passes the plan's filters. A file whose
                // size can't be read is skipped with a warning, while failing to list the folder
                // returns -1.
                foreach (var fileInfo in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (!await BackupHelperFunctions.ProcessWildcard(BackupPlan, fileInfo.FullName))
                        {
                            continue;
                        }
                        size += fileInfo.Length;
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning(e, "Failed to get size of file {FullName}.", fileInfo.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Failed to get task folder size. {Message}", e.Message);
                return -1;
            }
            return size;
        }

        protected async Task<bool> Retry(string? path)
        {
            // Allows five retries per task object. The sixth call logs an error with the path in
            // place of "{0}", using ChangedPath when no path is given, and returns false; the
            // counter is never reset.
            if (_retryCount >= 5)
            {
                await BackupPlanLogManager.AddLogMessage(new ErrorTextClass(Localizer["title.RetryCount"],
                    Localizer["lbl.RetryCount"].ToString().Replace("{0}", string.IsNullOrEmpty(path) ? ChangedPath : path),
                    ErrorTextType.Error, LogBehaviour.None), BackupPlan.Id);
                return false;
            }

            _retryCount++;
            return true;
        }

        /// <summary>
        /// One archive per plan, named after the plan id, inside the plan's save folder; the
        /// background service opens this file.
        /// </summary>
        public string BackupFilePath => Path.Combine(BackupPlan.PathToSave, $"{BackupPlan.Id}-Backup.zip");

        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
            Logger.LogDebug("Task cancelled. Task: {Id}", BackupPlan.Id);
        }

        public long GetTaskSize()
        {
            // A failed measurement reports 0 and is not retried, an unmeasured or zero size is
            // measured now, and any other value is returned from the cache.
            return _taskSize switch
            {
                -1 => 0,
                0 => GetFileSize(),
                _ => _taskSize
            };
        }
    }
}
