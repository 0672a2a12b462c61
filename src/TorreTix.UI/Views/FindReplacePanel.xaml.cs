/*
 * Code-behind for a find and replace panel that maps keys in the search box to
 * FindReplaceViewModel commands: Enter finds next, Shift+Enter finds previous, Escape closes.
 */
using System.Windows.Input;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views;

public partial class FindReplacePanel
{
    public FindReplacePanel()
    {
        InitializeComponent();
        SearchBox.KeyDown += OnSearchBoxKeyDown;
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                if (DataContext is FindReplaceViewModel vm)
                    vm.FindPreviousCommand.Execute(null);
            }
            else
            {
                if (DataContext is FindReplaceViewModel vm)
                    vm.FindNextCommand.Execute(null);
            }
            // Marking the key handled stops other handlers from acting on it.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (DataContext is FindReplaceViewModel vm)
                vm.CloseCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Public so callers outside the panel can move keyboard focus into the search box.
    /// </summary>
    public void FocusSearchInput() => SearchBox.Focus();
}
