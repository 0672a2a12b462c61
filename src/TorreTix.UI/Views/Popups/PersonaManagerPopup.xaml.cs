using System.Windows;
using System.Windows.Controls;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

public partial class PersonaManagerPopup : UserControl
{
    public PersonaManagerPopup(PersonaManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Reloads the personas each time the popup is built.
        viewModel.LoadPersonas();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ClosePopup();
    }

    /// <summary>
    /// Closes whatever holds this control: the owning Popup, else the nearest Window, else it hides
    /// itself.
    /// </summary>
    private void ClosePopup()
    {
        // A Popup's child has PopupRoot as its visual root; the Popup is only its logical parent.
        if (Parent is System.Windows.Controls.Primitives.Popup owner)
        {
            owner.IsOpen = false;
            return;
        }
        // No Popup owner, so walk the visual tree. The first Popup or Window found is closed.
        DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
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
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        // Fallback: collapse content if not in a popup or window
        Visibility = Visibility.Collapsed;
    }
}
