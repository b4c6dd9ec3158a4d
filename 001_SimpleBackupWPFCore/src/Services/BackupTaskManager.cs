/*
 * Holds pending backup tasks as one concurrent FIFO queue per plan Id. Producers add tasks through
 * EnqueueBackupTask, and consumers read the non-empty queues through TryGetQueues or
 * GetBackupQueues. StopBackupTasks cancels a plan's queued tasks and drops its queue, and the next
 * enqueue for that plan creates a fresh one.
 */
using System.Collections.Concurrent;
using SimpleBackupWPF.Core.Tasks;

namespace SimpleBackupWPF.Core.Services;

public class BackupTaskManager
{
    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<IBackupTask>> _backupPlanQueues = new();

    public bool HasTasks => _backupPlanQueues.Any(x => x.Value.Any());
    
    public int TaskCount => _backupPlanQueues.Sum(x => x.Value.Count);
    
    /// <summary>
    /// The copy is a new dictionary, but its values are the same queue objects, so dequeuing from
    /// them drains the live queues.
    /// </summary>
    public Dictionary<Guid, ConcurrentQueue<IBackupTask>> GetBackupQueues => _backupPlanQueues.ToDictionary(pair => pair.Key, pair => pair.Value);

    public Task EnqueueBackupTask(IBackupTask task)
    {
        if (!_backupPlanQueues.ContainsKey(task.BackupPlan.Id))
        {
            // If another thread adds the queue first, TryAdd returns false and the lookup below
            // picks up that thread's queue, so the task is not lost.
            _backupPlanQueues.TryAdd(task.BackupPlan.Id, new ConcurrentQueue<IBackupTask>());
        }

        if (_backupPlanQueues.TryGetValue(task.BackupPlan.Id, out var queue))
        {
            queue.Enqueue(task);
        }

        return Task.CompletedTask;
    }

    public bool TryGetQueues(out IEnumerable<KeyValuePair<Guid, ConcurrentQueue<IBackupTask>>> backupPlanQueue)
    {
        backupPlanQueue = null;

        if (!_backupPlanQueues.Any(x => x.Value.Any()))
            return false;

        // Where is deferred, so the filter runs when the caller enumerates and sees the
        // dictionary's state at that moment.
        var queues = _backupPlanQueues.Where(x => x.Value.Any());

        backupPlanQueue = queues;
        return true;
    }

    public Task StopBackupTasks(Guid backupId)
    {
        if (!_backupPlanQueues.ContainsKey(backupId))
            return Task.CompletedTask;

        if (_backupPlanQueues.TryGetValue(backupId, out var queue))
        {
            // Enumerating a ConcurrentQueue walks a snapshot, so tasks enqueued during this loop
            // are not cancelled but are dropped with the queue below.
            foreach (var backupTask in queue)
            {
                backupTask.Cancel();
            }

            _backupPlanQueues.TryRemove(backupId, out _);
        }

        return Task.CompletedTask;
    }
}
