// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (the package is not served here): the
// members this program sets and reads, handed on to Windows Forms' FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public bool ShowNewFolderButton { get; set; } = true;

    public string Description { get; set; } = string.Empty;

    public bool UseDescriptionForTitle { get; set; }

    public string SelectedPath { get; set; } = string.Empty;

    /// <summary>
    /// True when a folder was chosen, which is then in SelectedPath.
    /// </summary>
    public bool? ShowDialog()
    {
        using var dialog = new FolderBrowserDialog
        {
            ShowNewFolderButton = ShowNewFolderButton,
            Description = Description,
            UseDescriptionForTitle = UseDescriptionForTitle,
            SelectedPath = SelectedPath
        };

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return false;
        }

        SelectedPath = dialog.SelectedPath;
        return true;
    }
}
