/*
 * Each method builds its dialog, sets optional fields only when they are given, shows the dialog
 * modally and maps a true result to the chosen path.
 */
using Microsoft.Win32;
using TorreTix.Core.Interfaces;

namespace TorreTix.UI.Services;

/// <summary>The WPF open/save/folder dialogs; each returns the chosen path, or null when cancelled.</summary>
public class FileDialogService : IFileDialogService
{
    public string? ShowOpenFileDialog(string filter, string? initialDirectory = null, string? title = null)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        // A null or empty argument leaves the dialog's own default in place.
        if (!string.IsNullOrEmpty(initialDirectory)) dialog.InitialDirectory = initialDirectory;
        if (!string.IsNullOrEmpty(title)) dialog.Title = title;
        // ShowDialog returns a nullable bool, and both false and null give no path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ShowSaveFileDialog(string filter, string? defaultName = null, string? initialDirectory = null)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = defaultName ?? string.Empty };
        if (!string.IsNullOrEmpty(initialDirectory)) dialog.InitialDirectory = initialDirectory;
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ShowFolderDialog(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
