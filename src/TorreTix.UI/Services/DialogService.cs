/*
 * Wraps MessageBox for the three dialog kinds and fills in a default title when none is given.
 */
using System.Windows;
using TorreTix.Core.Interfaces;

namespace TorreTix.UI.Services;

/// <summary>Error, information and yes/no questions through the WPF MessageBox, owned by the main window.</summary>
public class DialogService : IDialogService
{
    public void ShowError(string message, string? title = null) =>
        Show(message, title ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowInfo(string message, string? title = null) =>
        Show(message, title ?? "TorreTix", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Returns true only when Yes is clicked.
    /// </summary>
    public bool Confirm(string message, string? title = null) =>
        Show(message, title ?? "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        var owner = Application.Current?.MainWindow;
        // The main window is the owner only while it is visible; otherwise the box opens without
        // an owner.
        return owner is { IsVisible: true }
            ? MessageBox.Show(owner, message, title, buttons, image)
            : MessageBox.Show(message, title, buttons, image);
    }
}
