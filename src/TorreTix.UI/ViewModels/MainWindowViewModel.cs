/*
 * Hosts one section view model at a time from a fixed set and relays text, titles and settings
 * between them, so sections never reference each other directly. Each section view model is built
 * lazily on first read of its property. The editor's links are wired in the constructor; the other
 * sections' links are attached by EnsureBridgesFor the first time navigation reaches them. Editor
 * saves are pushed to the first signed-in cloud provider, with sync progress shown through
 * CloudSyncState and CloudSyncTooltip. Text sent from any section goes through SendTextToEditor,
 * which switches to the editor and raises a timed toast.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Services;

namespace TorreTix.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property,
    /// such as Title from _title, that raises PropertyChanged when set.
    /// </summary>
    [ObservableProperty]
    private string _title = "TorreTix";

    [ObservableProperty]
    private ActivitySection _activeSection = ActivitySection.Editor;

    [ObservableProperty]
    private object? _currentView;

    [ObservableProperty]
    private string _toastMessage = string.Empty;

    [ObservableProperty]
    private bool _showToast;

    /// <summary>
    /// SyncSavedFileAsync sets this to "Syncing", then "Conflict", "Synced" or "Error"; it stays
    /// "Idle" until the first sync with a signed-in provider.
    /// </summary>
    [ObservableProperty]
    private string _cloudSyncState = "Idle";

    [ObservableProperty]
    private string _cloudSyncTooltip = "No cloud sync activity";

    /// <summary>
    /// One shared timer for all toasts, so a newer toast resets the hide countdown instead of
    /// stacking a second one.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;
    private readonly CloudSyncService _cloudSync;
    /// <summary>
    /// A section view model is only constructed when its matching property below first reads Value;
    /// Lazy then returns the same instance every time.
    /// </summary>
    private readonly Lazy<EditorViewModel> _editorViewModel;
    private readonly Lazy<SpintaxViewModel> _spintaxViewModel;
    private readonly Lazy<EmailMarketingViewModel> _emailMarketingViewModel;
    private readonly Lazy<ResumeBuilderViewModel> _resumeBuilderViewModel;
    private readonly Lazy<ThesaurusViewModel> _thesaurusViewModel;
    private readonly Lazy<PdfViewModel> _pdfViewModel;
    private readonly Lazy<NewsViewModel> _newsViewModel;
    private readonly Lazy<BrowserViewModel> _browserViewModel;
    private readonly Lazy<AiViewModel> _aiViewModel;
    private readonly Lazy<WordPressViewModel> _wordPressViewModel;
    private readonly Lazy<ScraperViewModel> _scraperViewModel;
    private readonly Lazy<TemplateManagerViewModel> _templateManagerViewModel;
    private readonly Lazy<SettingsViewModel> _settingsViewModel;

    public EditorViewModel EditorViewModel => _editorViewModel.Value;
    public SpintaxViewModel SpintaxViewModel => _spintaxViewModel.Value;
    public EmailMarketingViewModel EmailMarketingViewModel => _emailMarketingViewModel.Value;
    public ResumeBuilderViewModel ResumeBuilderViewModel => _resumeBuilderViewModel.Value;
    public ThesaurusViewModel ThesaurusViewModel => _thesaurusViewModel.Value;
    public PdfViewModel PdfViewModel => _pdfViewModel.Value;
    public NewsViewModel NewsViewModel => _newsViewModel.Value;
    public BrowserViewModel BrowserViewModel => _browserViewModel.Value;
    public AiViewModel AiViewModel => _aiViewModel.Value;
    public WordPressViewModel WordPressViewModel => _wordPressViewModel.Value;
    public ScraperViewModel ScraperViewModel => _scraperViewModel.Value;
    public TemplateManagerViewModel TemplateManagerViewModel => _templateManagerViewModel.Value;
    public SettingsViewModel SettingsViewModel => _settingsViewModel.Value;

    // Track which sections have had their cross-cutting event handlers wired,
    // so each section's handlers are attached only when the user opens it.
    private readonly HashSet<ActivitySection> _bridgedSections = new();

    public MainWindowViewModel(
        Lazy<EditorViewModel> editorViewModel,
        Lazy<SpintaxViewModel> spintaxViewModel,
        Lazy<EmailMarketingViewModel> emailMarketingViewModel,
        Lazy<ResumeBuilderViewModel> resumeBuilderViewModel,
        Lazy<ThesaurusViewModel> thesaurusViewModel,
        Lazy<PdfViewModel> pdfViewModel,
        Lazy<NewsViewModel> newsViewModel,
        Lazy<BrowserViewModel> browserViewModel,
        Lazy<AiViewModel> aiViewModel,
        Lazy<WordPressViewModel> wordPressViewModel,
        Lazy<ScraperViewModel> scraperViewModel,
        Lazy<TemplateManagerViewModel> templateManagerViewModel,
        Lazy<SettingsViewModel> settingsViewModel,
        CloudSyncService cloudSync)
    {
        _cloudSync = cloudSync;
        _editorViewModel = editorViewModel;
        _spintaxViewModel = spintaxViewModel;
        _emailMarketingViewModel = emailMarketingViewModel;
        _resumeBuilderViewModel = resumeBuilderViewModel;
        _thesaurusViewModel = thesaurusViewModel;
        _pdfViewModel = pdfViewModel;
        _newsViewModel = newsViewModel;
        _browserViewModel = browserViewModel;
        _aiViewModel = aiViewModel;
        _wordPressViewModel = wordPressViewModel;
        _scraperViewModel = scraperViewModel;
        _templateManagerViewModel = templateManagerViewModel;
        // The injected Lazy is wrapped so that BridgeSettings runs inside the factory. Lazy caches
        // the result, so the settings handlers are attached once, on whichever first access comes.
        _settingsViewModel = new Lazy<SettingsViewModel>(() => BridgeSettings(settingsViewModel.Value));

        // WireBridges reads EditorViewModel, so the editor is always built here. The closing
        // NavigateToSection marks Editor as bridged and sets the initial CurrentView.
        _toastTimer = InitToastTimer();
        WireBridges();
        NavigateToSection(ActivitySection.Editor);
    }

    private DispatcherTimer InitToastTimer()
    {
        // Tick fires once after 3 seconds, because the handler stops the timer before hiding the
        // toast.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            ShowToast = false;
        };
        return timer;
    }

    private void WireBridges()
    {
        // Editor title -> main window title (editor is always wired up front).
        EditorViewModel.PropertyChanged += (s, e) =>
        {
            // Title only follows later changes to WindowTitle, so it keeps "TorreTix" until the
            // editor first raises a title change.
            if (e.PropertyName == nameof(EditorViewModel.WindowTitle))
                Title = EditorViewModel.WindowTitle;
        };

        // Editor AI requests are wired up front; the AI view model is only
        // touched once such a request fires.
        EditorViewModel.AiActionRequested += (s, args) =>
        {
            // Reading AiViewModel here builds the AI view model if needed. Navigating afterwards
            // runs EnsureBridgesFor(Ai), so AI-to-editor inserts work even if the user never
            // opened that section by hand.
            AiViewModel.SetInputFromEditor(args.Item1, args.Item2);
            NavigateToSection(ActivitySection.Ai);
        };

        // Side panel "Open in Email Marketing": the subject and body go to the email section.
        EditorViewModel.SidePanel.OpenEmailTabRequested += (s, email) =>
        {
            EmailMarketingViewModel.SubjectSpintaxText = email.Subject;
            EmailMarketingViewModel.SpintaxText = email.Body;
            NavigateToSection(ActivitySection.EmailMarketing);
        };

        // Hooked up once, for the life of this view model, so every editor save triggers a sync
        // attempt.
        EditorViewModel.FileSaved += SyncSavedFileAsync;
    }

    /// <summary>Raised when a cloud sync conflict needs the user's choice; the view shows it and returns once chosen.</summary>
    public event EventHandler<SyncConflictViewModel>? SyncConflictRequested;

    /// <summary>
    /// Syncs a document the editor saved with the signed-in cloud provider, under its TorreTix folder, and
    /// shows the outcome in the status bar; a conflict is settled as the user chooses.
    /// </summary>
    private async Task SyncSavedFileAsync(string path)
    {
        // Only the first signed-in provider is used. With none signed in, the method returns
        // before touching the status, so the bar keeps its last state.
        var provider = _cloudSync.Providers.FirstOrDefault(p => p.IsSignedIn);
        if (provider is null) return;
        var name = Path.GetFileName(path);
        // For example, C:\docs\report.txt maps to remote path TorreTix/report.txt.
        var remotePath = "TorreTix/" + name;
        CloudSyncState = "Syncing";
        CloudSyncTooltip = $"Syncing {name} with {provider.DisplayName}";
        var result = await _cloudSync.SyncFileAsync(path, provider.ProviderId, remotePath, CancellationToken.None);
        if (result.Conflict)
        {
            CloudSyncState = "Conflict";
            CloudSyncTooltip = $"{name} was changed both here and on {provider.DisplayName}";
            // When Conflict is true, the code relies on both LocalContent and RemoteContent being
            // present.
            var conflict = new SyncConflictViewModel(path, remotePath, provider.DisplayName, result.LocalContent!, result.RemoteContent!);
            // The handler is expected to show the choice and return only after the user picks,
            // because Choice is read right after the invoke.
            SyncConflictRequested?.Invoke(this, conflict);
            // If no choice was made, the method leaves the status at "Conflict" and does no
            // resolution.
            if (conflict.Choice is not { } choice) return;
            result = await _cloudSync.ResolveConflictAsync(path, provider.ProviderId, remotePath, choice, conflict.MergedContent, CancellationToken.None);
            // Keeping the remote copy replaces the local file, so the open editor tab is reloaded
            // to match disk.
            if (result.Success && choice == ConflictResolution.KeepRemote) await EditorViewModel.ReloadFileAsync(path);
        }
        CloudSyncState = result.Success ? "Synced" : "Error";
        // For example, a success reads "report.txt synced with <provider> at 14:05". A failure
        // with no error text falls back to "Sync failed".
        CloudSyncTooltip = result.Success ? $"{name} synced with {provider.DisplayName} at {DateTime.Now:t}" : result.Error ?? "Sync failed";
    }

    private SettingsViewModel BridgeSettings(SettingsViewModel settings)
    {
        // Handlers capture this settings instance. Since the Lazy factory calls this method once,
        // each event gets a single subscription.
        settings.EditorSettingsSaved += (_, _) => EditorViewModel.ReloadEditorPreferences();
        settings.PropertyChanged += (_, e) =>
        {
            // Only the spell and grammar flags are mirrored live to the editor; other property
            // changes are ignored.
            if (e.PropertyName == nameof(SettingsViewModel.IsSpellCheckEnabled))
                EditorViewModel.IsSpellCheckEnabled = settings.IsSpellCheckEnabled;
            else if (e.PropertyName == nameof(SettingsViewModel.IsGrammarCheckEnabled))
                EditorViewModel.IsGrammarCheckEnabled = settings.IsGrammarCheckEnabled;
        };
        return settings;
    }

    // Wires a section's event handlers exactly once, the first time navigation
    // reaches it. Safe to call on every NavigateToSection: cheap HashSet lookup
    // after the first visit.
    private void EnsureBridgesFor(ActivitySection section)
    {
        // HashSet.Add returns false for a section already present, which stops handlers being
        // attached twice and text being inserted twice.
        if (!_bridgedSections.Add(section))
            return;

        switch (section)
        {
            case ActivitySection.Ai:
                AiViewModel.InsertToEditorRequested += (s, text) => SendTextToEditor(text, "AI");
                break;
            case ActivitySection.News:
                NewsViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "News");
                // Opening a link hands the URL to the browser and then navigates there, which in
                // turn wires the browser's own send-to-editor link.
                NewsViewModel.OpenInBrowserRequested += (s, url) =>
                {
                    BrowserViewModel.OpenUrl(url);
                    NavigateToSection(ActivitySection.Browser);
                };
                break;
            case ActivitySection.Browser:
                BrowserViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "Browser");
                break;
            case ActivitySection.Thesaurus:
                ThesaurusViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "Thesaurus");
                break;
            case ActivitySection.Spintax:
                SpintaxViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "Spintax Studio");
                SpintaxViewModel.ImportFromEditorRequested += (s, _) =>
                {
                    // With no selected tab, the import text is an empty string rather than null.
                    SpintaxViewModel.PendingImportText = EditorViewModel.SelectedTab?.Content ?? string.Empty;
                    NavigateToSection(ActivitySection.Spintax);
                };
                break;
            case ActivitySection.Scraper:
                ScraperViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "Scraper");
                break;
            case ActivitySection.Pdf:
                PdfViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "PDF");
                break;
            case ActivitySection.Resume:
                ResumeBuilderViewModel.SendToEditorRequested += (s, text) => SendTextToEditor(text, "Resume");
                break;
            case ActivitySection.Templates:
                TemplateManagerViewModel.UseTemplateRequested += (s, template) =>
                {
                    // The template is passed as the command parameter before switching, so the new
                    // tab exists when the editor becomes visible.
                    EditorViewModel.NewFromTemplateCommand.Execute(template);
                    NavigateToSection(ActivitySection.Editor);
                };
                break;
            case ActivitySection.Settings:
                // The Settings event bridges (editor preferences + spell/grammar) are
                // wired lazily inside the _settingsViewModel factory above.
                break;
            case ActivitySection.Editor:
                break;
        }
    }

    private void SendTextToEditor(string text, string sourceName)
    {
        // Creates a blank document first when none is open, so PendingInsertText always has a
        // target.
        if (!EditorViewModel.HasDocument)
            EditorViewModel.NewDocumentCommand.Execute(null);
        EditorViewModel.PendingInsertText = text;
        NavigateToSection(ActivitySection.Editor);
        // The source name only labels the toast, for example "Text inserted from PDF".
        ShowToastNotification($"Text inserted from {sourceName}");
    }

    private void ShowToastNotification(string message)
    {
        // Stop before Start restarts the interval, giving each new message a full three seconds on
        // screen.
        _toastTimer.Stop();
        ToastMessage = message;
        ShowToast = true;
        _toastTimer.Start();
    }

    public event EventHandler? CommandPaletteRequested;

    [RelayCommand]
    private void OpenCommandPalette()
    {
        // The command only raises this event, so what the palette shows is left to whoever
        // subscribes.
        CommandPaletteRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void NavigateToSection(ActivitySection section)
    {
        // ActiveSection is set before the bridges and the view change, so listeners to it see the
        // new section first.
        ActiveSection = section;
        EnsureBridgesFor(section);
        // Reading a property here forces that section's Lazy to build it. Any enum value not
        // listed falls back to the editor.
        CurrentView = section switch
        {
            ActivitySection.Editor => EditorViewModel,
            ActivitySection.Spintax => SpintaxViewModel,
            ActivitySection.EmailMarketing => EmailMarketingViewModel,
            ActivitySection.Resume => ResumeBuilderViewModel,
            ActivitySection.Thesaurus => ThesaurusViewModel,
            ActivitySection.Pdf => PdfViewModel,
            ActivitySection.News => NewsViewModel,
            ActivitySection.Browser => BrowserViewModel,
            ActivitySection.Ai => AiViewModel,
            ActivitySection.WordPress => WordPressViewModel,
            ActivitySection.Scraper => ScraperViewModel,
            ActivitySection.Templates => TemplateManagerViewModel,
            ActivitySection.Settings => SettingsViewModel,
            _ => EditorViewModel
        };
    }
}
