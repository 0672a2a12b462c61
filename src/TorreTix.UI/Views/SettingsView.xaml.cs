/*
 * Code-behind for a settings screen. It opens hyperlinks through the operating system shell. It
 * also opens a modal snippet library window, built from a SnippetRepository taken from the
 * application's service provider.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;

namespace TorreTix.UI.Views
{
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute = true lets the operating system open the URI with its registered
            // handler; Handled stops the hyperlink from trying to navigate itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void OpenSnippets_Click(object sender, RoutedEventArgs e)
        {
            // If the application object, its services or the registered repository are missing,
            // the button does nothing; GetService returns null for an unregistered type.
            var services = (System.Windows.Application.Current as App)?.Services;
            if (services == null) return;
            var repo = services.GetService<TorreTix.Data.Services.SnippetRepository>();
            if (repo == null) return;
            // A fresh view model is built every time the window is opened.
            var popup = new TorreTix.UI.Views.Popups.SnippetManagerPopup(
                new TorreTix.UI.ViewModels.SnippetManagerViewModel(repo));
            var window = new System.Windows.Window
            {
                Title = "Snippet library",
                Width = 740, Height = 540,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.CanResize,
                ShowInTaskbar = false,
                Owner = System.Windows.Window.GetWindow(this),
                Content = popup
            };
            window.ShowDialog();
        }
    }
}
