/*
 * Code-behind for the AI section. Its one handler opens the persona manager as a modal dialog
 * owned by this view's window, using a view model the current AiViewModel creates. Nothing opens
 * if the data context is another type.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTix.UI.ViewModels;
using TorreTix.UI.Views.Popups;

namespace TorreTix.UI.Views;

public partial class AiView : UserControl
{
    public AiView()
    {
        InitializeComponent();
    }

    private void ManagePersonas_Click(object sender, RoutedEventArgs e)
    {
        var personas = (DataContext as AiViewModel)?.CreatePersonaManagerViewModel();
        if (personas is null) return;
        new Window
        {
            Title = "Personas",
            Width = 760,
            Height = 540,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Owner = Window.GetWindow(this),
            Content = new PersonaManagerPopup(personas)
        }.ShowDialog();
    }
}
