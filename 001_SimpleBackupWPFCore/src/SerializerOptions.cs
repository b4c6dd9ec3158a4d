using System.Text.Json;

namespace SimpleBackupWPF.Core;

/// <summary>
/// For optimal performance, <see cref="JsonSerializerOptions"/> instances should be cached and reused.
/// </summary>
internal static class SerializerOptions
{
    /// <summary>
    /// Shared instance, reused for every call, that writes indented JSON.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedOptions = new()
    {
        WriteIndented = true
    };
}
