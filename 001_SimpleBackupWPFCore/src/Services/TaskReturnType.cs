/*
 * Outcome a backup task reports: success, error, retry or cancellation.
 */
namespace SimpleBackupWPF.Core.Services;

public enum TaskReturnType
{
    Success,
    Error,
    Retry,
    Cancelled
}
