namespace SimpleBackupWPF.Core.Models;

/// <summary>
/// Which plans the backups list shows.
/// </summary>
public enum PlanFilter
{
    AllBackups,
    FailedBackups
}
