/*
 * Code-behind for the email marketing screen. It shows one of four panels based on the view
 * model's ActiveTab and restyles the tab buttons to match. It sizes and colours a thin score bar
 * from DeliverabilityScore, and forwards button clicks and the SMTP password to view model
 * commands and properties. Handlers on the view model's PropertyChanged and Diagnostics collection
 * are attached in OnLoaded and removed in OnUnloaded, each time using the DataContext present
 * then. The spintax editor is set up only on the first visit to the Body tab; after that, its
 * edits flow into vm.SpintaxText and rebuild foldings, and diagnostics changes redraw its error
 * markers.
 */
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TorreTix.Editor.Spintax;
using TorreTix.Spintax.Validation;
using TorreTix.UI.ViewModels;
using TorreTix.UI.Views.Popups;

namespace TorreTix.UI.Views;

public partial class EmailMarketingView
{
    /// 2px skor çubuğu renkleri;
    /// Burada bir kez oluşturulur ve paylaşılır.
    private static readonly SolidColorBrush ScoreGreenBrush = new(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
    private static readonly SolidColorBrush ScoreYellowBrush = new(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly SolidColorBrush ScoreRedBrush = new(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));

    /// <summary>
    /// _errorMarker and _foldingManager stay null until InitializeEditor runs, so the handlers that
    /// use them check for null first.
    /// </summary>
    private TorreTix.Editor.Spintax.SpintaxErrorMarker? _errorMarker;
    private readonly TorreTix.Editor.Spintax.SpintaxFoldingStrategy _foldingStrategy = new();
    private FoldingManager? _foldingManager;
    /// <summary>
    /// Guards InitializeEditor so renderers, the folding manager and the text-changed handler are
    /// added once, even when the Body tab is shown repeatedly.
    /// </summary>
    private bool _editorInitialized;

    public EmailMarketingView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The bar width is derived from the parent's ActualWidth, so it is recomputed whenever the
        // view is resized.
        SizeChanged += (_, _) => UpdateScoreBar();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Panels are set from the current ActiveTab here because no PropertyChanged has fired for
        // its initial value.
        UpdateTabVisibility();

        if (DataContext is EmailMarketingViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.Diagnostics.CollectionChanged += OnDiagnosticsChanged;

            UpdateScoreBar();
        }

        UpdateTabButtonStyles();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaches the handlers added in OnLoaded so the view model stops calling into this view
        // after unload.
        if (DataContext is not EmailMarketingViewModel vm) return;
        vm.PropertyChanged -= OnViewModelPropertyChanged;
        vm.Diagnostics.CollectionChanged -= OnDiagnosticsChanged;
    }

