/*
 * Keeps the editor's writing statistics, Pomodoro sessions, proofing results, exports and
 * annotations in step with the selected tab. Pomodoro transitions close or open a session in the
 * session repository, flush words and minutes into day stats, and then reload streak values.
 * Word-count baselines for the session, the Pomodoro phase and the last day-stats flush are shared
 * by the Pomodoro code and UpdateStatistics, which shifts all three when the selected tab changes.
 * Edits restart the stats and spell-check timers, and local grammar results are cached so a later,
 * debounced LanguageTool result can be merged with them. Side-panel toggle commands, inline and
 * bulk LLM helpers, and the mapping between annotation records and repository entities make up the
 * rest.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Constants;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;

namespace TorreTix.UI.ViewModels;

public partial class EditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Set while a transition is awaiting the repository, so a second call in that window returns
    /// at once instead of queueing another phase change.
    /// </summary>
    private bool _pomodoroTransitioning;

    /// <summary>Runs one phase transition at a time; the timer keeps ticking while one awaits the database.</summary>
    private async Task TransitionPomodoroPhaseOnceAsync(bool autoComplete)
    {
        if (_pomodoroTransitioning) return;
        // Set before the first await so a call made while this one is suspended already sees the
        // flag.
        _pomodoroTransitioning = true;
        // Cleared in finally so a transition that throws does not block every later transition.
        try { await TransitionPomodoroPhaseAsync(autoComplete); }
        finally { _pomodoroTransitioning = false; }
    }

    /// <summary>
    /// Flips Work to Break or Break to Work; any other phase value changes nothing. autoComplete is
    /// true when the phase ran its full time rather than being skipped.
    /// </summary>
    private async Task TransitionPomodoroPhaseAsync(bool autoComplete)
    {
        if (PomodoroPhase == Core.Enums.PomodoroPhase.Work)
        {
            // Close the work session
            if (_activeSessionId is { } sessionId && _sessionRepository is not null)
            {
                // Clamped at zero so deleting text never records negative output, for example 1150
                // words now against a baseline of 1200 gives 0.
                var wordsWritten = Math.Max(0, WordCount - _pomodoroPhaseStartWordCount);
                // A phase that ran out is credited with its planned length, and a skipped one with
                // the real seconds since it started, so a 25-minute phase ended after 600 seconds
                // records 600.
                var elapsedSeconds = autoComplete
                    ? _pomodoroPhaseDurationSeconds
                    : (int)(DateTime.UtcNow - _pomodoroPhaseStartTime).TotalSeconds;
                // A failed write is ignored, and the id is still cleared below so the same session
                // is never ended twice.
                try
                {
                    await _sessionRepository.EndSessionAsync(sessionId, wordsWritten, elapsedSeconds, autoComplete);
                }
                catch { /* non-critical */ }
                _activeSessionId = null;
            }

            // Only phases that ran out count as cycles; manual skips do not.
            if (autoComplete)
                PomodoroCycleCount++;

            // Persist today's stats and refresh streak
            await PersistDayStatsAsync();
            await RefreshStreakAsync();

            PomodoroPhase = Core.Enums.PomodoroPhase.Break;
            // The break lasts at least 60 seconds, so a setting of 0 minutes still gives 60 and 5
            // minutes gives 300.
            PomodoroSecondsLeft = Math.Max(60, PomodoroBreakMinutes * 60);
            _pomodoroPhaseStartTime = DateTime.UtcNow;
            // Kept so the next automatic transition can credit the full planned length.
            _pomodoroPhaseDurationSeconds = PomodoroSecondsLeft;
            PomodoroStatusText = $"Break time — {PomodoroBreakMinutes} minutes";
            UpdatePomodoroTimeDisplay();
        }
        else if (PomodoroPhase == Core.Enums.PomodoroPhase.Break)
        {
            PomodoroPhase = Core.Enums.PomodoroPhase.Work;
            PomodoroSecondsLeft = Math.Max(60, PomodoroWorkMinutes * 60);
            // The baselines restart here, so the next phase's word delta counts from the current
            // total.
            _pomodoroPhaseStartWordCount = WordCount;
            _pomodoroPhaseStartTime      = DateTime.UtcNow;
            _pomodoroPhaseDurationSeconds = PomodoroSecondsLeft;
            // The slice markers restart as well, which means words typed and time spent during the
            // break never reach the day stats.
            _lastWordsRecordedAt = DateTime.UtcNow;
            _lastRecordedWordCount = WordCount;

            // Open a new work session
            if (_sessionRepository is not null)
            {
                try
                {
                    // The session is keyed by the selected tab's file path, which may be null for
                    // an unsaved tab. On failure the id stays null, so closing this work phase
                    // skips EndSessionAsync.
                    _activeSessionId = await _sessionRepository.StartSessionAsync(SelectedTab?.Document.FilePath);
                }
                catch { _activeSessionId = null; }
            }

            PomodoroStatusText = $"Focus time — {PomodoroWorkMinutes} minutes";
            UpdatePomodoroTimeDisplay();
        }
    }

    /// <summary>
    /// Persist words written since last flush into WritingDayStats.
    /// </summary>
    private async Task PersistDayStatsAsync()
    {
        // Records the slice since the last successful flush; without a repository nothing is
        // tracked.
        if (_sessionRepository is null) return;
        var now = DateTime.UtcNow;
        var wordsThisSlice = Math.Max(0, WordCount - _lastRecordedWordCount);
        // Minutes are truncated, so 90 seconds counts as 1 and 40 seconds counts as 0.
        var minutesThisSlice = (int)Math.Max(0, (now - _lastWordsRecordedAt).TotalMinutes);
        // With no words and under a minute, the markers are left alone, so the time keeps adding
        // up toward the next call.
        if (wordsThisSlice == 0 && minutesThisSlice == 0) return;
        try
        {
            // The slice is filed under the UTC date of the current moment, along with the current
            // goal.
            await _sessionRepository.RecordWordsAsync(now.Date, wordsThisSlice, minutesThisSlice, GoalWordCount);
            // The markers move only after a successful write, so a failed write leaves the slice
            // to be sent again on the next call.
            _lastRecordedWordCount = WordCount;
            _lastWordsRecordedAt = now;
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// All three reads finish before any property is assigned, so a failure part way through keeps
    /// the previous values on display.
    /// </summary>
    public async Task RefreshStreakAsync()
    {
        if (_sessionRepository is null) return;
        try
        {
            var current = await _sessionRepository.GetCurrentStreakAsync();
            var longest = await _sessionRepository.GetLongestStreakAsync();
            var today = DateTime.UtcNow.Date;
            // A one-day range is queried, and only its first row is used, when there is one.
            var todayStats = await _sessionRepository.GetStatsForRangeAsync(today, today);

            CurrentStreak = current;
            LongestStreak = longest;
            TodayWordsWritten = todayStats.Count > 0 ? todayStats[0].WordsWritten : 0;
            MetTodayGoal = todayStats.Count > 0 && todayStats[0].MetGoal;

            HasStreak = current > 0;
            // For example, a current streak of 3 shows "3-day streak", and 0 shows "No streak
            // yet".
            StreakDisplayText = current > 0 ? $"{current}-day streak" : "No streak yet";
        }
        catch { /* non-critical */ }
    }

    /// <summary>Returns day-level stats for the last 30 days (used to populate calendar popup).</summary>
    public async Task<IReadOnlyList<Data.Entities.WritingDayStatsEntity>> GetCalendarStatsAsync(int days = 30)
    {
        // Returns an empty list without a repository and also when the query fails.
        if (_sessionRepository is null) return Array.Empty<Data.Entities.WritingDayStatsEntity>();
        var end   = DateTime.UtcNow.Date;
        // The range is inclusive at both ends: 30 days gives today and the 29 days before it, and
        // 1 gives only today.
        var start = end.AddDays(-(days - 1));
        try { return await _sessionRepository.GetStatsForRangeAsync(start, end); }
        catch { return Array.Empty<Data.Entities.WritingDayStatsEntity>(); }
    }

    [RelayCommand]
    private async Task OpenStreakCalendar()
    {
        // The streak is refreshed before the event is raised, so the popup reads up-to-date
        // values.
        await RefreshStreakAsync();
        StreakCalendarRequested?.Invoke(this, EventArgs.Empty);
    }

    // Raised by ViewModel when the calendar button is clicked — View shows the popup
    public event EventHandler? StreakCalendarRequested;

    #region Zoom Commands

    /// <summary>
    /// Rounding to two decimals stops floating-point drift from building up over repeated steps, so
    /// 1.2 plus a step of 0.1 stays at 1.3. The result never goes above MaxZoom.
    /// </summary>
    [RelayCommand]
    private void ZoomIn()    => ZoomLevel = Math.Min(MaxZoom, Math.Round(ZoomLevel + ZoomStep, 2));

    /// <summary>
    /// Same rounding as zooming in, kept at or above MinZoom.
    /// </summary>
    [RelayCommand]
    private void ZoomOut()   => ZoomLevel = Math.Max(MinZoom, Math.Round(ZoomLevel - ZoomStep, 2));

    [RelayCommand]
    private void ZoomReset() => ZoomLevel = AppConstants.ZoomDefaultLevel;

    /// <summary>
    /// The panel closes only when it is visible and already in outline mode. When it shows another
    /// mode, it switches to the outline instead, and the other toggles below follow the same rule.
    /// </summary>
    [RelayCommand]
    private void ToggleOutlinePanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Outline)
            SidePanel.CloseCommand.Execute(null);
        else
            SidePanel.ShowOutlineCommand.Execute(null);
    }

    #endregion

    #region Spell & Grammar Commands

    [RelayCommand]
    private void ToggleSpellCheck() => IsSpellCheckEnabled = !IsSpellCheckEnabled;

    [RelayCommand]
    private void ToggleGrammarCheck() => IsGrammarCheckEnabled = !IsGrammarCheckEnabled;

    [RelayCommand]
    private void ToggleInlineCompletion() => IsInlineCompletionEnabled = !IsInlineCompletionEnabled;

    /// <summary>
    /// Expose the active LLM service as an async stream of completion tokens
    /// for the given context.
    /// </summary>
    public async System.Collections.Generic.IAsyncEnumerable<string> GenerateInlineCompletionAsync(
        string context,
        [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken ct = default)
    {
        // With no LLM service the stream ends at once, without any tokens.
        if (ActiveLlmService is null)
            yield break;

        string prompt;
        // C# does not allow yield return inside a try that has a catch, so the prompt is built in
        // its own try block. A failure there ends the stream quietly.
        try
        {
            prompt = ActiveLlmService.BuildPrompt(LlmTask.InlineCompletion, context);
        }
        catch
        {
            yield break;
        }

        // Errors raised while streaming are not caught here and reach whoever enumerates the
        // stream.
        await foreach (var token in ActiveLlmService.GenerateStreamingAsync(prompt, ct))
        {
            // Checked for each token so the stream stops even if the service keeps producing
            // tokens after cancellation.
            if (ct.IsCancellationRequested)
                yield break;
            yield return token;
        }
    }

    [RelayCommand]
    private void GenerateSpintaxFromSelection()
    {
        // Only raises the event; the view listening to it does the work on the selection.
        GenerateSpintaxFromSelectionRequested?.Invoke(this, EventArgs.Empty);
    }

    public ISpellCheckService? SpellChecker => _spellCheckService;

    public IThesaurusService? Thesaurus => _thesaurusService;

    public void RequestAiAction(string selectedText, LlmTask task, bool isFullDocument = false)
    {
        // Sends the text and task to the side panel, which runs the AI action and shows the
        // result.
        SidePanel.RunInlineAi(selectedText, task, isFullDocument);
    }

    [RelayCommand]
    private void ToggleThesaurusPanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Thesaurus)
            SidePanel.CloseCommand.Execute(null);
        else
            SidePanel.ShowThesaurusCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleSpintaxPreviewPanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.SpintaxPreview)
            SidePanel.CloseCommand.Execute(null);
        else
            SidePanel.ShowSpintaxPreviewCommand.Execute(null);
    }

    /// <summary>
    /// The publish panel opens through an async command, so this toggle awaits it.
    /// </summary>
    [RelayCommand]
    private async Task TogglePublishPanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Publish)
            SidePanel.CloseCommand.Execute(null);
        else
            await SidePanel.ShowPublishCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void ToggleScrapePanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Scrape)
            SidePanel.CloseCommand.Execute(null);
        else
            SidePanel.ShowScrapeCommand.Execute(null);
    }

    /// <summary>
    /// Same pattern, awaiting the async templates command.
    /// </summary>
    [RelayCommand]
    private async Task ToggleTemplatesPanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Templates)
            SidePanel.CloseCommand.Execute(null);
        else
            await SidePanel.ShowTemplatesCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void ToggleEmailPanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Email)
            SidePanel.CloseCommand.Execute(null);
        else
            SidePanel.ShowEmailCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleChatPanel()
    {
        if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Chat)
            SidePanel.CloseCommand.Execute(null);
        else
            SidePanel.ShowChatCommand.Execute(null);
    }

    [RelayCommand]
    private void SpintaxifySelection()
    {
        SpintaxifySelectionRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fires when the user triggers "Spintaxify Selection".
    /// </summary>
    public event EventHandler? SpintaxifySelectionRequested;

    /// <summary>
    /// Converts text into a spun version using the local spintaxify service.
    /// The caller decides which text to pass in.
    /// </summary>
    public string BulkSpintaxify(string text)
    {
        // Runs synchronously with the local service only, never the LLM.
        return _bulkSpintaxifyService.Spintaxify(text);
    }

    /// <summary>
    /// Async variant of <see cref="BulkSpintaxify"/> that uses the configured LLM to
    /// produce a rewritten version of the input. Falls back to the local
    /// spintaxify service if no LLM service is configured or the LLM returns nothing.
    /// </summary>
    public async System.Threading.Tasks.Task<string> BulkSpintaxifyAsync(string text, System.Threading.CancellationToken ct = default)
    {
        // Copied to a local so a change to ActiveLlmService during the await cannot switch
        // services part way through.
        var llm = ActiveLlmService;
        if (llm is not null)
        {
            // The busy flag covers only the LLM path; the local fallback runs without it.
            IsSpintaxifying = true;
            try
            {
                var prompt = llm.BuildPrompt(Core.Enums.LlmTask.SpintaxGenerate, text);
                // The tokens are gathered on the thread pool and joined in order into a single
                // string.
                var result = await System.Threading.Tasks.Task.Run(async () =>
                {
                    var sb = new System.Text.StringBuilder();
                    await foreach (var tok in llm.GenerateStreamingAsync(prompt, ct))
                        sb.Append(tok);
                    return sb.ToString();
                });
                // LLMs sometimes prepend blank lines — strip leading whitespace.
                if (!string.IsNullOrWhiteSpace(result))
                    return result.TrimStart();
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns the input unchanged instead of running the local fallback.
                return text;
            }
            catch
            {
                // swallow non-cancel LLM errors and fall back to the local spintaxifier below
            }
            finally
            {
                IsSpintaxifying = false;
            }
        }
        // Reached with no LLM service, with an empty LLM result, or after an LLM error other than
        // cancellation.
        return _bulkSpintaxifyService.Spintaxify(text);
    }

    #endregion

    #region Grammar & Spell Check

    /// <summary>
    /// When grammar checking is off or no tab is selected, the cached local issues and the
    /// published issues are both cleared, and listeners get an empty list.
    /// </summary>
    private void RunGrammarCheck()
    {
        if (!IsGrammarCheckEnabled || SelectedTab is null)
        {
            _localGrammarIssues = Array.Empty<GrammarIssue>();
            GrammarIssues = Array.Empty<GrammarIssue>();
            GrammarIssuesUpdated?.Invoke(this, Array.Empty<GrammarIssue>());
            return;
        }
        var text = SelectedTab.Content ?? string.Empty;
        // The local result is cached so the later LanguageTool run can merge with it instead of
        // replacing it.
        _localGrammarIssues = _grammarService.Check(text);
        GrammarIssues = _localGrammarIssues;
        GrammarIssuesUpdated?.Invoke(this, GrammarIssues);

        // Schedule LanguageTool check to run after local rules complete (debounced)
        if (_languageToolService is not null &&
            _settingsService.Get("LanguageToolEnabled", false))
        {
            // Stop followed by Start restarts the interval, so a burst of edits leads to one
            // remote check after the last edit. The setting is read again on every run.
            _languageToolTimer.Stop();
            _languageToolTimer.Start();
        }
    }

    private async Task RunLanguageToolCheckAsync()
    {
        if (_languageToolService is null || SelectedTab is null || !IsGrammarCheckEnabled) return;
        // Cancels any request still running, so only the newest text's result is applied.
        _languageToolCts?.Cancel();
        _languageToolCts?.Dispose();
        _languageToolCts = new System.Threading.CancellationTokenSource();
        var ct = _languageToolCts.Token;

        var text = SelectedTab.Content ?? string.Empty;
        // With blank text it returns before calling the service, and the local results already
        // published stay in place.
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            var remoteIssues = await _languageToolService.CheckAsync(text, ct);
            // Checked again after the await in case a newer run cancelled this token while the
            // service still returned normally.
            if (ct.IsCancellationRequested) return;

            // Merge local issues + remote issues, avoiding duplicates by position
            var merged = MergeGrammarIssues(_localGrammarIssues, remoteIssues);
            GrammarIssues = merged;
            GrammarIssuesUpdated?.Invoke(this, GrammarIssues);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Local issues always win. A remote issue is dropped if its half-open range overlaps any local
    /// one. With a local issue at offset 10, length 5, covering [10,15), a remote issue at 14 with
    /// length 3 is dropped, while one at 15 is kept. A zero-length remote issue at 12 counts as
    /// overlapping, but one at 10 does not.
    /// </summary>
    internal static IReadOnlyList<GrammarIssue> MergeGrammarIssues(
        IReadOnlyList<GrammarIssue> local,
        IReadOnlyList<GrammarIssue> lt)
    {
        // When one side is empty, the other list is returned as it is, without copying or sorting.
        if (lt.Count == 0) return local;
        if (local.Count == 0) return lt;

        // Every remote issue is checked against every local one, so the cost grows with the
        // product of the two counts.
        var merged = new List<GrammarIssue>(local.Count + lt.Count);
        merged.AddRange(local);

        // Add LanguageTool issues that don't overlap with local issues
        foreach (var ltIssue in lt)
        {
            var overlaps = false;
            var ltStart = ltIssue.Offset;
            var ltEnd = ltIssue.Offset + ltIssue.Length;
            foreach (var localIssue in local)
            {
                var lStart = localIssue.Offset;
                var lEnd = localIssue.Offset + localIssue.Length;
                if (ltStart < lEnd && ltEnd > lStart)
                {
                    overlaps = true;
                    break;
                }
            }
            if (!overlaps) merged.Add(ltIssue);
        }

        // List.Sort is not stable, so issues that share an offset may come out in either order.
        merged.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return merged;
    }

    private void RunSpellCheck()
    {
        // No issues are reported until the spell-check service is initialized.
        if (!IsSpellCheckEnabled || !_spellCheckService.IsInitialized || SelectedTab is null)
        {
            SpellingIssues = Array.Empty<SpellingIssue>();
            SpellingIssuesUpdated?.Invoke(this, Array.Empty<SpellingIssue>());
            return;
        }

        var text = SelectedTab.Content ?? string.Empty;
        SpellingIssues = _spellCheckService.CheckText(text);
        SpellingIssuesUpdated?.Invoke(this, SpellingIssues);
    }

    #endregion

    #region Commands

    /// <summary>
    /// The source format comes from the document type: Markdown and HTML map directly, and every
    /// other type is treated as plain text.
    /// </summary>
    [RelayCommand]
    private async Task ExportAs(ExportFormat targetFormat)
    {
        if (SelectedTab is null) return;

        var sourceFormat = SelectedTab.Document.DocumentType switch
        {
            DocumentType.Markdown => ExportFormat.Markdown,
            DocumentType.HtmlCode => ExportFormat.Html,
            _ => ExportFormat.PlainText
        };

        // DOCX uses a dedicated service
        if (targetFormat == ExportFormat.Docx)
        {
            // The save dialog comes first, so cancelling it returns before any busy state is set.
            const string dlgFilter = "Word Documents (*.docx)|*.docx|All Files (*.*)|*.*";
            var defaultName = Path.GetFileNameWithoutExtension(SelectedTab.Document.FileName) + ".docx";
            var path = _fileDialogService.ShowSaveFileDialog(dlgFilter, defaultName);
            if (path is null) return;

            // The content and annotations are copied on the calling thread before the background
            // export. No annotations are passed as null.
            var contentSnapshot = SelectedTab.Content ?? string.Empty;
            var annotationSnapshot = Annotations.Count > 0 ? Annotations.ToList() : null;
            // The bibliography is loaded before the busy state is set; an empty bibliography is
            // passed to the exporter as null.
            var bibliographySnapshot = await LoadBibliographyForExportAsync();
            IsBusy = true;
            BusyStatusText = "Exporting DOCX...";
            try
            {
                // The export runs on the thread pool. Any exception is shown in an error dialog,
                // and the busy state is reset in every case.
                await Task.Run(() =>
                {
                    var docxService = new DocxExportService();
                    docxService.ExportToDocx(
                        contentSnapshot,
                        sourceFormat,
                        path,
                        annotationSnapshot,
                        bibliographySnapshot.Count > 0 ? bibliographySnapshot : null);
                });
            }
            catch (Exception ex)
            {
                _dialogService?.ShowError("DOCX export failed: " + ex.Message, "Export Error");
            }
            finally
            {
                IsBusy = false;
                BusyStatusText = string.Empty;
            }
            return;
        }

        // PDF uses a dedicated service
        if (targetFormat == ExportFormat.Pdf)
        {
            // Same flow as DOCX, except that annotations are not passed.
            const string dlgFilter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*";
            var defaultName = Path.GetFileNameWithoutExtension(SelectedTab.Document.FileName) + ".pdf";
            var path = _fileDialogService.ShowSaveFileDialog(dlgFilter, defaultName);
            if (path is null) return;

            var contentSnapshot = SelectedTab.Content ?? string.Empty;
            var bibliographySnapshot = await LoadBibliographyForExportAsync();
            IsBusy = true;
            BusyStatusText = "Exporting PDF...";
            try
            {
                await Task.Run(() =>
                {
                    var pdfService = new PdfExportService();
                    pdfService.ExportToPdf(contentSnapshot, sourceFormat, path,
                        bibliographySnapshot.Count > 0 ? bibliographySnapshot : null);
                });
            }
            catch (Exception ex)
            {
                _dialogService?.ShowError("PDF export failed: " + ex.Message, "Export Error");
            }
            finally
            {
                IsBusy = false;
                BusyStatusText = string.Empty;
            }
            return;
        }

        // RTF uses a dedicated service
        if (targetFormat == ExportFormat.Rtf)
        {
            // RTF gets only the content, with no annotations or bibliography.
            const string dlgFilter = "Rich Text Files (*.rtf)|*.rtf|All Files (*.*)|*.*";
            var defaultName = Path.GetFileNameWithoutExtension(SelectedTab.Document.FileName) + ".rtf";
            var path = _fileDialogService.ShowSaveFileDialog(dlgFilter, defaultName);
            if (path is null) return;

            var contentSnapshot = SelectedTab.Content ?? string.Empty;
            IsBusy = true;
            BusyStatusText = "Exporting RTF...";
            try
            {
                await Task.Run(() =>
                {
                    var rtfService = new RtfExportService();
                    rtfService.ExportToRtf(contentSnapshot, sourceFormat, path);
                });
            }
            catch (Exception ex)
            {
                _dialogService?.ShowError("RTF export failed: " + ex.Message, "Export Error");
            }
            finally
            {
                IsBusy = false;
                BusyStatusText = string.Empty;
            }
            return;
        }

        // The text formats are converted synchronously before the dialog is shown, and conversion
        // errors are not caught here.
        var exportService = new ExportService();
        var result = exportService.Export(SelectedTab.Content, sourceFormat, targetFormat);

        // DOCX, PDF and RTF have already returned, so only Markdown gets .md and only HTML gets
        // .html. Everything else gets .txt, giving for PlainText the filter "PlainText Files
        // (*.txt)|*.txt|All Files (*.*)|*.*".
        var ext = targetFormat switch
        {
            ExportFormat.Markdown => ".md",
            ExportFormat.Html => ".html",
            _ => ".txt"
        };

        var filter = $"{targetFormat} Files (*{ext})|*{ext}|All Files (*.*)|*.*";
        var fileName = Path.GetFileNameWithoutExtension(SelectedTab.Document.FileName) + ext;
        var savePath = _fileDialogService.ShowSaveFileDialog(filter, fileName);
        if (savePath is null) return;

        try
        {
            // Write errors are shown in a dialog instead of being passed on.
            File.WriteAllText(savePath, result);
        }
        catch (Exception ex)
        {
            _dialogService?.ShowError("Export failed: " + ex.Message, "Export Error");
        }
    }

    [RelayCommand]
    private void NewFromTemplate(DocumentTemplate template)
    {
        var doc = _documentService.CreateNew();
        doc.DocumentType = template.DocumentType;
        doc.FileName = "Untitled " + template.Name;

        var tabVm = new DocumentTabViewModel(doc);
        tabVm.Content = template.Content;
        // The template tab is marked clean after its content is set, so the title shows no unsaved
        // marker.
        tabVm.IsDirty = false;

        Tabs.Add(tabVm);
        // The session timer starts with the first tab created here if it is not already running.
        if (!_sessionTimer.IsEnabled) _sessionTimer.Start();
        // The tab is selected only after it is in Tabs, so anything that reacts to the selection
        // change finds it there.
        SelectedTab = tabVm;
    }

    #endregion

    #region Event handlers

    public void OnEditorTextChanged(string text)
    {
        // Text equal to the current content is ignored, so echoes from the view do not mark the
        // tab dirty.
        if (SelectedTab is null || SelectedTab.Content == text) return;
        SelectedTab.Content = text;
        SelectedTab.IsDirty = true;
        UpdateTitle();

        // Restarting both timers on every change means statistics and spell checks run once the
        // typing pauses.
        _statsTimer.Stop();
        _statsTimer.Start();
        _spellCheckTimer.Stop();
        _spellCheckTimer.Start();
    }

    public void OnCaretPositionChanged(int line, int column)
    {
        CaretLine   = line;
        CaretColumn = column;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The tab whose text produced the current WordCount, which is used to tell a tab switch apart
    /// from editing.
    /// </summary>
    private DocumentTabViewModel? _statsTab;

    private void UpdateStatistics()
    {
        var text = SelectedTab?.Content ?? string.Empty;

        var words = _statsService.GetWordCount(text);
        // On a tab switch, all three baselines move by the difference in word count. With a
        // 500-word tab and a session baseline of 100, the session shows 400; switching to a
        // 2000-word tab shifts the baseline to 1600, and the session still shows 400.
        if (!ReferenceEquals(_statsTab, SelectedTab))
        {
            // Switching documents is not writing: the baselines move with the word count.
            var shift = words - WordCount;
            _sessionStartWordCount += shift;
            _pomodoroPhaseStartWordCount += shift;
            _lastRecordedWordCount += shift;
            _statsTab = SelectedTab;
        }
        // Assigned only after the shift, because the shift needs the old WordCount.
        WordCount          = words;
        CharCount          = _statsService.GetCharacterCount(text);
        CharCountNoSpaces  = _statsService.GetCharacterCountNoSpaces(text);
        LineCount          = _statsService.GetLineCount(text);

        var readTime = _statsService.GetReadingTime(WordCount);
        ReadingTime  = _statsService.FormatReadingTime(readTime);

        var readability = _readabilityService.Calculate(text);
        ReadabilityLevel = readability.ReadabilityLevel;

        // Session word count from first content snapshot
        SessionWordCount = Math.Max(0, WordCount - _sessionStartWordCount);

        // Goal progress
        UpdateGoalProgress();

        // ReadabilityColor
        var fre = readability.FleschReadingEase;
        // Four bands by reading ease: 70 and above, 50 to 70, 30 to 50, and below 30. A score of
        // 65 falls in the second band.
        ReadabilityColor = fre >= 70 ? "#10B981"
                         : fre >= 50 ? "#F59E0B"
                         : fre >= 30 ? "#F97316"
                         : "#EF4444";

        var sentences = _statsService.GetSentenceCount(text);
        var paragraphs = _statsService.GetParagraphCount(text);
        var avgWordsPerSent = _statsService.GetAverageWordsPerSentence(text);

        // A multi-line summary in which averages, reading ease and grade are shown to one decimal
        // place.
        DetailedStats =
            $"Words: {WordCount}\n" +
            $"Characters: {CharCount} ({CharCountNoSpaces} no spaces)\n" +
            $"Lines: {LineCount}\n" +
            $"Sentences: {sentences}\n" +
            $"Paragraphs: {paragraphs}\n" +
            $"Avg words/sentence: {avgWordsPerSent:F1}\n" +
            $"Reading ease: {readability.FleschReadingEase:F1} ({readability.ReadabilityLevel})\n" +
            $"Grade level: {readability.FleschKincaidGrade:F1}";
    }

    private void UpdateDocumentTypeDisplay()
    {
        if (SelectedTab is null) return;
        // Types without a label of their own show "Plain Text"; with no tab selected, the previous
        // label stays.
        DocumentTypeDisplay = SelectedTab.Document.DocumentType switch
        {
            DocumentType.Markdown => "Markdown",
            DocumentType.HtmlCode => "HTML",
            DocumentType.RichText => "Rich Text",
            DocumentType.Spintax  => "Spintax",
            _                     => "Plain Text"
        };
    }

    private void UpdateEditingModeDisplay()
    {
        if (SelectedTab is null) return;
        // Any mode not listed shows "Markdown".
        EditingModeDisplay = SelectedTab.EditingMode switch
        {
            Core.Enums.EditingMode.Wysiwyg   => "WYSIWYG",
            Core.Enums.EditingMode.Markdown  => "Markdown",
            Core.Enums.EditingMode.Code      => "Code",
            _                                => "Markdown"
        };
    }

    private void UpdateTitle()
    {
        if (SelectedTab is null)
        {
            WindowTitle = "TorreTix";
            return;
        }

        var dirty = SelectedTab.IsDirty ? " *" : "";
        // For example, a modified "notes.md" gives "notes.md * — TorreTix".
        WindowTitle = $"{SelectedTab.Document.FileName}{dirty} — TorreTix";
    }

    // ── Persistent annotation helpers ───────────────────────────────────────

    private async Task LoadAnnotationsForActiveTabAsync()
    {
        // The list is cleared and listeners are told before the lookup, so old annotations
        // disappear even when there is no repository or the lookup fails.
        Annotations.Clear();
        AnnotationsUpdated?.Invoke(this, EventArgs.Empty);

        if (_annotationRepo is null || SelectedTab is null) return;

        // An unsaved document is looked up under an empty path together with its tab id.
        var path  = SelectedTab.Document.FilePath ?? string.Empty;
        var tabId = SelectedTab.TabId;
        try
        {
            var entities = await _annotationRepo.GetForDocumentAsync(path, tabId);
            if (SelectedTab?.TabId != tabId) return; // another tab was selected meanwhile
            foreach (var e in entities)
            {
                // Resolved annotations are loaded only when ShowResolvedAnnotations is on.
                if (!e.IsResolved || ShowResolvedAnnotations)
                    Annotations.Add(EntityToAnnotation(e));
            }
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);
        }
        catch { /* non-critical — annotations simply not restored */ }
    }

    /// <summary>Translates a persisted entity back to the in-memory model.</summary>
    private static EditorAnnotation EntityToAnnotation(Data.Entities.EditorAnnotationEntity e)
    {
        // The stored strings map back to types, and any unknown string becomes a Comment.
        var type = e.Type switch
        {
            "insert" => AnnotationType.Insert,
            "delete" => AnnotationType.Delete,
            _        => AnnotationType.Comment
        };
        return new EditorAnnotation(
            Id:               e.Id,
            RangeStart:       e.RangeStart,
            RangeLength:      e.RangeLength,
            Type:             type,
            Author:           e.Author,
            CommentText:      e.CommentText,
            OriginalText:     e.OriginalText,
            ReplacementText:  e.ReplacementText,
            CreatedAt:        e.CreatedAt,
            IsResolved:       e.IsResolved);
    }

    /// <summary>Translates an in-memory annotation record to the persistence entity.</summary>
    private static Data.Entities.EditorAnnotationEntity AnnotationToEntity(
        EditorAnnotation a, string documentPath, string documentTabId)
    {
        // The reverse of EntityToAnnotation, so every type other than Insert and Delete is stored
        // as "comment".
        var typeStr = a.Type switch
        {
            AnnotationType.Insert  => "insert",
            AnnotationType.Delete  => "delete",
            _                      => "comment"
        };
        // A null author or comment text becomes an empty string, while the original and
        // replacement texts are stored as they are. ModifiedAt is stamped on every conversion.
        return new Data.Entities.EditorAnnotationEntity
        {
            Id               = a.Id,
            DocumentPath     = documentPath,
            DocumentTabId    = documentTabId,
            RangeStart       = a.RangeStart,
            RangeLength      = a.RangeLength,
            Type             = typeStr,
            Author           = a.Author ?? string.Empty,
            CommentText      = a.CommentText ?? string.Empty,
            OriginalText     = a.OriginalText,
            ReplacementText  = a.ReplacementText,
            CreatedAt        = a.CreatedAt,
            ModifiedAt       = DateTime.UtcNow,
            IsResolved       = a.IsResolved
        };
    }

    /// <summary>
    /// Counts downward for annotations kept without a repository: the first returns -1, the next
    /// -2, and so on.
    /// </summary>
    private int _unsavedAnnotationId;

    /// <summary>Persists an in-memory annotation and returns the row ID (0 on no-op).</summary>
    private async Task<int> PersistAnnotationAsync(EditorAnnotation a)
    {
        // The counter is also used when a repository exists but no tab is selected.
        if (_annotationRepo is null || SelectedTab is null) return --_unsavedAnnotationId; // distinct ids without a database
        var path  = SelectedTab.Document.FilePath ?? string.Empty;
        var tabId = SelectedTab.TabId;
        var entity = AnnotationToEntity(a, path, tabId);
        // Returns whatever id the repository reports for the saved row.
        return await _annotationRepo.SaveAsync(entity);
    }

    /// <summary>
    /// Saves the tab's document under a new path and keys all its annotations by that path,
    /// resolved ones hidden from the panel included.
    /// </summary>
    private async Task SaveTabAsAsync(DocumentTabViewModel tab, string path)
    {
        // Read before saving, so the annotation lookup uses the key the annotations were stored
        // under.
        var oldPath = tab.Document.FilePath;
        await _documentService.SaveFileAsAsync(tab.Document, path);
        // Without a repository only the document is saved.
        if (_annotationRepo is null) return;
        // Each entity for the old path and tab is re-saved one by one. An error part way through
        // leaves the document saved and only some annotations moved, and the exception reaches the
        // caller.
        foreach (var entity in await _annotationRepo.GetForDocumentAsync(oldPath, tab.TabId))
        {
            entity.DocumentPath = path;
            await _annotationRepo.SaveAsync(entity);
        }
    }

    #endregion
}
