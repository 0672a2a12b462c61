/*
 * Shows file search in a single modeless window and sends a chosen result to the editor.
 * ShowWindow keeps one static window for the whole app: a second call brings it forward instead of
 * opening another, and closing it clears the field. When loaded, the view subscribes to the open
 * request and loads the workspaces. Opening a result asks the main window view model to load the
 * path in its editor and then switches to the editor section.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using TorreTix.Core.Enums;
using TorreTix.Core.Logging;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views;

/// <summary>
/// Search across the files of indexed workspace folders. A result opens in the editor.
/// </summary>
public partial class GlobalSearchView : UserControl
{
    private static Window? _window;
    private GlobalSearchViewModel? _vm;

    public GlobalSearchView()
    {
        InitializeComponent();
    }

    /// <summary>Opens the search in a window owned by <paramref name="owner"/>, with the view model from App.Services.</summary>
    public static void ShowWindow(Window? owner)
    {
        if (_window != null)
        {
            _window.Activate();
            return;
        }
        // The view model comes from the app's service provider. If the current application is not
        // App, or the service is not registered, nothing opens.
        var vm = (Application.Current as App)?.Services.GetService<GlobalSearchViewModel>();
        if (vm == null) return;
        _window = new Window
        {
            Title = "Search files",
            Width = 760,
            Height = 560,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Owner = owner,
            Content = new GlobalSearchView { DataContext = vm }
        };
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_vm != null || DataContext is not GlobalSearchViewModel vm) return;
        _vm = vm;
        vm.OpenFileRequested += OnOpenFileRequested;
        // Focus moves to the query box before the await, so typing can start while the workspaces
        // load.
        QueryBox.Focus();
        try
        {
            await vm.LoadWorkspacesAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GlobalSearchView.LoadWorkspaces");
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        _vm.OpenFileRequested -= OnOpenFileRequested;
        _vm = null;
    }

    private async void OnOpenFileRequested(object? sender, string path)
    {
        var main = (Application.Current as App)?.Services.GetService<MainWindowViewModel>();
        if (main == null) return;
        try
        {
            // The editor section is shown only after the file has opened. A failure is logged and
            // leaves the current section in place.
            await main.EditorViewModel.OpenFileFromPath(path);
            main.NavigateToSectionCommand.Execute(ActivitySection.Editor);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "GlobalSearchView.OpenFile");
        }
    }
}
