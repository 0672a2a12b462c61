/*
 * Code-behind for a vertical strip of navigation buttons that reads and drives a
 * MainWindowViewModel found in DataContext. Each click handler passes one fixed ActivitySection to
 * Navigate, which runs the view model's navigation command and then restyles the buttons.
 * UpdateActiveStates gives the active style to the button matching ActiveSection, if any, and the
 * base style to the rest. Section changes made elsewhere reach the bar through the PropertyChanged
 * subscription made on Loaded. Every step does nothing when DataContext is not a
 * MainWindowViewModel.
 */
using System.Windows.Controls;
using TorreTix.Core.Enums;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Controls;

/// <summary>
/// Vertical strip of buttons for switching between top-level
/// activity sections (Editor, Spintax, etc.)
/// </summary>
public partial class ActivityBar : UserControl
{
    public ActivityBar()
    {
        InitializeComponent();
        // The constructor takes no view model, so styling and subscribing wait until Loaded, when
        // DataContext is read.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Applies the highlight for whatever section is already active when the bar appears.
        UpdateActiveStates();
        // Subscribe to ViewModel change to update active highlight when
        // the section is changed programmatically. Loaded fires each time the
        // control is shown again, so the handler is kept to one subscription.
        if (DataContext is MainWindowViewModel vm)
        {
            // Removing a handler that is not attached does nothing, so this is harmless on the
            // first Loaded.
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Other property changes are ignored, so only a change to ActiveSection triggers a
        // restyle.
        if (args.PropertyName == nameof(MainWindowViewModel.ActiveSection))
            UpdateActiveStates();
    }

    private void Navigate(ActivitySection section)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.NavigateToSectionCommand.Execute(section);
            // Restyles right after the command. If the command also raises PropertyChanged for
            // ActiveSection, this runs twice, which is harmless because it only reassigns styles.
            UpdateActiveStates();
        }
    }

    private void UpdateActiveStates()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var active = vm.ActiveSection;
        // FindResource searches this control's resources and then those above it, and throws if a
        // key is missing, so both style keys must be defined.
        var activeStyle = (System.Windows.Style)FindResource("ActivityBarButtonActive");
        var baseStyle = (System.Windows.Style)FindResource("ActivityBarButton");
        // Each button is compared on its own, so a new section needs a line here as well as a
        // click handler. For example, with ActiveSection Pdf, only PdfButton gets the active style
        // and the other twelve get the base style.
        EditorButton.Style = active == ActivitySection.Editor ? activeStyle : baseStyle;
        SpintaxButton.Style = active == ActivitySection.Spintax ? activeStyle : baseStyle;
        EmailMarketingButton.Style = active == ActivitySection.EmailMarketing ? activeStyle : baseStyle;
        ResumeButton.Style = active == ActivitySection.Resume ? activeStyle : baseStyle;
        ThesaurusButton.Style = active == ActivitySection.Thesaurus ? activeStyle : baseStyle;
        PdfButton.Style = active == ActivitySection.Pdf ? activeStyle : baseStyle;
        NewsButton.Style = active == ActivitySection.News ? activeStyle : baseStyle;
        BrowserButton.Style = active == ActivitySection.Browser ? activeStyle : baseStyle;
        AiButton.Style = active == ActivitySection.Ai ? activeStyle : baseStyle;
        ScraperButton.Style = active == ActivitySection.Scraper ? activeStyle : baseStyle;
        TemplatesButton.Style = active == ActivitySection.Templates ? activeStyle : baseStyle;
        WordPressButton.Style = active == ActivitySection.WordPress ? activeStyle : baseStyle;
        SettingsButton.Style = active == ActivitySection.Settings ? activeStyle : baseStyle;
    }

    // ── Navigate Handlers ────────────────────────────────────────────────────
    private void EditorButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Editor);
    /// <summary>
    /// Each handler ignores its arguments and maps its button to one fixed section.
    /// </summary>
    private void SpintaxButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Spintax);
    private void EmailMarketingButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.EmailMarketing);
    private void ResumeButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Resume);
    private void ThesaurusButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Thesaurus);
    private void NewsButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.News);
    private void BrowserButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Browser);
    private void AiButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Ai);
    private void PdfButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Pdf);
    private void ScraperButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Scraper);
    private void TemplatesButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Templates);
    private void WordPressButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.WordPress);
    private void SettingsButton_Click(object sender, System.Windows.RoutedEventArgs e) => Navigate(ActivitySection.Settings);
}
