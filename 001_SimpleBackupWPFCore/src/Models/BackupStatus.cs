namespace SimpleBackupWPF.Core.Models;

/// <summary>
/// State of a backup plan; each member's name is also its resource key.
/// </summary>
public enum BackupStatus
{
    AWAITING,
    Idle,
    Syncing,
    Working,
    Warning,
    Error,
    Paused,
    InProgress,
    Success
}
