using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Core.Models.Entities;
using TorreTix.Data.Repositories;
using TorreTix.Editor;
using TorreTix.UI.Helpers;
using TorreTix.UI.Services;
using TorreTix.UI.Themes;

namespace TorreTix.UI.ViewModels;

public partial class EditorViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string _busyStatusText = "Ready";
    [ObservableProperty] private bool _isAiActive;
    [ObservableProperty] private string _aiStatusBarText = "AI: Idle";
    [ObservableProperty] private int _goalWordCount;
    [ObservableProperty] private int _sessionWordCount;
    [ObservableProperty] private double _goalProgress;
    [ObservableProperty] private string _sessionElapsed = "00:00";
    [ObservableProperty] private double _sessionWordsPerMinute;
    [ObservableProperty] private bool _hasWritingGoal;

    // Pomodoro properties
    [ObservableProperty] private bool _isPomodoroEnabled;
    [ObservableProperty] private bool _isPomodoroRunning;
    [ObservableProperty] private PomodoroPhase _pomodoroPhase = PomodoroPhase.Work;
    [ObservableProperty] private int _pomodoroSecondsLeft = 1500;
    [ObservableProperty] private int _pomodoroWorkMinutes = 25;
    [ObservableProperty] private int _pomodoroBreakMinutes = 5;
    [ObservableProperty] private int _pomodoroCycleCount;
    [ObservableProperty] private string _pomodoroStatusText = "Work";
    [ObservableProperty] private string _pomodoroTimeDisplay = "25:00";

    // Streak properties
    [ObservableProperty] private int _currentStreak;
    [ObservableProperty] private int _longestStreak;
    [ObservableProperty] private int _todayWordsWritten;
    [ObservableProperty] private bool _metTodayGoal;

    // Streak banner
    [ObservableProperty] private string _streakDisplayText = string.Empty;
    [ObservableProperty] private bool _hasStreak;

    // Zoom
    [ObservableProperty] private double _zoomLevel = 1.0;
    [ObservableProperty] private string _readabilityColor = "#888888";
    [ObservableProperty] private string _detailedStats = string.Empty;

    // AI pending insert
    [ObservableProperty] private string? _pendingInsertText;

    // Spelling/grammar
    [ObservableProperty] private bool _isSpellCheckEnabled;
    [ObservableProperty] private IReadOnlyList<SpellingIssue> _spellingIssues = [];
    [ObservableProperty] private bool _isGrammarCheckEnabled;
    [ObservableProperty] private IReadOnlyList<GrammarIssue> _grammarIssues = [];

    // Inline completion
    [ObservableProperty] private bool _isInlineCompletionEnabled;
    [ObservableProperty] private bool _isCompletionGenerating;

    // Dictation
    [ObservableProperty] private bool _isDictationAvailable;
}
