/*
 * Turns the main view model's requests into windows: each palette request builds a fresh view
 * model from the factory, and a sync conflict opens a modal popup. Closing takes two passes. The
 * first Closing is cancelled while dirty tabs are resolved and auto-save copies are cleared. The
 * window then closes itself again with _closeConfirmed set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Logging;
using TorreTix.UI.Services;
using TorreTix.UI.ViewModels;
using TorreTix.UI.Views;

namespace TorreTix.UI;

/// <summary>
/// The main window: activity bar, the current section's view, toast, cloud-sync status and conflicts, the
/// command palette (Ctrl+Shift+P); Ctrl+Shift+F opens the file search. Closing asks to save dirty documents first.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _vm;
    private readonly Func<CommandPaletteViewModel> _paletteFactory;
    private readonly AutoSaveService _autoSave;
    /// <summary>
    /// Set just before the second Close, so that pass of OnClosing returns at once and the window
    /// really closes.
    /// </summary>
    private bool _closeConfirmed;

    public MainWindow(MainWindowViewModel vm, Func<CommandPaletteViewModel> paletteFactory, AutoSaveService autoSave)
    {
        InitializeComponent();
        _vm = vm;
        _paletteFactory = paletteFactory;
        _autoSave = autoSave;
        DataContext = vm;
        vm.CommandPaletteRequested += (_, _) => new CommandPaletteWindow(_paletteFactory()) { Owner = this }.Show();
        vm.SyncConflictRequested += (_, conflict) => new Window
        {
            Title = "Sync conflict",
            Width = 820,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Owner = this,
            Content = new Views.Popups.SyncConflictPopup(conflict),
        }.ShowDialog();
        InputBindings.Add(new KeyBinding(new RelayCommand(() => GlobalSearchView.ShowWindow(this)),
            Key.F, ModifierKeys.Control | ModifierKeys.Shift));
        Closing += OnClosing;
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closeConfirmed) return;
        // Cancel has to be set before the first await, because WPF reads e.Cancel as soon as the
        // handler returns to it.
        e.Cancel = true;

        var editor = _vm.EditorViewModel;
        try
        {
            if (editor.Tabs.Any(t => t.IsDirty))
            {
                var answer = MessageBox.Show(this, "Save changes to the open documents before closing?", "TorreTix",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                // Choosing Cancel, or a save that does not succeed, returns with the close still
                // cancelled, so the window stays open.
                if (answer == MessageBoxResult.Yes && !await editor.SaveAllDirtyTabsAsync()) return;
                if (answer == MessageBoxResult.No)
                {
                    // Discarded on purpose: no auto-save copy should come back as a "recovered" document.
                    foreach (var tab in editor.Tabs) tab.IsDirty = false;
                }
            }
            await _autoSave.DiscardCleanTabsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "MainWindow.OnClosing");
        }

        _closeConfirmed = true;
        // The close is queued instead of called directly, because with no real awaits this handler
        // can still be running inside Closing, where calling Close is not allowed.
        _ = Dispatcher.BeginInvoke(Close);
    }
}
