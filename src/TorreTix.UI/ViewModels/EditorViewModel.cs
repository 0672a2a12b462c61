/*
 * Backs the editor window. It keeps the open document tabs and routes open, save, save-as, reload
 * and close through the document and file-dialog services. It also keeps a most-recent-first list
 * of file paths, stored in settings as one newline-joined string. Three dispatcher timers (300,
 * 500 and 2000 ms) stop themselves on their first tick and then run statistics, spelling plus
 * local grammar, or the language check. A one-second session timer drives elapsed time, words per
 * minute and the Pomodoro countdown, and stops itself once no tabs are open and no Pomodoro runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Constants;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using TorreTix.Editor.Annotations;

namespace TorreTix.UI.ViewModels;

public partial class EditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Open documents in display order. CloseTab uses a tab's index here to pick which neighbour to
    /// select, and NextTab/PreviousTab wrap around this order.
    /// </summary>
    public ObservableCollection<DocumentTabViewModel> Tabs { get; } = [];

    [ObservableProperty] private int _lineCount = 1;
    [ObservableProperty] private int _caretLine = 1;
    [ObservableProperty] private int _caretColumn = 1;
    [ObservableProperty] private string _readingTime = "< 1 min read";
    [ObservableProperty] private string _encodingDisplay = "UTF-8";
    [ObservableProperty] private string _documentTypeDisplay = "Plain Text";
    [ObservableProperty] private string _windowTitle = "TorreTix";
    [ObservableProperty] private string _editingModeDisplay = "Markdown";
    [ObservableProperty] private string _readabilityLevel = "";
    [ObservableProperty] private string _readabilityColor = "#888888";
    [ObservableProperty] private string _detailedStats = "";
    /// <summary>
    /// Starts as an empty array rather than null, so bindings can enumerate it before the first
    /// spell check runs.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SpellingIssue> _spellingIssues = Array.Empty<SpellingIssue>();
    [ObservableProperty] private IReadOnlyList<GrammarIssue> _grammarIssues = Array.Empty<GrammarIssue>();
    [ObservableProperty] private string _busyStatusText = "";
    /// <summary>
    /// Kept in step with the side panel by the PropertyChanged handler in the constructor: it shows
    /// the side panel's status while generating, otherwise a spintax message while that runs,
    /// otherwise empty.
    /// </summary>
    [ObservableProperty] private string _aiStatusBarText = "";
    /// <summary>
    /// UpdateSessionTimer writes this as mm:ss, and switches to h:mm:ss once an hour has passed.
    /// </summary>
    [ObservableProperty] private string _sessionElapsed = "00:00";
    [ObservableProperty] private string _dictationStatusText = "";

    // Pomodoro
    [ObservableProperty] private string _pomodoroStatusText = "";
    /// <summary>
    /// The constructor overwrites this right away through UpdatePomodoroTimeDisplay, using the
    /// configured work minutes.
    /// </summary>
    [ObservableProperty] private string _pomodoroTimeDisplay = "25:00";

    // Writing streak
    [ObservableProperty] private string _streakDisplayText = "";

    /// <summary>Editor preferences (font, spacing, margins, etc.) loaded from settings.</summary>
    public TorreTix.UI.Services.EditorPreferences EditorPreferences { get; private set; } =
        TorreTix.UI.Services.EditorPreferences.Defaults;

    // Linked entries ("Wiki" sidebar panel) - incoming backlinks to the
    // current document. Updated by LoadBacklinksForActiveTabAsync <-> SelectedTab.
    public ObservableCollection<BacklinkEntity> IncomingBacklinks { get; } = new();

    // Annotations panel
    public ObservableCollection<EditorAnnotation> Annotations { get; } = new();


    private readonly IDocumentService _documentService;
    private readonly IFileDialogService _fileDialogService;
    private readonly ISpellCheckService _spellCheckService;
    private readonly IGrammarService _grammarService;
    private readonly TextStatisticsService _statsService;
    private readonly ReadabilityService _readabilityService;
    /// <summary>
    /// Created here rather than passed in, so each view model gets its own annotation service and
    /// command handler.
    /// </summary>
    private readonly AnnotationService _annotationService = new();
    private readonly AnnotationCommandHandler _annotationCommands = new();
    private readonly IThesaurusService _thesaurusService;
    private readonly BulkSpintaxifyService _bulkSpintaxifyService;
    private readonly TorreTix.Core.Services.LlamaSharpLlmService _builtInLlmService;
    private readonly TorreTix.Core.Services.OllamaLlmService _ollamaLlmService;
    private readonly TorreTix.Core.Services.OpenAiLlmService _openAiLlmService;
    private readonly TorreTix.Core.Services.AnthropicLlmService _anthropicLlmService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// These optional dependencies are null when the constructor gets no argument for them. The
    /// code shown guards each use with ?. or a null check.
    /// </summary>
    private readonly ILanguageToolService? _languageToolService;
    private readonly IDialogService? _dialogService;
    private readonly WritingSessionRepository? _sessionRepository;
    private readonly EditorAnnotationRepository? _annotationRepo;
    private readonly BibliographyRepository? _bibRepo;
    private readonly BacklinkRepository? _backlinkRepo;
    private readonly WorkspaceRepository? _workspaceRepo;
    private readonly TorreTix.UI.Services.DictationService? _dictationService;
    private IReadOnlyList<GrammarIssue> _localGrammarIssues = Array.Empty<GrammarIssue>();
    /// <summary>
    /// One-shot timers created in the constructor. Each Tick handler stops its timer before doing
    /// its work, so the work runs once per start.
    /// </summary>
    private readonly DispatcherTimer _statsTimer;
    private readonly DispatcherTimer _spellCheckTimer;
    private readonly DispatcherTimer _languageToolTimer;

    // ── Writing session tracking ──
    private DateTime _sessionStartTime = DateTime.UtcNow;
    /// <summary>
    /// During a running Pomodoro, UpdateSessionTimer starts a day-stats write on each tick where 60
    /// seconds or more have passed since this time. StartPomodoro resets it when a work phase
    /// begins.
    /// </summary>
    private DateTime _lastWordsRecordedAt = DateTime.UtcNow;
    /// <summary>
    /// Started by NewDocument, OpenRecoveredDocument and StartPomodoro when it is not already
    /// running. UpdateSessionTimer stops it once no tabs are open and no Pomodoro runs.
    /// </summary>
    private readonly DispatcherTimer _sessionTimer;

    /// <summary>
    /// Stores the services as given, then wires the side panel's events and builds the timers. It
    /// then reads settings for editor preferences, the writing goal, checker toggles and Pomodoro
    /// lengths, and finally loads the recent-file list.
    /// </summary>
    public EditorViewModel(
        IDocumentService documentService,
        IFileDialogService fileDialogService,
        ISpellCheckService spellCheckService,
        IGrammarService grammarService,
        IThesaurusService thesaurusService,
        BulkSpintaxifyService bulkSpintaxifyService,
        TorreTix.Core.Services.LlamaSharpLlmService builtInLlmService,
        TorreTix.Core.Services.OllamaLlmService ollamaLlmService,
        TorreTix.Core.Services.OpenAiLlmService openAiLlmService,
        TorreTix.Core.Services.AnthropicLlmService anthropicLlmService,
        TorreTix.Core.Services.WordNetDataService wordNetDataService,
        ISettingsService settingsService,
        WordPressSiteRepository wordPressSiteRepository,
        TorreTix.Web.Services.WordPressApiService wordPressApiService,
        TorreTix.Web.Services.WebScrapingService webScrapingService,
        DocumentTemplateService templateService,
        DocumentTemplateRepository templateRepository,
        ChatRepository chatRepository,
        ILanguageToolService? languageToolService = null,
        IDialogService? dialogService = null,
        WritingSessionRepository? sessionRepository = null,
        EditorAnnotationRepository? annotationRepository = null,
        BibliographyRepository? bibliographyRepository = null,
        BacklinkRepository? backlinkRepository = null,
        WorkspaceRepository? workspaceRepository = null,
        TorreTix.UI.Services.DictationService? dictationService = null)
    {
        _documentService = documentService;
        _fileDialogService = fileDialogService;
        _spellCheckService = spellCheckService;
        _grammarService = grammarService;
        _thesaurusService = thesaurusService;
        _bulkSpintaxifyService = bulkSpintaxifyService;
        _builtInLlmService = builtInLlmService;
        _ollamaLlmService = ollamaLlmService;
        _openAiLlmService = openAiLlmService;
        _anthropicLlmService = anthropicLlmService;
        _settingsService = settingsService;
        _languageToolService = languageToolService;
        _dialogService = dialogService;
        _sessionRepository = sessionRepository;
        _annotationRepo = annotationRepository;
        _bibRepo = bibliographyRepository;
        _backlinkRepo = backlinkRepository;
        _workspaceRepo = workspaceRepository;
        _dictationService = dictationService;
        // Dictation counts as unavailable when no dictation service was supplied.
        IsDictationAvailable = _dictationService?.IsAvailable ?? false;

        _statsService = new TextStatisticsService();
        _readabilityService = new ReadabilityService();
        FindReplace = new FindReplaceViewModel();
        AnnotationsPanel = new AnnotationsPanelViewModel(this);
        // The side panel gets the four language-model services as one array, with the built-in
        // service first. It also gets the same thesaurus service that this view model keeps.
        SidePanel = new EditorSidePanelViewModel(
            thesaurusService, wordNetDataService, 
            new TorreTix.Core.Interfaces.ILlmService[] { builtInLlmService, ollamaLlmService, openAiLlmService, anthropicLlmService },
            wordPressSiteRepository, wordPressApiService, webScrapingService, templateService, templateRepository, chatRepository);

        // Re-raises the side panel's setup request with this view model as the sender, passing the
        // original event arguments through.
        SidePanel.AiSetupRequired += (s, args) => AiActionRequested?.Invoke(this, args);

        // Forward Ai generation state to EditorViewModel properties
        SidePanel.PropertyChanged += (s, e) =>
        {
            // Only these two side panel properties affect the combined AI state; every other
            // property change is ignored.
            if (e.PropertyName == nameof(SidePanel.IsAiGenerating) || e.PropertyName == nameof(SidePanel.AiStatusText))
            {
                // IsAiActive stays true while either the side panel is generating or a spintax run
                // is active. In the status bar, the side panel's own status text takes precedence
                // over the spintax message.
                IsAiActive = SidePanel.IsAiGenerating || IsSpintaxifying;
                AiStatusBarText = SidePanel.IsAiGenerating
                    ? SidePanel.AiStatusText
                    : (IsSpintaxifying ? "Spintaxifying..." : string.Empty);
            }
        };

        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _statsTimer.Tick += (s, e) =>
        {
            // Stopping the timer first makes it one-shot: UpdateStatistics runs once, 300 ms after
            // the timer was last started.
            _statsTimer.Stop();
            UpdateStatistics();
        };

        _spellCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _spellCheckTimer.Tick += (s, e) =>
        {
            // Spelling runs before the local grammar check, and both run on the same tick.
            _spellCheckTimer.Stop();
            RunSpellCheck();
            RunGrammarCheck();
        };

        // Uses a longer delay than the local checks. The async handler awaits
        // RunLanguageToolCheckAsync after stopping the timer, so a slow check does not make this
        // timer tick again.
        _languageToolTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        _languageToolTimer.Tick += async (s, e) =>
        {
            _languageToolTimer.Stop();
            await RunLanguageToolCheckAsync();
        };

        // ── Session timer for live updates ──
        _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sessionTimer.Tick += (s, e) => UpdateSessionTimer();

        EditorPreferences = TorreTix.UI.Services.EditorPreferences.Load(_settingsService);

        // A goal of 0 (the default) means no goal: HasWritingGoal is false and UpdateGoalProgress
        // yields 0.
        GoalWordCount = _settingsService.Get<int>("WritingGoalWordCount", 0);
        HasWritingGoal = GoalWordCount > 0;

        // Spelling and grammar checks default to on; inline completion and Pomodoro default to
        // off.
        IsSpellCheckEnabled = _settingsService.Get<bool>("SpellCheckEnabled", true);
        IsGrammarCheckEnabled = _settingsService.Get<bool>("GrammarCheckEnabled", true);
        IsInlineCompletionEnabled = _settingsService.Get<bool>("InlineCompletionEnabled", false);
        IsPomodoroEnabled = _settingsService.Get<bool>("PomodoroEnabled", false);
        PomodoroWorkMinutes = _settingsService.Get<int>("PomodoroWorkMinutes", AppConstants.DefaultPomodoroWorkMinutes);
        PomodoroBreakMinutes = _settingsService.Get<int>("PomodoroBreakMinutes", AppConstants.DefaultPomodoroBreakMinutes);
        // The countdown starts at the full work length; for example, 25 minutes gives 1500 seconds
        // and a display of 25:00. Unlike StartPomodoro and ResetPomodoroAsync, this value is not
        // raised to at least 60, so a setting of 0 shows 00:00 until a phase starts.
        PomodoroSecondsLeft = PomodoroWorkMinutes * 60;
        UpdatePomodoroTimeDisplay();

        if (_sessionRepository is not null)
        {
            // The streak is loaded without awaiting, because a constructor cannot await. It loads
            // only when a session repository was supplied.
            _ = RefreshStreakAsync();
        }

        HasDocument = false;
        LoadRecentFiles();
    }

    // Recent files are stored as a newline-separated list in settings.
    private readonly List<string> _recentPaths = new();

    /// <summary>
    /// UI-bound mirror of _recentPaths. It holds RecentFileEntry objects in the same
    /// most-recent-first order.
    /// </summary>
    public ObservableCollection<RecentFileEntry> RecentFiles { get; } = new();

    /// <summary>
    /// Rebuilds both lists from the stored string. For example, "a.md\n b.txt \n\n" yields "a.md"
    /// and "b.txt": empty entries are dropped by Split and whitespace-only ones by the length
    /// check. Duplicate lines are kept as separate entries.
    /// </summary>
    private void LoadRecentFiles()
    {
        _recentPaths.Clear();
        RecentFiles.Clear();

        var stored = _settingsService.Get<string>(RecentFilesSettingKey, string.Empty);
        if (!string.IsNullOrEmpty(stored))
        {
            foreach (var raw in stored.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var path = raw.Trim();
                if (path.Length == 0) continue;
                _recentPaths.Add(path);
                RecentFiles.Add(new RecentFileEntry(path));
                // The count is checked after adding, so at most MaxRecentFiles entries are loaded,
                // whatever the stored string holds.
                if (_recentPaths.Count >= MaxRecentFiles) break;
            }
        }

        HasRecentFiles = RecentFiles.Count > 0;

        // Trim out any stale paths (files deleted between sessions) without
        // freezing the UI: existence checks happen in the background and the
        // collection is updated back on the UI thread afterwards.
        if (RecentFiles.Count > 0)
        {
            // The task is discarded; HideMissingRecentFilesAsync catches and logs its own
            // exceptions.
            _ = HideMissingRecentFilesAsync();
        }
    }

    /// <summary>
    /// Checks File.Exists on a thread-pool thread over a snapshot, so the UI collection is not
    /// enumerated off the UI thread. Removed paths are not written back to settings here; they drop
    /// out of the stored string the next time PersistRecentFiles runs.
    /// </summary>
    private async Task HideMissingRecentFilesAsync()
    {
        try
        {
            var snapshot = RecentFiles.ToList();
            var missing = await Task.Run(() => snapshot
                .Where(entry => !File.Exists(entry.FullPath))
                .ToList()).ConfigureAwait(true);

            foreach (var entry in missing)
            {
                // Removal is by entry reference. An entry that was already replaced or removed
                // while the check ran is simply not found, and nothing happens.
                RecentFiles.Remove(entry);
                _recentPaths.Remove(entry.FullPath);
            }

            HasRecentFiles = RecentFiles.Count > 0;
        }
        catch (Exception ex)
        {
            TorreTix.Core.Logging.FileLogger.LogError(ex, "EditorViewModel.HideMissingRecentFilesAsync");
        }
    }

    /// <summary>
    /// Moves path to the front of both lists, matching case-insensitively. For example, with [B, A,
    /// C] and path "a", the result is [a, B, C], with the new spelling replacing the old. Pass
    /// persist false when saving several files, then call PersistRecentFiles once.
    /// </summary>
    private void TouchRecentFile(string? path, bool persist = true)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        _recentPaths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _recentPaths.Insert(0, path);
        // Trims from the end, so the oldest paths beyond MaxRecentFiles are dropped.
        if (_recentPaths.Count > MaxRecentFiles) _recentPaths.RemoveRange(MaxRecentFiles, _recentPaths.Count - MaxRecentFiles);

        var existing = RecentFiles.FirstOrDefault(r =>
            string.Equals(r.FullPath, path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) RecentFiles.Remove(existing);
        RecentFiles.Insert(0, new RecentFileEntry(path));

        // Drop anything that fell off the trimmed _recentPaths list.
        for (int i = RecentFiles.Count - 1; i >= 0; i--)
        {
            // Walks backwards so indexes stay valid while removing. It drops any entry whose path
            // is no longer in the trimmed _recentPaths, comparing case-insensitively.
            if (!_recentPaths.Contains(RecentFiles[i].FullPath, StringComparer.OrdinalIgnoreCase))
                RecentFiles.RemoveAt(i);
        }

        HasRecentFiles = RecentFiles.Count > 0;
        if (persist) PersistRecentFiles();
    }

    /// <summary>
    /// Writes _recentPaths rather than RecentFiles, newline-joined in the format LoadRecentFiles
    /// reads. Failures are only logged, so a save or close flow carries on.
    /// </summary>
    private void PersistRecentFiles()
    {
        try
        {
            _settingsService.Set(RecentFilesSettingKey, string.Join('\n', _recentPaths));
        }
        catch (Exception ex)
        {
            TorreTix.Core.Logging.FileLogger.LogError(ex, "EditorViewModel.PersistRecentFiles");
        }
    }

    /// <summary>
    /// Opens a recently used file. A path that no longer exists is reported
    /// and removed from the recent files list.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecentFile(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // The existence check runs on the calling thread here, unlike the background check at
        // load. A missing file is dropped from both lists and the change is saved at once.
        if (!File.Exists(path))
        {
            _dialogService?.ShowError($"File no longer exists:\n{path}", "File Not Found");
            _recentPaths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            var entry = RecentFiles.FirstOrDefault(r =>
                string.Equals(r.FullPath, path, StringComparison.OrdinalIgnoreCase));
            if (entry is not null) RecentFiles.Remove(entry);
            HasRecentFiles = RecentFiles.Count > 0;
            PersistRecentFiles();
            return;
        }

        // An already-open file just gets focus; otherwise a new tab opens. Either way, the path
        // moves to the front of the recent list.
        await OpenFileFromPath(path);
    }

    private void UpdateEncodingDisplay()
    {
        // With no tab selected, the previous encoding text stays as it was.
        if (SelectedTab is null) return;
        EncodingDisplay = SelectedTab.Document.EncodingName;
    }

    [RelayCommand]
    private void NewDocument()
    {
        // The tab is added to Tabs before SelectedTab is set, so it is already in the collection
        // when the selection changes. The session timer is restarted here because it stops itself
        // when the last tab closes.
        var tab = new DocumentTabViewModel(_documentService.CreateNew());
        Tabs.Add(tab);
        if (!_sessionTimer.IsEnabled) _sessionTimer.Start();
        SelectedTab = tab;
    }

    [RelayCommand]
    private async Task OpenFile()
    {
        var path = _fileDialogService.ShowOpenFileDialog(
            "All Supported Files (*.txt;*.md;*.html;*.htm;*.rtf)|*.txt;*.md;*.html;*.htm;*.rtf|" +
            "Text Files (*.txt)|*.txt|Markdown Files (*.md)|*.md|HTML Files (*.html;*.htm)|*.html;*.htm|Rich Text Files (*.rtf)|*.rtf|All Files (*.*)|*.*");
        // A null path means the dialog was cancelled.
        if (path is null) return;
        await OpenFileFromPath(path);
    }

    /// <summary>
    /// Opens a file by path in a new tab, or focuses its tab if the file is
    /// already open.
    /// </summary>
    public async Task OpenFileFromPath(string path)
    {
        // Paths are compared as plain strings ignoring case, without normalising them.
        var existing = Tabs.FirstOrDefault(t =>
            string.Equals(t.Document.FilePath, path, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            // File already open — just focus its tab instead of opening a
            // duplicate.
            SelectedTab = existing;
            TouchRecentFile(path);
            return;
        }

        try
        {
            // On any failure, the error is shown through the dialog service (silently dropped when
            // there is none). No tab is added and the recent list is untouched.
            var document = await _documentService.OpenFileAsync(path);
            var tab = new DocumentTabViewModel(document);
            // Content just loaded from disk is the saved state.
            tab.IsDirty = false;
            Tabs.Add(tab);
            SelectedTab = tab;
            TouchRecentFile(path);
        }
        catch (Exception ex)
        {
            _dialogService?.ShowError($"Failed to open file: {ex.Message}", "Error");
        }
    }

    [RelayCommand]
    private async Task SaveFile()
    {
        // With no selected tab, nothing happens. A document with no path goes through SaveFileAs.
        // Otherwise the tab's edited text is copied into the document and written to its existing
        // path; a plain save does not move the file in the recent list.
        if (SelectedTab is null) return;

        if (string.IsNullOrEmpty(SelectedTab.Document.FilePath))
        {
            await SaveFileAs();
        }
        else
        {
            try
            {
                SelectedTab.Document.Content = SelectedTab.Content;
                await _documentService.SaveFileAsync(SelectedTab.Document);
                SelectedTab.IsDirty = false;
                UpdateTitle();
                // This sits inside the try, so an exception from a FileSaved handler shows the
                // same "Failed to save" dialog, after IsDirty has already been cleared.
                await OnFileSavedAsync(SelectedTab.Document.FilePath);
            }
            catch (Exception ex)
            {
                _dialogService?.ShowError($"Failed to save file: {ex.Message}", "Error");
            }
        }
    }

    /// <summary>
    /// Raised after the editor writes a document to disk (Save, Save As, save on close) with its path;
    /// the save waits for the handler, so the cloud sync of a save on exit ends before the window closes.
    /// </summary>
    public event Func<string, Task>? FileSaved;

    /// <summary>
    /// With no subscriber this returns a completed task. Invoking a multicast Func returns only the
    /// last handler's task, so with several subscribers only that one is awaited.
    /// </summary>
    private Task OnFileSavedAsync(string path) => FileSaved?.Invoke(path) ?? Task.CompletedTask;

    /// <summary>Reads an open document again from disk, e.g. after the cloud sync kept the remote copy.</summary>
    public async Task ReloadFileAsync(string path)
    {
        // Does nothing when no open tab has this path. Only the tab's Content is replaced; its
        // Document object and other fields stay. Errors from OpenFileAsync reach the caller,
        // unlike in OpenFileFromPath.
        var tab = Tabs.FirstOrDefault(t => string.Equals(t.Document.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (tab is null) return;
        tab.Content = (await _documentService.OpenFileAsync(path)).Content;
        tab.IsDirty = false;
        if (tab == SelectedTab) OnPropertyChanged(nameof(SelectedTab)); // the view puts the tab's text back into the editor
        UpdateTitle();
    }

    /// <summary>
    /// Markdown and HTML documents get their own type as the only specific filter. Every other type
    /// is offered text, Markdown and HTML.
    /// </summary>
    private static string BuildSaveFilter(DocumentTabViewModel tab) => tab.Document.DocumentType switch
    {
        DocumentType.Markdown => "Markdown Files (*.md)|*.md|All Files (*.*)|*.*",
        DocumentType.HtmlCode => "HTML Files (*.html)|*.html|All Files (*.*)|*.*",
        _ => "Text Files (*.txt)|*.txt|Markdown (*.md)|*.md|HTML (*.html)|*.html|All Files (*.*)|*.*",
    };

    /// <summary>
    /// Saves every dirty tab, showing Save As for any tab that has no file
    /// path yet. Returns false if a Save As dialog was cancelled or a save
    /// failed, so the calling flow (e.g. exiting the app) can abort.
    /// </summary>
    public async Task<bool> SaveAllDirtyTabsAsync()
    {
        // Inside the loop, recent files are touched without being saved; they are written once in
        // finally. So an early return after some saves still stores the paths already saved.
        var touchedRecentFiles = false;
        try
        {
            // Iterates over a copy, so changes to Tabs during the awaited saves or handlers cannot
            // break the enumeration.
            foreach (var tab in Tabs.ToList())
            {
                if (!tab.IsDirty) continue;

                tab.Document.Content = tab.Content;
                var hasPath = !string.IsNullOrEmpty(tab.Document.FilePath);
                string? path = tab.Document.FilePath;

                if (!hasPath)
                {
                    // The tab is selected before the dialog opens and stays selected afterwards.
                    SelectedTab = tab;
                    path = _fileDialogService.ShowSaveFileDialog(BuildSaveFilter(tab), tab.Document.FileName);
                    // Cancelling one dialog stops the whole run and returns false. Tabs saved
                    // before it stay saved and clean.
                    if (path is null) return false;
                }

                try
                {
                    if (hasPath)
                        await _documentService.SaveFileAsync(tab.Document);
                    else
                        await SaveTabAsAsync(tab, path!);
                    tab.IsDirty = false;
                }
                catch (Exception ex)
                {
                    _dialogService?.ShowError($"Failed to save {tab.Document.FileName}: {ex.Message}", "Error");
                    return false;
                }

                // Uses the document's path after the save, so for a tab saved through Save As this
                // is whatever SaveTabAsAsync left in FilePath.
                TouchRecentFile(tab.Document.FilePath, persist: false);
                touchedRecentFiles = true;
                await OnFileSavedAsync(tab.Document.FilePath!);
            }
        }
        finally
        {
            if (touchedRecentFiles) PersistRecentFiles();
        }

        // The type display and title are refreshed once after the loop, as SaveFileAs does after a
        // Save As.
        UpdateDocumentTypeDisplay();
        UpdateTitle();
        return true;
    }

    /// <summary>
    /// Opens a crash-recovered document in a new tab marked dirty, so it can
    /// be reviewed or saved. The original on-disk file (if any) is left untouched.
    /// </summary>
    public void OpenRecoveredDocument(string fileName, string? originalFilePath, string content)
    {
        // Both the document and the tab get the recovered text, and IsDirty makes CloseTab ask
        // before discarding it. Because FilePath keeps the original path, a plain Save or
        // SaveAllDirtyTabsAsync writes over that file; with no path, saving goes through the Save
        // As dialog.
        var doc = _documentService.CreateNew();
        doc.FileName = fileName;
        doc.FilePath = originalFilePath ?? string.Empty;
        doc.Content = content;

        var tab = new DocumentTabViewModel(doc)
        {
            Content = content,
            IsDirty = true,
        };
        Tabs.Add(tab);
        if (!_sessionTimer.IsEnabled) _sessionTimer.Start();
        SelectedTab = tab;
    }

    [RelayCommand]
    private async Task SaveFileAs()
    {
        if (SelectedTab is null) return;

        // The filter depends on the tab's current document type, and the dialog is seeded with the
        // current file name.
        var filter = BuildSaveFilter(SelectedTab);

        var path = _fileDialogService.ShowSaveFileDialog(filter, SelectedTab.Document.FileName);
        if (path is null) return;

        try
        {
            // Sync content before saving — the Document.Content may still hold
            // the original/loaded content even though the tab has been edited
            SelectedTab.Document.Content = SelectedTab.Content;
            // Unlike SaveFile, a successful Save As also refreshes the document type display and
            // moves the new path to the front of the recent list.
            await SaveTabAsAsync(SelectedTab, path);
            SelectedTab.IsDirty = false;
            UpdateDocumentTypeDisplay();
            UpdateTitle();
            TouchRecentFile(path);
            await OnFileSavedAsync(path);
        }
        catch (Exception ex)
        {
            _dialogService?.ShowError($"Failed to save file: {ex.Message}", "Error");
        }
    }


    [RelayCommand]
    private async Task CloseTab(DocumentTabViewModel? tab)
    {
        // A null argument closes the selected tab; with no selection either, nothing happens.
        tab ??= SelectedTab;
        if (tab is null) return;

        if (tab.IsDirty)
        {
            // Uses MessageBox directly rather than the dialog service, so this prompt shows even
            // when no dialog service was supplied. Yes saves first, No closes without saving, and
            // Cancel keeps the tab.
            var result = MessageBox.Show(
                $"Save changes to {tab.Document.FileName}?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel) return;
            if (result == MessageBoxResult.Yes)
            {
                tab.Document.Content = tab.Content;
                try
                {
                    if (!string.IsNullOrEmpty(tab.Document.FilePath))
                    {
                        await _documentService.SaveFileAsync(tab.Document);
                    }
                    else
                    {
                        SelectedTab = tab;
                        var path = _fileDialogService.ShowSaveFileDialog(BuildSaveFilter(tab), tab.Document.FileName);
                        // Cancelling the Save As dialog keeps the tab open and dirty.
                        if (path is null) return;
                        await SaveTabAsAsync(tab, path);
                    }
                    tab.IsDirty = false;
                }
                catch (Exception ex)
                {
                    _dialogService?.ShowError($"Failed to save {tab.Document.FileName}: {ex.Message}", "Error");
                    // A failed save also keeps the tab open, so no edits are lost.
                    return;
                }
                // Only reached after a successful save. Answering No skips both the recent-list
                // update and FileSaved.
                TouchRecentFile(tab.Document.FilePath);
                await OnFileSavedAsync(tab.Document.FilePath!);
            }
        }

        // The index is taken before removal and used to select the tab that moved into that slot.
        // With [A, B, C], closing selected C (index 2) gives Min(2, 1) = 1, selecting B. Closing
        // selected B gives index 1, selecting C.
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);

        // Closing a background tab leaves the current selection as it is.
        if (SelectedTab != tab) return;
        if (Tabs.Count > 0)
            SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
        else
            SelectedTab = null;
    }

    [RelayCommand]
    private void NextTab()
    {
        // With fewer than two tabs or no selection, nothing happens.
        if (Tabs.Count <= 1 || SelectedTab is null) return;
        var index = Tabs.IndexOf(SelectedTab);
        // Wraps forward: from index 2 of 3, (2 + 1) % 3 = 0 selects the first tab.
        SelectedTab = Tabs[(index + 1) % Tabs.Count];
    }

    [RelayCommand]
    private void PreviousTab()
    {
        if (Tabs.Count <= 1 || SelectedTab is null) return;
        var index = Tabs.IndexOf(SelectedTab);
        // Adding Tabs.Count keeps the modulo non-negative: from index 0 of 3, (0 - 1 + 3) % 3 = 2
        // selects the last tab.
        SelectedTab = Tabs[(index - 1 + Tabs.Count) % Tabs.Count];
    }

    [RelayCommand]
    private void ToggleSplitView()
    {
        IsSplitView = !IsSplitView;
    }

    [RelayCommand]
    private void ShowFind()
    {
        // Forwards to the find/replace view model, which owns the find UI state.
        FindReplace.ShowFindCommand.Execute(null);
    }

    [RelayCommand]
    private void ShowFindReplace()
    {
        FindReplace.ShowFindReplaceCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleDistractionFree()
    {
        IsDistractionFree = !IsDistractionFree;
    }

    [RelayCommand]
    private void ToggleFocusMode()
    {
        IsFocusMode = !IsFocusMode;
    }

    [RelayCommand]
    private void SetWritingGoal(int wordCount)
    {
        // Any int is accepted; a value of 0 or less makes UpdateGoalProgress report 0.
        GoalWordCount = wordCount;
    }

    [RelayCommand]
    private void ResetSession()
    {
        // Restarts elapsed time and words per minute from now. Taking the current WordCount as the
        // baseline makes the session count start again at 0.
        _sessionStartTime = DateTime.UtcNow;
        _sessionStartWordCount = WordCount;
        SessionWordCount = 0;
        UpdateGoalProgress();
    }

    private void UpdateGoalProgress()
    {
        // Progress is a fraction capped at 1. For example, with a goal of 500, 250 session words
        // gives 0.5, and 750 words gives 1.0.
        GoalProgress = GoalWordCount > 0
            ? Math.Min(1.0, (double)SessionWordCount / GoalWordCount)
            : 0;
    }

    // ── Session timer (elapsed display + WPM) ──

    private void UpdateSessionTimer()
    {
        // Stop ticking once no tabs are open and no Pomodoro is running.
        if (Tabs.Count == 0 && !IsPomodoroRunning)
        {
            // Next started by a new or recovered tab, or by StartPomodoro.
            _sessionTimer.Stop();
            return;
        }

        var elapsed = DateTime.UtcNow - _sessionStartTime;
        // For example, 1 h 5 min 3 s shows "1:05:03" and 4 min 7 s shows "04:07". TotalHours keeps
        // counting past a day, so 25 hours shows "25:00:00".
        SessionElapsed = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";

        // WPM: session words / minutes (only meaningful after warmup)
        var minutes = elapsed.TotalMinutes;
        // Stays 0 for the first 30 seconds, so a few early words do not show a huge rate. For
        // example, 120 words in 4 minutes gives 30.0, rounded to one decimal.
        SessionWordsPerMinute = minutes > 0.5
            ? Math.Round(SessionWordCount / minutes, 1)
            : 0;

        // ── Pomodoro countdown ──
        if (IsPomodoroRunning && PomodoroPhase != PomodoroPhase.Idle)
        {
            // Counts down one second per tick and stops at 0. The countdown moves only while
            // running and not idle, so a paused Pomodoro keeps its remaining time.
            PomodoroSecondsLeft = Math.Max(0, PomodoroSecondsLeft - 1);
            UpdatePomodoroTimeDisplay();

            if (PomodoroSecondsLeft <= 0)
            {
                // When the countdown reaches 0, the phase transition starts without being awaited.
                // The periodic day-stats write below only runs on ticks where the countdown did
                // not reach zero.
                _ = TransitionPomodoroPhaseOnceAsync(autoComplete: true);
            }
            else if ((DateTime.UtcNow - _lastWordsRecordedAt).TotalSeconds >= 60)
            {
                // Persist daily stats periodically (every 60s)
                _ = PersistDayStatsAsync();
            }
        }
    }

    // ── Pomodoro controls ──

    private void UpdatePomodoroTimeDisplay()
    {
        // Whole minutes and remaining seconds; for example, 1499 seconds shows "24:59".
        var m = PomodoroSecondsLeft / 60;
        var s = PomodoroSecondsLeft % 60;
        PomodoroTimeDisplay = $"{m:D2}:{s:D2}";
    }

    [RelayCommand]
    private async Task StartPomodoro()
    {
        // A new work phase starts only from Idle. From a paused state, this just resumes with the
        // remaining seconds.
        IsPomodoroEnabled = true;

        if (PomodoroPhase == PomodoroPhase.Idle)
        {
            PomodoroPhase = PomodoroPhase.Work;
            // Never shorter than one minute; for example, a work setting of 0 still gives 60
            // seconds and "01:00".
            PomodoroSecondsLeft = Math.Max(60, PomodoroWorkMinutes * 60);
            // These baselines record where the phase began; ResetPomodoroAsync uses the word count
            // and start time to compute words written and elapsed seconds.
            _pomodoroPhaseStartWordCount = WordCount;
            _pomodoroPhaseStartTime = DateTime.UtcNow;
            _pomodoroPhaseDurationSeconds = PomodoroSecondsLeft;
            _lastWordsRecordedAt = DateTime.UtcNow;
            _lastRecordedWordCount = WordCount;

            // Record session in DB
            if (_sessionRepository is not null)
            {
                try
                {
                    // If starting the session fails, the id stays null, so a later reset records
                    // no partial session.
                    _activeSessionId = await _sessionRepository.StartSessionAsync(SelectedTab?.Document.FilePath);
                }
                catch { _activeSessionId = null; }
            }

            PomodoroStatusText = $"Focus time — {PomodoroWorkMinutes} minutes";
        }

        IsPomodoroRunning = true;
        UpdatePomodoroTimeDisplay();

        if (!_sessionTimer.IsEnabled)
            _sessionTimer.Start();
    }

    [RelayCommand]
    private void PausePomodoro()
    {
        // The phase is kept, so StartPomodoro resumes rather than restarting. The session timer
        // keeps running, but the countdown is skipped while IsPomodoroRunning is false.
        IsPomodoroRunning = false;
        PomodoroStatusText = "Paused";
    }

    [RelayCommand]
    private async Task ResetPomodoroAsync()
    {
        // If a work session was in progress, record partial completion
        if (PomodoroPhase == PomodoroPhase.Work && _activeSessionId.HasValue && _sessionRepository is not null)
        {
            var sessionId = _activeSessionId.Value;
            var wordsWritten = Math.Max(0, WordCount - _pomodoroPhaseStartWordCount);
            var elapsedSeconds = (int)(DateTime.UtcNow - _pomodoroPhaseStartTime).TotalSeconds;
            try
            {
                await _sessionRepository.EndSessionAsync(sessionId, wordsWritten, elapsedSeconds, wasCompleted: false);
            }
            catch
            {
                // Ignore stats errors on reset
            }
        }

        // Returns to Idle with a full countdown of at least one minute. Clearing the session id
        // makes the next start open a new session.
        IsPomodoroRunning = false;
        PomodoroPhase = PomodoroPhase.Idle;
        PomodoroSecondsLeft = Math.Max(60, PomodoroWorkMinutes * 60);
        _activeSessionId = null;
        UpdatePomodoroTimeDisplay();
        PomodoroStatusText = "";
    }

    // Fire-and-forget wrapper for synchronous callers
    private void ResetPomodoro() => _ = ResetPomodoroAsync();

    [RelayCommand]
    private async Task SkipPomodoroPhase()
    {
        // Does nothing while idle. Otherwise it moves to the next phase by hand; autoComplete
        // false marks the move as a skip rather than the countdown running out.
        if (PomodoroPhase == PomodoroPhase.Idle) return;
        await TransitionPomodoroPhaseOnceAsync(autoComplete: false);
    }
}
