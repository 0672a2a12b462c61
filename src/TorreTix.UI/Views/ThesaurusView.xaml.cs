/*
 * Switches the thesaurus between word lookup and reverse dictionary. ShowMode passes the mode to
 * the view model, then sets the two toggles and panels so that exactly one of each is on. On load
 * it restores the view model's active mode, or word lookup when there is no view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTix.Core.Enums;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views;

public partial class ThesaurusView : UserControl
{
    public ThesaurusView()
    {
        InitializeComponent();
        Loaded += (_, _) => ShowMode(ViewModel?.ActiveMode ?? ThesaurusMode.WordLookup);
    }

    private ThesaurusViewModel? ViewModel => DataContext as ThesaurusViewModel;

    private void ModeWordLookup_Click(object sender, RoutedEventArgs e) => ShowMode(ThesaurusMode.WordLookup);
    private void ModeReverse_Click(object sender, RoutedEventArgs e) => ShowMode(ThesaurusMode.ReverseDictionary);

    private void ShowMode(ThesaurusMode mode)
    {
        ViewModel?.SetMode(mode);
        var reverse = mode == ThesaurusMode.ReverseDictionary;
        ModeWordLookup.IsChecked = !reverse;
        ModeReverse.IsChecked = reverse;
        PanelWordLookup.Visibility = reverse ? Visibility.Collapsed : Visibility.Visible;
        PanelReverse.Visibility = reverse ? Visibility.Visible : Visibility.Collapsed;
    }

    private void History_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double click with a string item selected reruns the lookup for that history word.
        if (sender is ListBox { SelectedItem: string word })
            ViewModel?.HistoryLookupCommand.Execute(word);
    }
}
