namespace SimpleBackupWPF.Core.Models;

/// <summary>
/// What happens when a task is larger than 2 GB; the background loop warns only for Warning.
/// </summary>
public enum LargeFileBehavior
{
    Warning,
    Ignore
}
