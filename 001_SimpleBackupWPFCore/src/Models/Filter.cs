namespace SimpleBackupWPF.Core.Models;

/// <summary>
/// A group of wildcard patterns such as "*.mp3"; saved inside backup.json with its plan.
/// </summary>
public class Filter
{
    public FilterType FilterType { get; set; }

    public List<string> Filters { get; set; } = [];

    public bool IsActive { get; set; }
}
