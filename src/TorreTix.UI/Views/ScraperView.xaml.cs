/*
 * Code-behind for a scraper screen with four panels: single URL, batch, selectors and templates.
 * Tab clicks show one panel and record the index on the view model. Entering the batch or
 * templates tab also reloads that tab's data, and the tab headers are then restyled. Button clicks
 * are passed to parameterless view model commands and do nothing when DataContext is not a
 * ScraperViewModel. The snapshot button runs an async command, then opens a modal window if the
 * view model asks for it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTix.UI.ViewModels;
using System.Linq;

namespace TorreTix.UI.Views
{
    public partial class ScraperView : UserControl
    {
        public ScraperView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-read from DataContext on every access, so it is null whenever DataContext isn't a
        /// ScraperViewModel; every handler checks for that or uses ?., and does nothing in that
        /// case.
        /// </summary>
        private ScraperViewModel? ViewModel => DataContext as ScraperViewModel;

        /// <summary>
        /// Indices 0 to 3 stand for Single, Batch, Selectors and Templates, and ShowTab and
        /// UpdateTabStates both rely on this same numbering.
        /// </summary>
        private void TabSingle_Click(object sender, RoutedEventArgs e) => ShowTab(0);
        private void TabBatch_Click(object sender, RoutedEventArgs e) => ShowTab(1);
        private void TabSelectors_Click(object sender, RoutedEventArgs e) => ShowTab(2);
        private void TabTemplates_Click(object sender, RoutedEventArgs e) => ShowTab(3);

        private void ShowTab(int index)
        {
            if (ViewModel != null) ViewModel.ActiveTabIndex = index;
            // Panel visibility is set directly here rather than through bindings, so switching
            // panels works even when there is no view model.
            PanelSingle.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            PanelBatch.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelSelectors.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelTemplates.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Runs on every click of these tabs, including a click on the tab that is already
            // open, so schedules and templates are reloaded each time.
            if (index == 1) ViewModel?.LoadSchedulesCommand.Execute(null);
            if (index == 3) ViewModel?.LoadTemplatesCommand.Execute(null);
            UpdateTabStates(index);
        }

        /// <summary>
        /// Static, so one brush is shared by every ScraperView instance; it marks the active tab's
        /// border.
        /// </summary>
        private static readonly SolidColorBrush IndigoBrush = new(Color.FromRgb(99, 102, 241));

        private void UpdateTabStates(int active)
        {
            // FindResource throws when a key can't be found, and the casts below assume both
            // resources are brushes.
            var primary = FindResource("ForegroundPrimary");
            var secondary = FindResource("ForegroundSecondary");
            TabSingle.Foreground = active == 0 ? (Brush)primary : (Brush)secondary;
            TabBatch.Foreground = active == 1 ? (Brush)primary : (Brush)secondary;
            TabSelectors.Foreground = active == 2 ? (Brush)primary : (Brush)secondary;
            TabTemplates.Foreground = active == 3 ? (Brush)primary : (Brush)secondary;

            // Inactive tabs get a transparent border rather than none, so only the active header
            // shows the indigo border.
            TabSingle.BorderBrush = active == 0 ? IndigoBrush : Brushes.Transparent;
            TabBatch.BorderBrush = active == 1 ? IndigoBrush : Brushes.Transparent;
            TabSelectors.BorderBrush = active == 2 ? IndigoBrush : Brushes.Transparent;
            TabTemplates.BorderBrush = active == 3 ? IndigoBrush : Brushes.Transparent;

            TabSingle.FontWeight = active == 0 ? FontWeights.SemiBold : FontWeights.Normal;
            TabBatch.FontWeight = active == 1 ? FontWeights.SemiBold : FontWeights.Normal;
            TabSelectors.FontWeight = active == 2 ? FontWeights.SemiBold : FontWeights.Normal;
            TabTemplates.FontWeight = active == 3 ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// All of these pass a null parameter to their command; with no view model the click is
        /// ignored.
        /// </summary>
        private void ScrapeUrl_Click(object sender, RoutedEventArgs e) => ViewModel?.ScrapeUrlCommand.Execute(null);
        private void ScrapeBatch_Click(object sender, RoutedEventArgs e) => ViewModel?.ScrapeBatchCommand.Execute(null);
        private void ScrapeWithSelectors_Click(object sender, RoutedEventArgs e) => ViewModel?.ScrapeWithSelectorsCommand.Execute(null);
        private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel?.CancelCommand.Execute(null);
        private void SendToEditor_Click(object sender, RoutedEventArgs e) => ViewModel?.SendToEditorCommand.Execute(null);
        private void ClearResults_Click(object sender, RoutedEventArgs e) => ViewModel?.ClearResultsCommand.Execute(null);
        private void SaveTemplate_Click(object sender, RoutedEventArgs e) => ViewModel?.SaveTemplateCommand.Execute(null);
        private void LoadSelectedTemplate_Click(object sender, RoutedEventArgs e) => ViewModel?.LoadSelectedTemplateCommand.Execute(null);
        private void DeleteTemplate_Click(object sender, RoutedEventArgs e) => ViewModel?.DeleteTemplateCommand.Execute(null);
        private void SaveSchedule_Click(object sender, RoutedEventArgs e) => ViewModel?.SaveScheduleCommand.Execute(null);
        private void ToggleSchedule_Click(object sender, RoutedEventArgs e) => ViewModel?.ToggleScheduleCommand.Execute(null);
        private void DeleteSchedule_Click(object sender, RoutedEventArgs e) => ViewModel?.DeleteScheduleCommand.Execute(null);

        /// <summary>
        /// The handler is async void, so an exception that escaped it would reach the dispatcher;
        /// the try/catch turns any failure into a message box.
        /// </summary>
        private async void ViewSnapshots_Click(object sender, RoutedEventArgs e)
        {
            // The view model is captured once, so the code after the await keeps working on the
            // same instance even if DataContext changes meanwhile.
            var vm = ViewModel;
            if (vm == null) return;
            try
            {
                await vm.ViewSnapshotsCommand.ExecuteAsync(null);
                // The command decides whether there is anything to show; if it left
                // IsSnapshotsPopupOpen false, no window is created.
                if (!vm.IsSnapshotsPopupOpen) return;

                var popup = new Popups.SchedulesSnapshotsPopup(
                    vm.SnapshotsPopupTitle, vm.ScheduleSnapshots.ToList());
                var window = new Window
                {
                    Title = "Snapshot history",
                    Width = 920,
                    Height = 580,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Window.GetWindow(this),
                    Content = popup,
                };
                // Resets the view model's popup state however the window is closed.
                window.Closed += (_, _) => vm.CloseSnapshotsPopupCommand.Execute(null);
                // ShowDialog blocks until the window closes, so this handler stays inside the try
                // for the whole life of the dialog.
                window.ShowDialog();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Couldn't open snapshots: {ex.Message}",
                    "TorreTix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
