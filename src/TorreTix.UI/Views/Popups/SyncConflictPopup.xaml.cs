/*
 * Shows a sync conflict bound to the given SyncConflictViewModel and lets the user keep the local
 * copy, the remote copy or both. Each choice runs the matching view-model command and then
 * dismisses the host. Close dismisses the host without running any command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

public partial class SyncConflictPopup : UserControl
{
    private readonly SyncConflictViewModel _viewModel;

    public SyncConflictViewModel ViewModel => _viewModel;

    public SyncConflictPopup(SyncConflictViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        DataContext = vm;
    }

    private void KeepLocal_Click(object sender, RoutedEventArgs e)
    {
        // The command runs before the host is dismissed, so the chosen resolution is applied
        // first.
        _viewModel.KeepLocalCommand.Execute(null);
        ClosePopup();
    }

    private void KeepRemote_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.KeepRemoteCommand.Execute(null);
        ClosePopup();
    }

    private void KeepBoth_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.KeepBothCommand.Execute(null);
        ClosePopup();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ClosePopup();
    }

    private void ClosePopup()
    {
        // A Popup's child has PopupRoot as its visual root; the Popup is only its logical parent.
        if (Parent is System.Windows.Controls.Primitives.Popup owner)
        {
            owner.IsOpen = false;
            return;
        }
        // When the Popup is not the logical parent, walk visual ancestors and close the first
        // Popup or Window reached; if neither is found, the control collapses itself.
        DependencyObject? parent = VisualTreeHelper.GetParent(this);
        while (parent != null)
        {
            if (parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
            if (parent is Window window)
            {
                window.Close();
                return;
            }
            parent = VisualTreeHelper.GetParent(parent);
        }
        Visibility = Visibility.Collapsed;
    }
}
