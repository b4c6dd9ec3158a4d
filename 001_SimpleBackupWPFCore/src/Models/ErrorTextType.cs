/*
 * Severity of a logged plan message, read back through GetErrorTextType.
 */
namespace SimpleBackupWPF.Core.Models;

public enum ErrorTextType
{
    Error,
    Warning,
    Info
}
