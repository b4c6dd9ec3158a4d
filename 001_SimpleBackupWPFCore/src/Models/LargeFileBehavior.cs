namespace SimpleBackupWPF.Core.Models;

/// <summary>
/// What happens when a task is larger than 2 GB; Warning is 0, which the background loop checks.
/// </summary>
public enum LargeFileBehavior
{
    Warning,
    Ignore
}
