using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Services;
using TorreTix.UI.Services;

namespace TorreTix.UI.ViewModels;

public partial class EditorViewModel : ObservableObject, IDisposable
{
    private bool _dictationHandlerAttached;

    private CancellationTokenSource? _languageToolCts;
    private bool _disposed;

    private int _sessionStartWordCount;
    private int? _activeSessionId;
    private int _pomodoroPhaseStartWordCount;
    private DateTime _pomodoroPhaseStartTime;
    private int _pomodoroPhaseDurationSeconds;
    private int _lastRecordedWordCount;

    private const double MinZoom = 0.5;
    private const double MaxZoom = 3.0;
    private const double ZoomStep = 0.1;


    /// <summary>
    /// Re-selected on every read, so a caller that needs one service across awaits should copy it
    /// into a local first.
    /// </summary>
    private ILlmService ActiveLlmService => TorreTix.Core.Services.LlmPromptBuilder.SelectActive(
        _builtInLlmService, _ollamaLlmService, _openAiLlmService, _anthropicLlmService);

    /// <summary>
    /// The cast truncates toward zero rather than rounding.
    /// </summary>
    public int ZoomPercentage => (int)(ZoomLevel * 100);

    /// <summary>
    /// The writer's chosen body font size times the current zoom level — drives
    /// the editor's on-screen size.
    /// </summary>
    public double EffectiveFontSize => EditorPreferences.FontSize * ZoomLevel;

    /// <summary>
    /// Raised after the editor preferences are re-read from settings, so the
    /// editor view can push the new values onto its editor control.
    /// </summary>
    public event EventHandler? EditorPreferencesChanged;

    /// <summary>
    /// Re-reads the editor preferences from settings and notifies the view
    /// when they differ from the current ones.
    /// </summary>
    public void ReloadEditorPreferences()
    {
        var preferences = EditorPreferences.Load(_settingsService);
        // Unchanged preferences raise no notifications.
        if (preferences == EditorPreferences) return;

        EditorPreferences = preferences;
        // EffectiveFontSize is computed, so its change must be raised by hand when the preferences
        // are replaced.
        OnPropertyChanged(nameof(EffectiveFontSize));
        EditorPreferencesChanged?.Invoke(this, EventArgs.Empty);
    }

    [ObservableProperty]
    private int _wordCount;

    [ObservableProperty]
    private int _charCount;

    [ObservableProperty]
    private int _charCountNoSpaces;

    [ObservableProperty]
    private bool _hasDocument;

    [ObservableProperty]
    private bool _isSplitView;

    [ObservableProperty]
    private bool _isDistractionFree;

    [ObservableProperty]
    private bool _isFocusMode;


    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isAiActive;

    // Goal & session tracking

    [ObservableProperty]
    private int _sessionWordCount;

    [ObservableProperty]
    private double _goalProgress;

    [ObservableProperty]
    private double _sessionWordsPerMinute;

    [ObservableProperty]
    private bool _hasWritingGoal;

    // Streaks & Pomodoro

    [ObservableProperty]
    private bool _isPomodoroRunning;

    [ObservableProperty]
    private PomodoroPhase _pomodoroPhase;

    [ObservableProperty]
    private int _pomodoroSecondsLeft;

    [ObservableProperty]
    private int _pomodoroCycleCount;

    [ObservableProperty]
    private int _currentStreak;

    [ObservableProperty]
    private int _longestStreak;

    [ObservableProperty]
    private int _todayWordsWritten;

    [ObservableProperty]
    private bool _metTodayGoal;

    [ObservableProperty]
    private bool _hasStreak;

    public event EventHandler<IReadOnlyList<SpellingIssue>>? SpellingIssuesUpdated;
    public event EventHandler<IReadOnlyList<GrammarIssue>>? GrammarIssuesUpdated;
    public event EventHandler? GenerateSpintaxFromSelectionRequested;
    public event EventHandler<(string text, LlmTask)>? AiActionRequested;

    [ObservableProperty]
    private string? _pendingInsertText;


    [ObservableProperty]
    private bool _isCompletionGenerating;

    [ObservableProperty]
    private bool _isDictationAvailable;

    [ObservableProperty]
    private bool _isDictating;

    public event EventHandler<double>? ZoomChanged;
    public event EventHandler? AnnotationsUpdated;
    public event EventHandler<(int start, int length)>? JumpToAnnotationRequested;

    /// <summary>The persisted annotation author name.</summary>
    public string AnnotationAuthor =>
        _settingsService.Get("AnnotationAuthor", Environment.UserName ?? "TorreTix");

    public AnnotationsPanelViewModel AnnotationsPanel { get; }

    public FindReplaceViewModel FindReplace { get; }

    /// <summary>
    /// The editor side panel — Thesaurus, Spintax preview, Publish, Scrape,
    /// Templates, Email, and AI chat.
    /// </summary>
    public EditorSidePanelViewModel SidePanel { get; }

    /// <summary>Raised when the Bibliography Manager should be opened.</summary>
    public event EventHandler? BibliographyManagerRequested;

    /// <summary>Raised when a citation should be inserted at the caret.</summary>
    public event EventHandler? InsertCitationRequested;

    /// <summary>Snapshot of <c>(SelectionStart, SelectionLength, Text)</c> for the active editor document.</summary>
    public Func<(int Start, int Length, string Text)>? GetSelectionBounds { get; set; }

    /// <summary>Inserts text at the editor's caret.</summary>
    public Action<string>? InsertAtCaret { get; set; }

    /// <summary>Deletes the character before the editor's caret.</summary>
    public Action? BackspaceAtCaret { get; set; }

    /// <summary>Asks the writer for a comment's text.</summary>
    public Func<string>? PromptForCommentText { get; set; }

    // Recent-files MRU helper state
    private const string RecentFilesSettingKey = "Editor.RecentFiles";
    /// <summary>
    /// At most this many paths are kept in the recent-files list.
    /// </summary>
    private const int MaxRecentFiles = 8;

    [ObservableProperty]
    private bool _hasRecentFiles;

    [ObservableProperty]
    private int _incomingBacklinkCount;

    [ObservableProperty]
    private bool _showResolvedAnnotations;
}
