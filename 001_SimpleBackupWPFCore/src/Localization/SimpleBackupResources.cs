namespace SimpleBackupWPF.Core.Localization;

/// <summary>
/// Marker type for the shared resource texts in SimpleBackupResources.resx.
/// </summary>
public class SimpleBackupResources
{
}
