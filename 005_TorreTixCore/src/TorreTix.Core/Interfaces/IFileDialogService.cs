namespace TorreTix.Core.Interfaces;

public interface IFileDialogService
{
    string? ShowOpenFileDialog(string filter, string? initialDirectory = null);

    string? ShowSaveFileDialog(string filter, string? defaultFileName = null, string? initialDirectory = null);

    string? ShowFolderDialog(string title);
}
