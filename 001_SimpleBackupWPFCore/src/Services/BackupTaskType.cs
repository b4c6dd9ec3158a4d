/*
 * Kind of backup task: a full sync or one path's change.
 */
namespace SimpleBackupWPF.Core.Services;

public enum BackupTaskType
{
    Sync,
    Add,
    Change,
    Delete
}
