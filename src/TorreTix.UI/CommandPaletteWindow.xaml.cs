/*
 * Hosts the palette's view model and routes keys, double-clicks and loss of focus into it. The
 * view model does the filtering, selection and running. The window only scrolls the selection into
 * view and closes. Esc, deactivation and the view model's CloseRequested all close through
 * CloseOnce.
 */
using System.Windows;
using System.Windows.Input;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI;

/// <summary>
/// The command palette: type to filter, Up/Down to move, Enter or double-click to run,
/// Esc or a click elsewhere to close.
/// </summary>
public partial class CommandPaletteWindow : Window
{
    private readonly CommandPaletteViewModel _vm;
    /// <summary>
    /// Set when the first close starts, because closing also deactivates the window, and
    /// Deactivated would otherwise call Close a second time mid-close.
    /// </summary>
    private bool _closing;

    public CommandPaletteWindow(CommandPaletteViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.CloseRequested += (_, _) => CloseOnce();
        PreviewKeyDown += OnPreviewKeyDown;
        Deactivated += (_, _) => CloseOnce();
        Loaded += (_, _) => QueryBox.Focus();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: _vm.MoveDown(); break;
            case Key.Up: _vm.MoveUp(); break;
            case Key.Enter: _vm.Execute(); break;
            case Key.Escape: CloseOnce(); break;
            // Other keys stay unhandled so typing still reaches the query box.
            default: return;
        }
        if (_vm.Selected is { } selected) ResultsList.ScrollIntoView(selected);
        // Marking the key handled stops Up, Down and Enter from also acting in the text box or the
        // list.
        e.Handled = true;
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => _vm.Execute();

    private void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }
}
