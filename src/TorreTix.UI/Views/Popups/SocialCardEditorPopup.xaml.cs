/*
 * Code-behind for a control that shows an editor bound to the supplied SocialCardEditorViewModel
 * and dismisses its own host when the close button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

public partial class SocialCardEditorPopup : UserControl
{
    public SocialCardEditorPopup(SocialCardEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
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
        // When the Popup is not the direct logical parent, walk visual ancestors and close
        // whichever Popup or Window is reached first.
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
        // Neither a Popup nor a Window was found, so the control just hides itself in place.
        Visibility = Visibility.Collapsed;
    }
}