    private void OnViewModelPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only ActiveTab and DeliverabilityScore affect this view; other property names are
        // ignored.
        if (args.PropertyName == nameof(EmailMarketingViewModel.ActiveTab))
        {
            UpdateTabVisibility();
            UpdateTabButtonStyles();
        }
        else if (args.PropertyName == nameof(EmailMarketingViewModel.DeliverabilityScore))
            UpdateScoreBar();
    }

    // The VM re-parses after its debounce; redraw the error markers when its diagnostics change.
    private void OnDiagnosticsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Before the Body tab has been shown there is no marker, so changes are ignored; the
        // marker receives a fresh list copied from the collection.
        if (_errorMarker is null || DataContext is not EmailMarketingViewModel vm) return;
        _errorMarker.UpdateDiagnostics(vm.Diagnostics.ToList());
        // Invalidating this layer forces the text view to repaint it, so updated markers show
        // without waiting for other input.
        SpintaxEditor.GetTextEditor().TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
    }

    /// 2px yatay skor çubuğunu DeliverabilityScore'a göre ölçekler ve renkler.
    /// Border genişliği parent öğenin ActualWidth'ine bağlanır;
    /// skor 0–100 arasında kıstırılır, yüzde × toplam genişlik = piksel genişliği.
    private void UpdateScoreBar()
    {
        if (DataContext is not EmailMarketingViewModel vm) return;
        if (ScoreBarFill is null) return;

        var parentWidth = ((ScoreBarFill.Parent as FrameworkElement)?.ActualWidth) ?? 0;
        // Before layout the parent's ActualWidth is 0, so the bar is emptied and the SizeChanged
        // handler fills it in later.
        if (parentWidth <= 0) { ScoreBarFill.Width = 0; return; }

        // Example: a score of 45 on a 400px parent gives 0.45 × 400 = 180px; a score of 130 clamps
        // to 100 and fills the whole width.
        var percent = System.Math.Clamp(vm.DeliverabilityScore, 0, 100) / 100.0;
        ScoreBarFill.Width = parentWidth * percent;

        // Colour uses the unclamped score: 80 and above is green, 50 up to below 80 is yellow,
        // anything lower is red, so 65 is yellow.
        ScoreBarFill.Background = vm.DeliverabilityScore >= 80 ? ScoreGreenBrush
            : vm.DeliverabilityScore >= 50 ? ScoreYellowBrush
            : ScoreRedBrush;
    }

    private void PreviewInbox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EmailMarketingViewModel vm) return;

        // When no preview text exists yet, the raw spintax subject and body are shown instead.
        var subject = string.IsNullOrWhiteSpace(vm.PreviewSubject) ? vm.SubjectSpintaxText : vm.PreviewSubject;
        var body = string.IsNullOrWhiteSpace(vm.PreviewBody) ? vm.SpintaxText : vm.PreviewBody;

        // Null texts are turned into empty strings before reaching the popup.
        var inboxPopup = new InboxPreviewPopup(vm.FromName, vm.FromEmail, subject ?? string.Empty, body ?? string.Empty);
        // Owner set to this view's window centres the dialog on it, and ShowDialog blocks until
        // the dialog closes.
        var dialog = new Window
        {
            Title = "Inbox Preview",
            Width = 900,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Content = inboxPopup
        };
        dialog.ShowDialog();
    }

    private void InitializeEditor()
    {
        if (_editorInitialized) return;
        _editorInitialized = true;

        var editor = SpintaxEditor.GetTextEditor();

        // Colorizer, bracket highlighter and error marker all draw through the editor's TextView.
        editor.TextArea.TextView.LineTransformers.Add(new SpintaxColorizer());

        var highlighter = new SpintaxBracketHighlighter(editor);
        editor.TextArea.TextView.BackgroundRenderers.Add(highlighter);

        // Kept in a field so OnDiagnosticsChanged can feed it new diagnostics later.
        _errorMarker = new SpintaxErrorMarker(editor.Document);
        editor.TextArea.TextView.BackgroundRenderers.Add(_errorMarker);

        // Installed once here; foldings are recomputed from the document on every text change.
        _foldingManager = FoldingManager.Install(editor.TextArea);

        SpintaxEditor.TextContentChanged += OnSpintaxEditorTextChanged;

        editor.ShowLineNumbers = true;
        editor.WordWrap = true;
    }

    private void OnSpintaxEditorTextChanged(object sender, System.EventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
        {
            // Each edit copies the whole editor text to the view model, then foldings are rebuilt
            // from the same document.
            vm.SpintaxText = SpintaxEditor.Text;

            if (_foldingManager is not null)
                _foldingStrategy.UpdateFoldings(_foldingManager, SpintaxEditor.GetTextEditor().Document);
        }
    }

    private void UpdateTabVisibility()
    {
        if (DataContext is not EmailMarketingViewModel vm) return;

        // Each of the four tab values makes exactly its own panel visible and collapses the rest.
        SetupPanel.Visibility = vm.ActiveTab == Core.Enums.EmailEditorTab.Setup ? Visibility.Visible : Visibility.Collapsed;
        BodyPanel.Visibility = vm.ActiveTab == Core.Enums.EmailEditorTab.Body ? Visibility.Visible : Visibility.Collapsed;
        EmailPreviewPanel.Visibility = vm.ActiveTab == Core.Enums.EmailEditorTab.Preview ? Visibility.Visible : Visibility.Collapsed;
        SendPanel.Visibility = vm.ActiveTab == Core.Enums.EmailEditorTab.Send ? Visibility.Visible : Visibility.Collapsed;

        // Editor setup happens only on the first Body visit, but focus is given every time Body is
        // shown.
        if (vm.ActiveTab == Core.Enums.EmailEditorTab.Body)
        {
            InitializeEditor();
            SpintaxEditor.FocusEditor();
        }

        // Preview regenerates and Send reloads SMTP settings on every visit to those tabs, not
        // just the first.
        if (vm.ActiveTab == Core.Enums.EmailEditorTab.Preview)
            vm.GenerateEmailPreviewCommand.Execute(null);

        if (vm.ActiveTab == Core.Enums.EmailEditorTab.Send)
            vm.LoadSmtpSettingsCommand.Execute(null);
    }

    /// Sekme buton stili: aktif sekme PrimaryButton, pasifler ToolbarButton.
    private void UpdateTabButtonStyles()
    {
        if (DataContext is not EmailMarketingViewModel vm) return;

        var active = vm.ActiveTab;
        // FindResource throws if either style key cannot be found from this element's resource
        // scope.
        var primaryStyle = (Style)FindResource("PrimaryButton");
        var toolbarStyle = (Style)FindResource("ToolbarButton");

        SetupTab.Style = active == Core.Enums.EmailEditorTab.Setup ? primaryStyle : toolbarStyle;
        BodyTab.Style = active == Core.Enums.EmailEditorTab.Body ? primaryStyle : toolbarStyle;
        PreviewTab.Style = active == Core.Enums.EmailEditorTab.Preview ? primaryStyle : toolbarStyle;
        SendTab.Style = active == Core.Enums.EmailEditorTab.Send ? primaryStyle : toolbarStyle;
    }

    /// <summary>
    /// This and the handlers below only forward to view model commands with a null parameter, doing
    /// nothing when DataContext is not the email view model.
    /// </summary>
    private void AiGenerateSubjectLines_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.AiGenerateSubjectLinesCommand.Execute(null);
    }

    private void AiGenerateEmailBody_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.AiGenerateEmailBodyCommand.Execute(null);
    }

    private void AiCancel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.CancelAiCommand.Execute(null);
    }

    private void SaveSmtpSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.SaveSmtpSettingsCommand.Execute(null);
    }

    private void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.TestConnectionCommand.Execute(null);
    }

    private void SendCampaign_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.SendCampaignEmailsCommand.Execute(null);
    }

    private void CancelSend_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailMarketingViewModel vm)
            vm.CancelSendCommand.Execute(null);
    }

    private void SmtpPassword_Changed(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be data-bound, so its value is copied to the view model on
        // each change.
        if (DataContext is EmailMarketingViewModel vm && sender is System.Windows.Controls.PasswordBox pb)
            vm.SmtpPassword = pb.Password;
    }
}
