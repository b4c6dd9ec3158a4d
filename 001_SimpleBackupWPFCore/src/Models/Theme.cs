/*
 * Holds a skin's name, path and whether it is dark.
 */
#pragma warning disable CS8618, CS9264

namespace SimpleBackupWPF.Core.Models;

public sealed record Theme
{
    public string Name { get; set; }
    public string Path { get; set; }
    public bool IsDarkTheme { get; set; }
}
