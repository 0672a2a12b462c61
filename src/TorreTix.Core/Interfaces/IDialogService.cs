/*
 * Shows error and information messages, and asks for a confirmation that returns true or false;
 * each takes an optional title.
 */
namespace TorreTix.Core.Interfaces;

public interface IDialogService
{
    void ShowError(string message, string? title = null);

    void ShowInfo(string message, string? title = null);

    bool Confirm(string message, string? title = null);
}
