/*
 * Code-behind for a tabbed resume editor that mirrors the view model's ActiveTab onto ten tab
 * button styles and ten panel visibilities, and feeds its PreviewHtml into a WebView2 preview. Tab
 * clicks only ask the view model to navigate, and the view redraws when the view model reports a
 * changed property. On load it subscribes to the view model's events and loads resumes, and on
 * unload it detaches them. The browser core is set up lazily the first time the Preview tab is
 * shown, and a diff request from the view model opens a modal popup.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTix.Core.Enums;
using TorreTix.Core.Logging;
using TorreTix.UI.ViewModels;
using TorreTix.UI.Views.Popups;

namespace TorreTix.UI.Views;

public partial class ResumeBuilderView : UserControl
{
    /// <summary>
    /// Set before the asynchronous WebView2 setup finishes, so it means setup was started, not that
    /// the browser is ready. It is never cleared, so a failed setup is not retried on this view
    /// instance.
    /// </summary>
    private bool _webViewInitialized;

    public ResumeBuilderView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Null while DataContext is not a ResumeBuilderViewModel, so every caller uses
    /// null-conditional access or a default.
    /// </summary>
    private ResumeBuilderViewModel? ViewModel => DataContext as ResumeBuilderViewModel;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Runs before the view model check so the buttons and panels still show the
            // PersonalInfo default when no view model is present.
            UpdateTabStates();
            ShowActivePanel();

            if (ViewModel is not null)
            {
                // Subscribed before loading so that ActiveTab or PreviewHtml changes raised during
                // loading reach the view.
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;

                ViewModel.DiffVersionsRequested += OnDiffVersionsRequested;

                // This handler is async void, so the surrounding catch is what keeps a loading
                // failure from escaping to the dispatcher; the error is logged instead.
                await ViewModel.LoadResumesAsync();
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"{nameof(ResumeBuilderView)}.{nameof(OnLoaded)}");
        }
    }

    // Views are rebuilt on each visit while the view model lives on: drop this view's handlers.
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.DiffVersionsRequested -= OnDiffVersionsRequested;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ResumeBuilderViewModel.ActiveTab))
        {
            UpdateTabStates();
            ShowActivePanel();
        }
        else if (args.PropertyName == nameof(ResumeBuilderViewModel.PreviewHtml))
        {
            // Does nothing until the browser core exists, but InitializeWebView calls it again
            // once setup completes, so HTML set earlier still appears.
            UpdatePreviewContent();
        }
    }

    private void ShowActivePanel()
    {
        // Uses the same PersonalInfo fallback as UpdateTabStates so the highlighted button and the
        // visible panel always agree.
        var tab = ViewModel?.ActiveTab ?? ResumeEditorTab.PersonalInfo;

        PanelPersonalInfo.Visibility = tab == ResumeEditorTab.PersonalInfo ? Visibility.Visible : Visibility.Collapsed;
        PanelExperience.Visibility = tab == ResumeEditorTab.Experience ? Visibility.Visible : Visibility.Collapsed;
        PanelEducation.Visibility = tab == ResumeEditorTab.Education ? Visibility.Visible : Visibility.Collapsed;
        PanelSkills.Visibility = tab == ResumeEditorTab.Skills ? Visibility.Visible : Visibility.Collapsed;
        PanelSummary.Visibility = tab == ResumeEditorTab.Summary ? Visibility.Visible : Visibility.Collapsed;
        PanelCertifications.Visibility = tab == ResumeEditorTab.Certifications ? Visibility.Visible : Visibility.Collapsed;
        PanelProjects.Visibility = tab == ResumeEditorTab.Projects ? Visibility.Visible : Visibility.Collapsed;
        PanelPreview.Visibility = tab == ResumeEditorTab.Preview ? Visibility.Visible : Visibility.Collapsed;
        PanelOptimize.Visibility = tab == ResumeEditorTab.Optimize ? Visibility.Visible : Visibility.Collapsed;
        PanelTailor.Visibility = tab == ResumeEditorTab.Tailor ? Visibility.Visible : Visibility.Collapsed;

        // Runs on every switch to Preview, but the flag makes only the first call do any work.
        if (tab == ResumeEditorTab.Preview)
            InitializeWebView();

        if (tab == ResumeEditorTab.Tailor)
            ViewModel?.LoadVersionsAsync();
    }

    private void UpdateTabStates()
    {
        // FindResource throws when a key is not found in this control's resource lookup, so both
        // styles must be defined within its reach.
        var activeStyle = (Style)FindResource("ResumeTabButtonActive");
        var normalStyle = (Style)FindResource("ResumeTabButton");
        var tab = ViewModel?.ActiveTab ?? ResumeEditorTab.PersonalInfo;

        TabPersonalInfo.Style = tab == ResumeEditorTab.PersonalInfo ? activeStyle : normalStyle;
        TabExperience.Style = tab == ResumeEditorTab.Experience ? activeStyle : normalStyle;
        TabEducation.Style = tab == ResumeEditorTab.Education ? activeStyle : normalStyle;
        TabSkills.Style = tab == ResumeEditorTab.Skills ? activeStyle : normalStyle;
        TabSummary.Style = tab == ResumeEditorTab.Summary ? activeStyle : normalStyle;
        TabCertifications.Style = tab == ResumeEditorTab.Certifications ? activeStyle : normalStyle;
        TabProjects.Style = tab == ResumeEditorTab.Projects ? activeStyle : normalStyle;
        TabPreview.Style = tab == ResumeEditorTab.Preview ? activeStyle : normalStyle;
        TabOptimize.Style = tab == ResumeEditorTab.Optimize ? activeStyle : normalStyle;
        TabTailor.Style = tab == ResumeEditorTab.Tailor ? activeStyle : normalStyle;
    }

    private async void InitializeWebView()
    {
        if (_webViewInitialized)
            return;

        _webViewInitialized = true;

        try
        {
            // Creates the browser core on the first Preview visit. On failure only a warning is
            // logged, and because the flag stays set, the preview stays blank for this view.
            await PreviewWebView.EnsureCoreWebView2Async();
            UpdatePreviewContent();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarning($"{nameof(ResumeBuilderView)}.{nameof(InitializeWebView)}: {ex.Message}", "WebView2");
        }
    }

    private void UpdatePreviewContent()
    {
        if (!_webViewInitialized || PreviewWebView.CoreWebView2 is null)
            return;

        var html = ViewModel?.PreviewHtml;
        // Empty or missing HTML shows a placeholder page asking the user to refresh the preview.
        if (!string.IsNullOrEmpty(html))
        {
            PreviewWebView.CoreWebView2.NavigateToString(html);
        }
        else
        {
            PreviewWebView.CoreWebView2.NavigateToString(
                "<html><body style='font-family:Segoe UI;color:#888;padding:40px;'>Click \"Refresh Preview\" to generate a preview.</body></html>");
        }
    }

    /// <summary>
    /// These handlers only request navigation. The visible switch happens in
    /// OnViewModelPropertyChanged when ActiveTab changes.
    /// </summary>
    private void TabPersonalInfo_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.PersonalInfo);
    private void TabExperience_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Experience);
    private void TabEducation_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Education);
    private void TabSkills_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Skills);
    private void TabSummary_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Summary);
    private void TabCertifications_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Certifications);
    private void TabProjects_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Projects);
    private void TabPreview_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Preview);
    private void TabOptimize_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Optimize);
    private void TabTailor_Click(object sender, RoutedEventArgs e) => ViewModel?.NavigateToTab(ResumeEditorTab.Tailor);

    private void AiOptimize_Click(object sender, RoutedEventArgs e)
        => ViewModel?.AiOptimizeResumeCommand.Execute(null);

    private void AiCancel_Click(object sender, RoutedEventArgs e)
        => ViewModel?.CancelAiCommand.Execute(null);

    private void OnDiffVersionsRequested(object? sender, ResumeDiffRequest request)
    {
        try
        {
            // The owner is the hosting window, so CenterOwner places the dialog over it and the
            // dialog stays in front of it.
            var window = new Window
            {
                Title = "Resume Version Diff",
                Width = 800,
                Height = 540,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                Content = new ResumeDiffPopup(request),
            };
            // Blocks until the popup closes. Errors from building or showing the popup are logged
            // instead of being passed back to the view model that raised the event.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"{nameof(ResumeBuilderView)}.{nameof(OnDiffVersionsRequested)}");
        }
    }
}
