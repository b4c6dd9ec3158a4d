namespace SimpleBackupWPF.Core.Models;

/// <summary>
/// What the log manager does with a plan after recording a message.
/// </summary>
public enum LogBehaviour
{
    None,
    Stop,
    Restart,
    ForceShutdown,
    RedundantCopy
}
