/*
 * Shows open-file, save-file and folder dialogs; each returns a nullable path and takes an
 * optional filter, name or starting directory.
 */
namespace TorreTix.Core.Interfaces;

public interface IFileDialogService
{
    string? ShowOpenFileDialog(string filter, string? initialDirectory = null, string? title = null);

    string? ShowSaveFileDialog(string filter, string? defaultName = null, string? initialDirectory = null);

    string? ShowFolderDialog(string title);
}
