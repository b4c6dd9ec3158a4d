/*
 * Runs queued backup work in the background: a long-running loop wakes every five seconds, asks
 * BackupTaskManager for per-plan queues and drains them in parallel, one task per queue. Within a
 * queue, a leading sync task runs first, and the remaining tasks are applied one by one to the
 * plan's zip archive, each inside its own begin/commit update. CurrentTasks holds the task in
 * progress for each plan id, and CompletedTasks counts finished tasks per plan during a pass; both
 * are public and feed IsBusy. Failures go to the plan's log and to MessageHub, and disposal
 * cancels running tasks and stops the loop.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Concurrent;
using System.Globalization;
using FileMode = System.IO.FileMode;

namespace SimpleBackupWPF.Core.Services;

public class BackupBackgroundService : IAsyncDisposable
{
    private readonly ILogger<BackupBackgroundService> _logger;
    private readonly BackupTaskManager _taskManager;
    private readonly BackupPlanManager _planManager;
    private readonly MessageHub _messageHub;
    private readonly IStringLocalizer<SimpleBackupResources> _localizer;
    private readonly BackupLiteSettings _settings;

    public bool IsBusy => !CurrentTasks.IsEmpty;
    /// <summary>
    /// Keyed by plan id and seeded with zero for every queue at the start of a pass, then cleared
    /// once the whole pass has finished.
    /// </summary>
    public ConcurrentDictionary<Guid, int> CompletedTasks { get; } = new();
    /// <summary>
    /// Keyed by plan id, so each plan has at most one entry: the task currently being executed.
    /// </summary>
    public ConcurrentDictionary<Guid, IBackupTask> CurrentTasks { get; } = new();

    public BackupBackgroundService(ILogger<BackupBackgroundService> logger, BackupTaskManager taskManager, IOptions<BackupLiteSettings> settings, BackupPlanManager planManager, MessageHub messageHub, IStringLocalizer<SimpleBackupResources> localizer)
    {
        _logger = logger;
        _taskManager = taskManager;
        _settings = settings.Value;
        _planManager = planManager;
        _messageHub = messageHub;
        _localizer = localizer;

        // The timer and the token source are field initialisers, so they already exist here even
        // though they are declared below the constructor.
        Task.Factory.StartNew(TimerElapsed, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private readonly PeriodicTimer _periodicTimer = new(TimeSpan.FromSeconds(5));
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private async Task TimerElapsed()
    {
        _logger.LogInformation("Starting Background Service...");
        // Returns false once the timer is disposed and throws if the token is cancelled first;
        // either way the loop ends.
        while (await _periodicTimer.WaitForNextTickAsync(_cancellationTokenSource.Token))
        {
            // Skips the tick when the manager reports no queues.
            if (!_taskManager.TryGetQueues(out var queues) || queues == null)
            {
                continue;
            }

            AdjustLanguage(_settings.CurrentCultureString);

            await ExecuteQueuedTasksUntilFinished(queues);
            _logger.LogDebug("All tasks finished!");
        }
        _logger.LogInformation("Ending Background Service...");
    }
    /// <summary>
    /// Sets both the current and the default cultures so localised messages follow the configured
    /// culture; comparing against the UI culture first makes repeated calls cheap when nothing has
    /// changed.
    /// </summary>
    private static void AdjustLanguage(string cultureString)
    {
        if (cultureString == CultureInfo.CurrentUICulture.ToString())
        {
            return;
        }

        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(cultureString);
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(cultureString);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo(cultureString);
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(cultureString);
    }

    private async Task ExecuteQueuedTasksUntilFinished(IEnumerable<KeyValuePair<Guid, ConcurrentQueue<IBackupTask>>> backupPlanQueues)
    {
        try
        {
            List<Task> tasks = [];
            foreach ((Guid id, ConcurrentQueue<IBackupTask> queue) in backupPlanQueues)
            {
                // Seeds the counter that DequeueBackupTasks increments; TryAdd keeps any count
                // already stored for this id.
                CompletedTasks.TryAdd(id, 0);
                tasks.Add(DequeueBackupTasks(queue, _cancellationTokenSource.Token));
            }

            // An exception escaping any queue is logged once below, and in that case the counters
            // are not cleared.
            await Task.WhenAll(tasks);

            CompletedTasks.Clear();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Something went wrong while processing the backup tasks!");
        }
    }

    private async Task DequeueBackupTasks(ConcurrentQueue<IBackupTask> queue, CancellationToken cancellationToken)
    {
        // Peeks instead of dequeuing, so a queue that stops early still holds its first task for
        // the next pass.
        if (queue.TryPeek(out var task))
        {
            AdjustLanguage(_settings.CurrentCultureString);
            // A sync task at the head runs on its own, without the archive, before any other task
            // of this queue.
            if (task.GetType() == typeof(BackupSyncTask))
            {
                await ExecuteSyncTask(queue);
            }
            try
            {
                // Peeks again because the sync step may have emptied the queue.
                if (queue.TryPeek(out var backupTask))
                {
                    string zipFileName = task.BackupFilePath;
                    // When the archive is missing, the queue is left untouched and a restart-type
                    // entry is written to the plan's log.
                    if (!File.Exists(zipFileName))
                    {
                        await task.BackupPlanLogManager.AddLogMessage(new ErrorTextClass("Backup file not found.",
                                "The backup file was not found. The plan will now restart and sync again!",
                                ErrorTextType.Error, LogBehaviour.Restart),
                            task.BackupPlan.Id);
                        return;
                    }
                    // Exclusive open keeps other writers out while updates are applied; the archive
                    // is closed again even when an item throws.
                    using var zipFile = new ZipFile(File.Open(zipFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None));
                    // The plan password is applied only when the plan uses authentication;
                    // otherwise the archive is opened without one.
                    zipFile.Password = task.BackupPlan.Options.UsesAuthentication
                        ? task.BackupPlan.Options.Password
                        : null;

                    // Direct update mode writes changes into the opened archive itself.
                    var archive = new DiskArchiveStorage(zipFile, FileUpdateMode.Direct);

                    while (queue.TryDequeue(out var item))
                    {
                        AdjustLanguage(_settings.CurrentCultureString);
                        _logger.LogDebug("DequeueBackupTask. Task: {Id}\n", item.BackupPlan.Id);
                        // The task has already been dequeued here, so skipping a cancelled one
                        // drops it for good.
                        if (cancellationToken.IsCancellationRequested || item.CancellationToken.IsCancellationRequested)
                        {
                            continue;
                        }
                        // Each task gets its own update, committed only after it has run, so the
                        // archive changes one task at a time.
                        zipFile.BeginUpdate(archive);
                        CurrentTasks.TryAdd(item.BackupPlan.Id, item);
                        // A locked source file is put back at the end of the queue and waits for
                        // the next pass, so this loop does not meet it again at once.
                        if (!await ProcessBackupTask(item, queue))
                        {
                            CurrentTasks.Remove(item.BackupPlan.Id, out _);
                            break;
                        }
                        await item.ExecuteAsync(zipFile, queue);
                        _planManager.BackupsChanged();
                        zipFile.CommitUpdate();
                        // The indexer throws if this plan id was not seeded at the start of the
                        // pass, so this relies on each queue's key being the plan id of its tasks.
                        CompletedTasks[item.BackupPlan.Id]++;
                        CurrentTasks.Remove(item.BackupPlan.Id, out _);
                    }

                    zipFile.Close();
                }
            }
            catch (Exception e)
            {
                // Failures are reported against the plan of the task peeked at the start of this
                // queue.
                _logger.LogError(e, "Error while processing backup task");
                CurrentTasks.Remove(task.BackupPlan.Id, out _);
                await task.BackupPlanLogManager.AddLogMessage(new ErrorTextClass(_localizer["error.processTasksTitle"],
                    _localizer["error.processTasks"], ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                _messageHub.CreateMessage(_localizer["error.processTasksTitle"], "DorviTro", Severity.Error);
            }
            // Runs after both success and failure, so listeners refresh in either case.
            _planManager.BackupsChanged();
        }
    }

    private async Task ExecuteSyncTask(ConcurrentQueue<IBackupTask> queue)
    {
        // The sync task is dequeued before the lock wait, so it is no longer in the queue while it
        // runs.
        if (queue.TryDequeue(out var task))
        {
            await ProcessSyncTask(task);
            CurrentTasks.TryAdd(task.BackupPlan.Id, task);
            // Sync tasks get no archive; null is passed in its place.
            await task.ExecuteAsync(null, queue);
            _planManager.BackupsChanged();
            CurrentTasks.Remove(task.BackupPlan.Id, out _);
            // Plans are saved after each sync task, in addition to the change notification.
            _planManager.SaveBackups();
        }
    }

    private async Task ProcessSyncTask(IBackupTask task)
    {
        try
        {
            // Polls every 250 ms until the archive is either gone or free; if the check itself
            // fails, the wait ends and the task runs anyway.
            while (File.Exists(task.BackupFilePath) &&
                   BackupHelperFunctions.IsFileLocked(new FileInfo(task.BackupFilePath)))
            {
                await Task.Delay(250);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error while checking if file is locked.");
        }
        await CheckAndLogBigTaskSize(task);
    }

    private async Task CheckAndLogBigTaskSize(IBackupTask task)
    {
        // Warns above 2 GiB (2,147,483,648 bytes) only when LargeFileBehavior is Warning.
        if (task.GetTaskSize() > 2147483648 && _settings.LargeFileBehavior == LargeFileBehavior.Warning)
        {
            // The warning goes both to the plan's log and to the message hub.
            await task.BackupPlanLogManager.AddLogMessage(new ErrorTextClass(
                _localizer["title.warning.taskSize"],
                _localizer["The size of a task is bigger than 2GB. This could take a while."],
                ErrorTextType.Warning, LogBehaviour.None), task.BackupPlan.Id);
            _messageHub.CreateMessage(_localizer["The size of a task is bigger than 2GB. This could take a while."], "DorviTro", Severity.Warning);
        }
    }

    /// <summary>
    /// False when the changed file is locked and the task went back on the queue instead of running.
    /// </summary>
    private async Task<bool> ProcessBackupTask(IBackupTask task, ConcurrentQueue<IBackupTask> queue)
    {
        try
        {
            // A path that no longer exists skips the lock check, and the task goes ahead.
            if (File.Exists(task.ChangedPath) && BackupHelperFunctions.IsFileLocked(new FileInfo(task.ChangedPath)))
            {
                queue.Enqueue(task);
                return false;
            }
        }
        catch (Exception e)
        {
            // If the lock check itself fails, the task runs as if the file were free.
            _logger.LogError(e, "Error while checking if file is locked");
        }

        await CheckAndLogBigTaskSize(task);
        return true;
    }

    private Task Cancel()
    {
        // Only the tasks listed in CurrentTasks are cancelled; tasks still waiting in a queue are
        // not touched here.
        foreach ((Guid _, IBackupTask value) in CurrentTasks)
        {
            value.Cancel();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Running tasks are cancelled first. The timer is then disposed so WaitForNextTickAsync
    /// returns false, and only after that is the shared token cancelled and disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Cancel();
        await SafeDisposeAsync(_periodicTimer);
        _cancellationTokenSource.Cancel();
        await SafeDisposeAsync(_cancellationTokenSource);

        // Uses asynchronous disposal when the resource offers it.
        static async ValueTask SafeDisposeAsync(IDisposable resource)
        {
            if (resource is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync();
            }
            else
            {
                resource.Dispose();
            }
        }
    }
}
