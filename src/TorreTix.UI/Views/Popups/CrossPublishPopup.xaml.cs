/*
 * Hosts the cross-publish form for a given view model. Its close button closes the window hosting
 * it, if there is one.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

public partial class CrossPublishPopup : UserControl
{
    public CrossPublishPopup(CrossPublishViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
