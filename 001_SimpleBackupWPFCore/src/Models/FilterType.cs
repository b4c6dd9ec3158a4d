/*
 * Kind of a plan's filter group, saved with its patterns in backup.json.
 */
namespace SimpleBackupWPF.Core.Models;

public enum FilterType
{
    Music,
    Photo,
    Office,
    Video,
    Custom,
    File
}
