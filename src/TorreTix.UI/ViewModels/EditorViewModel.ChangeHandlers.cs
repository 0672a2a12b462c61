/*
 * Property-change handlers for the editor view model, called by the CommunityToolkit-generated
 * setters after each observable field changes. Most of them persist the new value through
 * _settingsService and then refresh dependent state. Switching tabs refreshes every per-tab
 * display, reruns the spell and grammar checks, and starts the annotation and backlink loads
 * without awaiting them, since a partial void handler cannot await. The Pomodoro handlers share
 * IsPomodoroRunning and PomodoroPhase to decide whether a duration change may reset the visible
 * countdown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using TorreTix.Core.Constants;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.UI;
using TorreTix.UI.ViewModels;
using TorreTix.Web.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Main editor view model supporting multi-document workspace.
/// Manages document tabs, editor settings, side panels, and document statistics.
/// </summary>
public partial class EditorViewModel : ObservableObject, IDisposable
{

  [ObservableProperty]
  private DocumentTabViewModel? _selectedTab;

  partial void OnSelectedTabChanged(DocumentTabViewModel? value)
  {
    // HasDocument tracks only whether a tab is selected, so it is set before branching on null.
    HasDocument = value != null;

    if (value is not null)
    {
      // Update UI from selected tab's per-tab state
      UpdateStatistics();
      UpdateDocumentTypeDisplay();
      UpdateEditingModeDisplay();
      UpdateTitle();
      UpdateEncodingDisplay();

      // Trigger spell/grammar check on the new active tab
      RunSpellCheck();
      RunGrammarCheck();

      // Load annotations for the new active tab
      _ = LoadAnnotationsForActiveTabAsync();

      // Load incoming backlinks for the new active tab
      _ = LoadBacklinksForActiveTabAsync();
    }
    else
    {
      // With no tab selected, the title falls back to the app name and per-tab annotation and
      // backlink state is cleared. AnnotationsUpdated is raised so subscribers drop markers from
      // the previous tab.
      WindowTitle = "TorreTix";
      UpdateStatistics();
      Annotations.Clear();
      AnnotationsUpdated?.Invoke(this, EventArgs.Empty);

      IncomingBacklinks.Clear();
      IncomingBacklinkCount = 0;
    }
  }

  [ObservableProperty]
  private bool _isSpintaxifying;

  partial void OnIsSpintaxifyingChanged(bool value)
  {
    // The AI indicator stays on while either spintaxifying or side-panel generation is active. The
    // status text prefers the spintax label, then the side panel's text, then empty.
    IsAiActive = value || SidePanel.IsAiGenerating;
    AiStatusBarText = value ? "Spintaxifying..." : SidePanel.IsAiGenerating ? SidePanel.AiStatusText : string.Empty;
  }

  [ObservableProperty]
  private int _goalWordCount;

  partial void OnGoalWordCountChanged(int value)
  {
    // A goal of zero or less counts as no goal.
    HasWritingGoal = value > 0;
    _settingsService.Set("WritingGoalWordCount", value);
    UpdateGoalProgress();
  }

  // ===== POMODORO OBSERVABLE PROPERTIES =====

  [ObservableProperty]
  private bool _isPomodoroEnabled;

  partial void OnIsPomodoroEnabledChanged(bool value)
  {
    _settingsService.Set("PomodoroEnabled", value);
    // Disabling stops a running timer by resetting it. Enabling does not start one.
    if (!value && IsPomodoroRunning)
    {
      ResetPomodoro();
    }
  }

  [ObservableProperty]
  private int _pomodoroWorkMinutes = AppConstants.DefaultPomodoroWorkMinutes;

  partial void OnPomodoroWorkMinutesChanged(int value)
  {
    _settingsService.Set("PomodoroWorkMinutes", value);
    // The countdown is only rewritten while idle and outside the break phase, so a running session
    // keeps its time. Math.Max keeps at least one minute: 0 gives 60 s, and 25 gives 1500 s.
    if (!IsPomodoroRunning && PomodoroPhase != PomodoroPhase.Break)
    {
      PomodoroSecondsLeft = Math.Max(60, value * 60);
      UpdatePomodoroTimeDisplay();
    }
  }

  [ObservableProperty]
  private int _pomodoroBreakMinutes = AppConstants.DefaultPomodoroBreakMinutes;

  partial void OnPomodoroBreakMinutesChanged(int value)
  {
    _settingsService.Set("PomodoroBreakMinutes", value);
    // This mirrors the work-minutes rule but applies only when the idle phase is Break.
    if (!IsPomodoroRunning && PomodoroPhase == PomodoroPhase.Break)
    {
      PomodoroSecondsLeft = Math.Max(60, value * 60);
      UpdatePomodoroTimeDisplay();
    }
  }

  [ObservableProperty]
  private double _zoomLevel = AppConstants.ZoomDefaultLevel;

  partial void OnZoomLevelChanged(double value)
  {
    // ZoomPercentage and EffectiveFontSize derive from the zoom level, so their change
    // notifications are raised by hand. ZoomChanged carries the new font size.
    OnPropertyChanged(nameof(ZoomPercentage));
    OnPropertyChanged(nameof(EffectiveFontSize));
    ZoomChanged?.Invoke(this, EffectiveFontSize);
  }

  [ObservableProperty]
  private bool _isSpellCheckEnabled;

  partial void OnIsSpellCheckEnabledChanged(bool value)
  {
    _settingsService.Set("SpellCheckEnabled", value);
    // The check reruns right away so the new setting takes effect on the current text.
    RunSpellCheck();
  }

  [ObservableProperty]
  private bool _isGrammarCheckEnabled;

  partial void OnIsGrammarCheckEnabledChanged(bool value)
  {
    _settingsService.Set("GrammarCheckEnabled", value);
    RunGrammarCheck();
  }

  [ObservableProperty]
  private bool _isInlineCompletionEnabled;

  partial void OnIsInlineCompletionEnabledChanged(bool value)
  {
    // This setting is only persisted. Nothing reacts to it immediately here.
    _settingsService.Set("InlineCompletionEnabled", value);
  }

  // ===== ANNOTATIONS OBSERVABLE PROPERTIES =====

  /// <remarks>
  /// Changing this reloads the current tab's annotations so they reflect
  /// the new value of <see cref="ShowResolvedAnnotations"/>.
  /// </remarks>
  partial void OnShowResolvedAnnotationsChanged(bool value)
  {
    _ = LoadAnnotationsForActiveTabAsync();
  }
}
