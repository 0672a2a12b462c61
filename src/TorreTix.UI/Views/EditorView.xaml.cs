/*
 * Connects two editor panes, a primary pane and an optional split secondary, to an
 * EditorViewModel. It assigns delegates that the view model and its child view models call back
 * into, and it forwards text, caret and key events from the primary pane. OnLoaded runs the Wire*
 * methods, which attach background renderers (spelling, grammar, annotations, AI marks, focus
 * mode) to the primary pane's text view and subscribe handlers; OnUnloaded detaches view-model
 * handlers, stops the debounce timers and cancels pending async requests. The flags
 * _suppressAnnotationShift, _suppressAiChangeClear and _suppressCompletionTrigger are raised
 * around edits the view makes itself, so the matching change handlers skip those edits.
 * _activeEditor follows the pane that last gained keyboard focus and is the target of toolbar,
 * clipboard and side-panel actions, while renderers, find/replace and completion work on the
 * primary pane only.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorreTix.Core.Enums;
using TorreTix.Core.Logging;
using TorreTix.Core.Models;
using TorreTix.UI.ViewModels;
using TorreTix.Editor.AiMarking;
using TorreTix.Editor.Annotations;
using TorreTix.Editor.FocusMode;
using TorreTix.Editor.Grammar;
using TorreTix.Editor.SpellCheck;
using TorreTix.UI.Views.Popups;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using TorreTix.Core.Services;
using SnippetExpansionService = TorreTix.Core.Services.SnippetExpansionService;
using TorreTix.Core.Interfaces;
using TorreTix.UI.Services;
using TorreTix.UI.Views;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System.Threading;
using TorreTix.Editor.Controls;
using TorreTix.UI.Themes;

namespace TorreTix.UI.Views;

/// <summary>
/// Represents EditorView part of the TorreTix desktop application.
/// </summary>
public partial class EditorView : UserControl
{
    /// <summary>
    /// Renderers created by the Wire* methods and attached to the primary pane's text view; the
    /// view model's issue events replace their issue lists, and the context menu asks them which
    /// issue lies under the clicked offset.
    /// </summary>
    private SpellCheckErrorMarker? _spellCheckMarker;
    private GrammarErrorMarker? _grammarMarker;
    /// <summary>
    /// Added both as a background renderer and as a line transformer in WireFocusMode; it only
    /// reacts to caret moves while its IsEnabled is set.
    /// </summary>
    private FocusModeRenderer? _focusModeRenderer;
    /// <summary>
    /// Holds the range last sent to an AI action; ReplaceSelection writes the returned text into
    /// that range and then clears it, so the range is single-use.
    /// </summary>
    private AiSelectionHighlighter? _aiSelectionHighlighter;
    /// <summary>
    /// Marks spans written by ReplaceSelection; any primary-pane edit made without
    /// _suppressAiChangeClear wipes all of these marks.
    /// </summary>
    private AiChangeMarker? _aiChangeMarker;
    private AnnotationLayer? _annotationLayer;
    private int _previousTextLength;
    /// <summary>
    /// While true, the Document.Changed handler in WireAnnotations skips forwarding edits, so
    /// whole-document rewrites are not treated as edits that shift annotations.
    /// </summary>
    private bool _suppressAnnotationShift;
    /// <summary>
    /// Raised around each write in ReplaceSelection so the TextContentChanged handler in
    /// WireAiMarking does not clear the marks for the edit that creates them.
    /// </summary>
    private bool _suppressAiChangeClear;
    /// <summary>
    /// Restarted on every caret move in the primary pane, so a thesaurus lookup only runs once the
    /// caret has rested for 300 ms.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _thesaurusDebounceTimer;
    /// <summary>
    /// Last word sent to the thesaurus; a caret rest on the same word does not trigger a second
    /// lookup.
    /// </summary>
    private string _lastLookedUpWord = string.Empty;
    /// <summary>
    /// Belongs to the spintaxify request in flight, if any; a new request cancels it, and
    /// OnUnloaded cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _spintaxifyCts;
    private System.Windows.Threading.DispatcherTimer? _spintaxPreviewDebounceTimer;

    /// <summary>
    /// Fires 600 ms after the last edit to request an inline completion; caret moves and Escape
    /// stop it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _completionDebounceTimer;
    /// <summary>
    /// Cancels the completion stream in flight; replaced each time a new completion is requested.
    /// </summary>
    private CancellationTokenSource? _completionCts;
    /// <summary>
    /// Raised while ghost text is being accepted, so the text change caused by accepting does not
    /// clear the ghost text and schedule a new completion.
    /// </summary>
    private bool _suppressCompletionTrigger;
    /// <summary>
    /// Starts as PrimaryEditor, follows keyboard focus between panes, and is reset to PrimaryEditor
    /// when the split view closes.
    /// </summary>
    private EditorHost _activeEditor;

    /// <summary>
    /// Initializes a new instance of the <see cref="EditorView"/> class.
    /// </summary>
    public EditorView()
    {
        // Must run first: the following lines read the panes declared in XAML, which exist only
        // after InitializeComponent.
        InitializeComponent();
        _activeEditor = PrimaryEditor;
        // Both panes report focus changes so that ActiveEditor follows whichever pane the user
        // last clicked or typed in.
        PrimaryEditor.IsKeyboardFocusWithinChanged += OnEditorPaneFocusChanged;
        SecondaryEditor.IsKeyboardFocusWithinChanged += OnEditorPaneFocusChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PreviewKeyDown += OnFormatShortcutKeyDown;
    }

    /// <summary>
    /// Falls back to the instance stored on Loaded when DataContext has already been cleared, which
    /// is what lets OnUnloaded still find the view model to unsubscribe from.
    /// </summary>
    private EditorViewModel? ViewModel => DataContext as EditorViewModel ?? _loadedViewModel;

    // The view model this view subscribed to on Loaded (the inherited DataContext may already be gone on
    // Unloaded), and how to drop the handlers it holds, so views rebuilt on each visit do not pile up.
    private EditorViewModel? _loadedViewModel;
    /// <summary>
    /// Each Wire* method that subscribes a lambda to a view-model event stores the matching removal
    /// here, because a lambda cannot be removed later without its delegate instance; OnUnloaded
    /// runs and clears them.
    /// </summary>
    private readonly List<Action> _unsubscribeFromViewModel = [];

    private EditorHost ActiveEditor => _activeEditor;

    /// <summary>
    /// Only gaining focus switches panes. Losing focus leaves _activeEditor unchanged, so an action
    /// issued after focus has moved elsewhere, for example to a toolbar, still targets the pane
    /// last used.
    /// </summary>
    private void OnEditorPaneFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool focused && focused && sender is EditorHost pane)
        {
            _activeEditor = pane;
        }
    }

    private void OnFormatShortcutKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control
            || e.Key is not Key.B and not Key.I)
        {
            return;
        }

        // Unlike ActiveEditor, this uses live keyboard focus, so the shortcut only acts while a
        // pane actually has focus; the secondary pane is checked first.
        EditorHost? activePane = SecondaryEditor.IsKeyboardFocusWithin
            ? SecondaryEditor
            : PrimaryEditor.IsKeyboardFocusWithin ? PrimaryEditor : null;

        // In WYSIWYG mode the key is left unhandled so the rich text box can apply its own
        // formatting.
        if (activePane is null || activePane.EditingMode == EditingMode.Wysiwyg)
        {
            return;
        }

        string marker = e.Key == Key.B ? "**" : "*";
        WrapSelection(activePane, marker, marker);
        e.Handled = true;
    }

    private void ApplyEditorPreferences()
    {
        if (ViewModel is null)
        {
            return;
        }

        EditorPreferences prefs = ViewModel.EditorPreferences;
        // The preferred family comes first, followed by fallback family names, forming a
        // comma-separated WPF family list so text still renders when the preferred font is
        // missing.
        var fontFamily = new FontFamily(prefs.FontFamily + ", Cascadia Code, Consolas, Courier New");
        // The size comes from the view model's EffectiveFontSize rather than the stored
        // preference, and both panes get identical settings even while the secondary is hidden.
        double fontSize = ViewModel.EffectiveFontSize;

        PrimaryEditor.ApplyEditorSettings(fontFamily, fontSize, prefs.ShowLineNumbers, prefs.WordWrap);
        SecondaryEditor.ApplyEditorSettings(fontFamily, fontSize, prefs.ShowLineNumbers, prefs.WordWrap);
    }

    private void OnEditorPreferencesChanged(object? sender, EventArgs e) => ApplyEditorPreferences();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Preferences are applied first, then each Wire* call attaches renderers or handlers;
        // several of these return early without a view model, so loading with no DataContext
        // leaves those features unwired.
        ApplyEditorPreferences();
        WirePrimaryEditorEvents();
        WireFindReplaceCallbacks();
        WireSidePanelCallbacks();
        WireSpellCheck();
        WireGrammarCheck();
        WireAnnotations();
        WireFocusMode();
        WireZoom();
        WireAiMarking();
        WireInlineCompletion();
        WireSnippetExpansion();
        WireWikiLinkCompletion();
        WireContextMenu();

        if (ViewModel is not null)
        {
            // Stored so OnUnloaded can still detach if DataContext is gone by then.
            _loadedViewModel = ViewModel;
            ViewModel.EditorPreferencesChanged += OnEditorPreferencesChanged;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            ViewModel.GenerateSpintaxFromSelectionRequested += OnGenerateSpintaxFromSelection;
            ViewModel.SpintaxifySelectionRequested += OnSpintaxifySelection;
            ViewModel.StreakCalendarRequested += OnStreakCalendarRequested;
            ViewModel.BibliographyManagerRequested += OnBibliographyManagerRequested;
            ViewModel.InsertCitationRequested += OnInsertCitationRequested;
            // Called by the view model to type text at the caret of the active pane; null or empty
            // text does nothing.
            ViewModel.InsertAtCaret = text =>
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
                int offset = textEditor.CaretOffset;
                textEditor.Document.Insert(offset, text);
            };
            // Deletes the single character before the caret; at offset 0 there is nothing before
            // it, so nothing happens.
            ViewModel.BackspaceAtCaret = () =>
            {
                TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
                int offset = textEditor.CaretOffset;
                if (offset > 0)
                {
                    textEditor.Document.Remove(offset - 1, 1);
                }
            };

            // Loads the selected tab into the primary pane before any pending text is inserted, so
            // the insertion lands inside that tab's text.
            SyncTabToEditor();

            // Consume pending import text (e.g. from dictation) that arrived before
            // the EditorView was loaded and the editor panel became visible.
            if (!string.IsNullOrEmpty(ViewModel.PendingInsertText))
            {
                DocumentTabViewModel? tab = ViewModel.SelectedTab;
                if (tab is not null)
                {
                    // Text is inserted at the active pane's caret and the tab is then switched to
                    // WYSIWYG. Without a selected tab the text is dropped, because
                    // PendingInsertText is reset below in both cases and cannot be replayed on a
                    // later load.
                    InsertTextAtCursor(ViewModel.PendingInsertText);
                    SetEditingMode(EditingMode.Wysiwyg);
                }

                ViewModel.PendingInsertText = null;
            }

            // Button colours are set from the current toggle states, which may have changed before
            // this view was loaded.
            UpdateSpellCheckButtonHighlight();
            UpdateGrammarCheckButtonHighlight();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Writes the primary pane's text back to the selected tab before the view goes away, so
        // the tab keeps the edits made since it was last loaded.
        if (ViewModel?.SelectedTab is not null)
        {
            ViewModel.SelectedTab.Content = PrimaryEditor.GetAvalonEditor().Text;
        }

        if (ViewModel is not null)
        {
            ViewModel.EditorPreferencesChanged -= OnEditorPreferencesChanged;
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.GenerateSpintaxFromSelectionRequested -= OnGenerateSpintaxFromSelection;
            ViewModel.SpintaxifySelectionRequested -= OnSpintaxifySelection;
            ViewModel.StreakCalendarRequested -= OnStreakCalendarRequested;
            ViewModel.BibliographyManagerRequested -= OnBibliographyManagerRequested;
            ViewModel.InsertCitationRequested -= OnInsertCitationRequested;
            // Removed directly because WireZoom subscribes the named method OnZoomChanged, not a
            // lambda stored in _unsubscribeFromViewModel.
            ViewModel.ZoomChanged -= OnZoomChanged;
        }

        _unsubscribeFromViewModel.ForEach(unsubscribe => unsubscribe());
        _unsubscribeFromViewModel.Clear();
        _loadedViewModel = null;

        // Timers are stopped so no debounced tick runs against an unloaded view; each cancellation
        // source is cancelled, disposed and set to null so in-flight requests end and a later load
        // starts with none.
        _thesaurusDebounceTimer?.Stop();
        _spintaxPreviewDebounceTimer?.Stop();
        _completionDebounceTimer?.Stop();
        _completionCts?.Cancel();
        _completionCts?.Dispose();
        _completionCts = null;
        _spintaxifyCts?.Cancel();
        _spintaxifyCts?.Dispose();
        _spintaxifyCts = null;
    }

    /// <summary>
    /// Runs a whole-document rewrite with annotation shifting muted. The previous flag value is
    /// restored instead of being cleared, so a nested call keeps the outer suppression, and the
    /// finally block restores it even when the rewrite throws.
    /// </summary>
    private void WithAnnotationShiftSuppressed(Action rewrite)
    {
        bool previous = _suppressAnnotationShift;
        _suppressAnnotationShift = true;
        try
        {
            rewrite();
        }
        finally
        {
            _suppressAnnotationShift = previous;
        }
    }

    private void OnGenerateSpintaxFromSelection(object? sender, EventArgs e) => ShowSpintaxFromSelection();

    /// <summary>
    /// Inserts at the active pane's caret; used for pending text from the view model.
    /// </summary>
    private void InsertTextAtCursor(string text)
    {
        TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
        int offset = textEditor.CaretOffset;
        textEditor.Document.Insert(offset, text);
    }

    private void WirePrimaryEditorEvents()
    {
        // Every edit in the primary pane sends its complete text to the view model; no equivalent
        // handler is registered for the secondary pane.
        PrimaryEditor.TextContentChanged += (_, _) =>
        {
            if (ViewModel is not null)
            {
                ViewModel.OnEditorTextChanged(PrimaryEditor.GetAvalonEditor().Text);
            }
        };

        // Caret line and column are reported from the primary pane only.
        PrimaryEditor.CaretPositionChanged += (_, _) =>
        {
            if (ViewModel is not null)
            {
                ViewModel.OnCaretPositionChanged(PrimaryEditor.GetCaretLine(), PrimaryEditor.GetCaretColumn());
            }
        };
    }

    private void WireFindReplaceCallbacks()
    {
        if (ViewModel is not { } vm)
        {
            return;
        }

        FindReplaceViewModel findReplace = vm.FindReplace;
        // Find and replace reads, selects and rewrites text in the primary pane regardless of
        // which pane is active.
        findReplace.GetEditorText = () => PrimaryEditor.GetAvalonEditor().GetTextEditor().Text;
        findReplace.SelectText = (offset, length) =>
        {
            TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();
            textEditor.Select(offset, length);
            // Scrolls to the line that contains the start of the match so the selection is
            // visible.
            textEditor.ScrollToLine(textEditor.Document.GetLineByOffset(offset).LineNumber);
        };
        // Replacing the whole text runs under annotation-shift suppression, so a replace-all is
        // not forwarded as one large edit that moves annotations.
        findReplace.SetEditorText = text => WithAnnotationShiftSuppressed(() => PrimaryEditor.GetAvalonEditor().GetTextEditor().Text = text);
        findReplace.FocusSearchBox = () => FindReplaceOverlay.FocusSearchInput();
    }

    private void WireSidePanelCallbacks()
    {
        if (ViewModel is not { } vm)
        {
            return;
        }

        // Delegates the side panel calls back into. Selection and word reads use ActiveEditor,
        // while whole-text reads, whole-text writes and navigation use the primary pane.
        EditorSidePanelViewModel sp = vm.SidePanel;

        sp.GetSelectedText = () => ActiveEditor.GetAvalonEditor().GetTextEditor().SelectedText;
        sp.GetWordAtCaret = GetWordAtCaret;

        // Writes side-panel or AI output into the document, choosing the target in this order: the
        // range recorded in _aiSelectionHighlighter if set, otherwise the current selection,
        // otherwise the caret. Each write is wrapped in _suppressAiChangeClear so the
        // WireAiMarking handler keeps existing marks, and AddRegion then marks the new span.
        sp.ReplaceSelection = text =>
        {
            TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();

            if (_aiSelectionHighlighter is { HasRange: true })
            {
                int aiStart = _aiSelectionHighlighter.Start;
                int aiLen = _aiSelectionHighlighter.Length;

                // The recorded range is only used while it still fits the document; a range
                // starting at 40 with length 20 in a 50-character document fails the check, and
                // the text goes to the caret instead.
                if (aiStart >= 0 && aiStart + aiLen <= textEditor.Document.TextLength)
                {
                    _suppressAiChangeClear = true;
                    textEditor.Document.Replace(aiStart, aiLen, text);
                    _suppressAiChangeClear = false;
                    _aiChangeMarker?.AddRegion(aiStart, text.Length);
                }
                else
                {
                    _suppressAiChangeClear = true;
                    textEditor.Document.Insert(textEditor.CaretOffset, text);
                    _suppressAiChangeClear = false;
                    // The marked span starts at the caret offset minus the inserted length, which
                    // expects the caret to sit just after the inserted text.
                    _aiChangeMarker?.AddRegion(textEditor.CaretOffset - text.Length, text.Length);
                }

                // The recorded range is cleared after one use, so the next replacement goes to the
                // selection or the caret.
                _aiSelectionHighlighter.Clear();
                PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
            }
            else if (textEditor.SelectionLength > 0)
            {
                int selStart = textEditor.SelectionStart;
                _suppressAiChangeClear = true;
                textEditor.Document.Replace(selStart, textEditor.SelectionLength, text);
                _suppressAiChangeClear = false;
                _aiChangeMarker?.AddRegion(selStart, text.Length);
                textEditor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
            }
            else
            {
                int offset = textEditor.CaretOffset;
                _suppressAiChangeClear = true;
                textEditor.Document.Insert(offset, text);
                _suppressAiChangeClear = false;
                _aiChangeMarker?.AddRegion(offset, text.Length);
                textEditor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
            }
        };

        sp.InsertAtCaret = text =>
        {
            TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
            int offset = textEditor.CaretOffset;
            textEditor.Document.Insert(offset, text);
        };

        // Spelling, grammar and AI marks are emptied before the text is swapped, because their
        // offsets refer to the previous text. The new text goes into the primary pane under
        // annotation-shift suppression and is also stored as the selected tab's content.
        sp.SetEditorText = text =>
        {
            _spellCheckMarker?.UpdateIssues(Array.Empty<SpellingIssue>());
            _grammarMarker?.UpdateIssues(Array.Empty<GrammarIssue>());
            _aiSelectionHighlighter?.Clear();
            _aiChangeMarker?.Clear();

            TextEditor editor = PrimaryEditor.GetAvalonEditor().GetTextEditor();
            WithAnnotationShiftSuppressed(() => editor.Text = text);
            if (ViewModel?.SelectedTab is not null)
            {
                ViewModel.SelectedTab.Content = text;
            }
        };

        sp.GetEditorText = () => PrimaryEditor.GetAvalonEditor().GetTextEditor().Text;

        sp.NavigateToOffset = offset =>
        {
            TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

            // Offsets outside 0..TextLength are ignored; TextLength itself is accepted and puts
            // the caret at the very end.
            if (offset < 0 || offset > textEditor.Document.TextLength)
            {
                return;
            }

            textEditor.CaretOffset = offset;
            DocumentLine line = textEditor.Document.GetLineByOffset(offset);
            textEditor.ScrollToLine(line.LineNumber);
        };

        _thesaurusDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        // Runs only while the panel is visible in Thesaurus mode, and only when the word under the
        // caret differs exactly (case-sensitively) from the last word looked up; moving around
        // inside the same word triggers one lookup, not one per move.
        _thesaurusDebounceTimer.Tick += (_, _) =>
        {
            _thesaurusDebounceTimer!.Stop();

            if (sp.IsVisible && sp.Mode == SidePanelMode.Thesaurus)
            {
                string word = GetWordAtCaret();

                if (!string.IsNullOrEmpty(word) && word != _lastLookedUpWord)
                {
                    _lastLookedUpWord = word;
                    sp.LookupWord(word);
                }
            }
        };

        PrimaryEditor.CaretPositionChanged += (_, _) =>
        {
            // Stop followed by Start resets the interval, so each caret move pushes the lookup
            // back another 300 ms.
            _thesaurusDebounceTimer!.Stop();
            _thesaurusDebounceTimer.Start();
        };

        // Delays re-analysis of spintax by 500 ms after the last edit while the preview panel is
        // open.
        _spintaxPreviewDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };

        _spintaxPreviewDebounceTimer.Tick += (_, _) =>
        {
            _spintaxPreviewDebounceTimer!.Stop();

            if (sp.IsVisible && sp.Mode == SidePanelMode.SpintaxPreview)
            {
                sp.RefreshSpintaxAnalysis();
            }
        };

        PrimaryEditor.TextContentChanged += (_, _) =>
        {
            // The timer is only restarted while the panel shows the spintax preview, so edits
            // schedule nothing otherwise.
            if (sp.IsVisible && sp.Mode == SidePanelMode.SpintaxPreview)
            {
                _spintaxPreviewDebounceTimer!.Stop();
                _spintaxPreviewDebounceTimer.Start();
            }
        };

        sp.PropertyChanged += (_, e) =>
        {
            // Hiding the side panel drops the recorded AI range, so a later ReplaceSelection does
            // not write into it.
            if (e.PropertyName == nameof(EditorSidePanelViewModel.IsVisible) && !sp.IsVisible)
            {
                _aiSelectionHighlighter?.Clear();
                PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
            }
        };
    }

    /// <summary>
    /// Expands outward from the caret over letters only (char.IsLetter). With "hello world" and the
    /// caret at 8, the backward scan stops at the space (start 6) and the forward scan at the end
    /// (end 11), returning "world". Digits, apostrophes and hyphens end the scan, and a caret
    /// between two non-letters yields an empty string.
    /// </summary>
    private string GetWordAtCaret()
    {
        TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
        TextDocument document = textEditor.Document;
        int caretOffset = textEditor.CaretOffset;

        if (caretOffset < 0 || caretOffset > document.TextLength)
        {
            return string.Empty;
        }

        int wordStart = caretOffset;

        while (wordStart > 0 && char.IsLetter(document.GetCharAt(wordStart - 1)))
        {
            wordStart--;
        }

        int wordEnd = caretOffset;

        while (wordEnd < document.TextLength && char.IsLetter(document.GetCharAt(wordEnd)))
        {
            wordEnd++;
        }

        return wordEnd > wordStart
            ? document.GetText(wordStart, wordEnd - wordStart)
            : string.Empty;
    }

    /// <summary>
    /// Sends the active pane's selection to BulkSpintaxifyAsync and writes the result back only if
    /// the submitted text is still in place. As an async void handler it catches its own
    /// exceptions, because no caller exists to receive them; cancellation is ignored and other
    /// errors are logged.
    /// </summary>
    private async void OnSpintaxifySelection(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
        string selectedText = textEditor.SelectedText;

        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        // Track the selection by anchors instead of raw offsets so the user is
        // free to edit elsewhere in the document while spintax generation is
        // awaiting the LLM round-trip. The anchor pair lets us verify, after
        // the network call returns, exactly where the original selection lives.
        TextDocument document = textEditor.Document;
        TextAnchor start = document.CreateAnchor(textEditor.SelectionStart);
        // The start anchor stays before text inserted at its position and the end anchor moves
        // after it, so typing at either edge widens the span; the read-back check below then sees
        // different text and skips the write.
        start.MovementType = AnchorMovementType.BeforeInsertion;
        TextAnchor end = document.CreateAnchor(textEditor.SelectionStart + textEditor.SelectionLength);
        end.MovementType = AnchorMovementType.AfterInsertion;

        var cts = new CancellationTokenSource();
        // Cancels any earlier spintaxify request before this one takes the field; the finally
        // block only clears the field while it still holds this run's source, so a newer run's
        // source is not dropped.
        _spintaxifyCts?.Cancel();
        _spintaxifyCts = cts;
        try
        {
            string spintax = await ViewModel.BulkSpintaxifyAsync(selectedText, cts.Token);

            // If the document shifted, only commit the result when the span
            // between the anchors still reads back as the text we submitted.
            // Otherwise we'd silently overwrite whatever the user typed.
            if (!start.IsDeleted
                && !end.IsDeleted
                && end.Offset >= start.Offset
                && document.GetText(start.Offset, end.Offset - start.Offset) == selectedText)
            {
                // Replaces exactly the span between the anchors, which may now sit at different
                // offsets than when the request started.
                document.Replace(start.Offset, end.Offset - start.Offset, spintax);
            }
        }
        catch (OperationCanceledException)
        {
            // Swallow — user-initiated cancel.
        }
        catch (Exception exception)
        {
            FileLogger.LogError(exception, "EditorView.OnSpintaxifySelection");
        }
        finally
        {
            if (ReferenceEquals(_spintaxifyCts, cts))
            {
                _spintaxifyCts = null;
            }

            cts.Dispose();
        }
    }

    /// <summary>
    /// Dispatches on the changed property name. Pending text is consumed only when it is non-empty
    /// and a tab is selected. Turning inline completion off clears ghost text and cancels a pending
    /// request, while turning it on schedules nothing until the next edit.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditorViewModel.SelectedTab))
        {
            SyncTabToEditor();
        }
        else if (e.PropertyName == nameof(EditorViewModel.PendingInsertText)
            && ViewModel is { PendingInsertText: { Length: > 0 } pending, SelectedTab: not null })
        {
            InsertTextAtCursor(pending);
            ViewModel.PendingInsertText = null;
        }
        else if (e.PropertyName == nameof(EditorViewModel.IsSplitView))
        {
            SyncSplitView();
        }
        else if (e.PropertyName == nameof(EditorViewModel.IsDistractionFree))
        {
            HandleDistractionFreeToggle();
        }
        else if (e.PropertyName == nameof(EditorViewModel.IsSpellCheckEnabled))
        {
            UpdateSpellCheckButtonHighlight();
        }
        else if (e.PropertyName == nameof(EditorViewModel.IsGrammarCheckEnabled))
        {
            UpdateGrammarCheckButtonHighlight();
        }
        else if (e.PropertyName == nameof(EditorViewModel.IsFocusMode))
        {
            HandleFocusModeToggle();
        }
        else if (e.PropertyName == nameof(EditorViewModel.IsInlineCompletionEnabled)
            && ViewModel is not null && !ViewModel.IsInlineCompletionEnabled)
        {
            ClearInlineCompletion();
        }
    }

    /// <summary>
    /// Saved when distraction-free mode is entered. Its default value, WindowState.Normal, is what
    /// gets restored if the mode is switched off without having been switched on in this view.
    /// </summary>
    private WindowState _preDistractionState;

    private void HandleDistractionFreeToggle()
    {
        if (ViewModel is null)
        {
            return;
        }

        // GetWindow returns null while the view is not inside a window; the state is then left
        // alone.
        Window? window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        if (ViewModel.IsDistractionFree)
        {
            _preDistractionState = window.WindowState;
            window.WindowState = WindowState.Maximized;
        }
        else
        {
            window.WindowState = _preDistractionState;
        }
    }

    /// <summary>
    /// Makes the selected tab the only one flagged IsSelected, loads its content into the primary
    /// pane under annotation-shift suppression, and applies its highlighting and mode. The
    /// secondary pane is updated only while visible, since SyncSplitView applies the same settings
    /// when it is shown. With no selected tab the primary pane is emptied.
    /// </summary>
    private void SyncTabToEditor()
    {
        DocumentTabViewModel? tab = ViewModel?.SelectedTab;
        if (tab is null)
        {
            WithAnnotationShiftSuppressed(() => PrimaryEditor.Text = string.Empty);
            return;
        }

        foreach (DocumentTabViewModel other in ViewModel!.Tabs)
        {
            other.IsSelected = false;
        }

        tab.IsSelected = true;

        WithAnnotationShiftSuppressed(() => PrimaryEditor.Text = tab.Content);
        PrimaryEditor.SyntaxHighlighting = tab.SyntaxHighlighting;
        PrimaryEditor.EditingMode = tab.EditingMode;

        if (SecondaryEditor.Visibility == Visibility.Visible)
        {
            SecondaryEditor.SyntaxHighlighting = tab.SyntaxHighlighting;
            SecondaryEditor.EditingMode = tab.EditingMode;
        }

        UpdateModeButtonHighlights(tab.EditingMode);
    }

    private void SyncSplitView()
    {
        if (ViewModel is null)
        {
            return;
        }

        if (ViewModel.IsSplitView)
        {
            // Opening the split gives the splitter a 4-pixel column and the second pane a
            // star-sized column that shares the remaining width.
            SplitterColumn.Width = new GridLength(4);
            SecondPaneColumn.Width = new GridLength(1, GridUnitType.Star);
            PaneSplitter.Visibility = Visibility.Visible;
            SecondaryEditor.Visibility = Visibility.Visible;

            // Called with the primary pane when the split opens and with null when it closes.
            SecondaryEditor.ShareDocumentWith(PrimaryEditor);

            DocumentTabViewModel? tab = ViewModel.SelectedTab;
            if (tab is not null)
            {
                SecondaryEditor.SyntaxHighlighting = tab.SyntaxHighlighting;
                SecondaryEditor.EditingMode = tab.EditingMode;
            }
        }
        else
        {
            SplitterColumn.Width = new GridLength(0);
            SecondPaneColumn.Width = new GridLength(0);
            PaneSplitter.Visibility = Visibility.Collapsed;
            SecondaryEditor.Visibility = Visibility.Collapsed;
            SecondaryEditor.ShareDocumentWith(null);
            // A hidden pane cannot be the action target, so ActiveEditor returns to the primary
            // pane.
            _activeEditor = PrimaryEditor;
        }
    }

    private void RecentFile_Click(object sender, RoutedEventArgs e)
    {
        // The clicked item is taken from e.OriginalSource and must carry a RecentFileEntry as its
        // DataContext; clicks on anything else are ignored.
        if (e.OriginalSource is MenuItem { DataContext: RecentFileEntry entry })
        {
            ViewModel?.OpenRecentFileCommand.Execute(entry.FullPath);
        }
    }

    private void Backlinks_Click(object sender, MouseButtonEventArgs e) => ViewModel?.OpenBacklinksPanelCommand.Execute(null);

    private void Tab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element
            && element.DataContext is DocumentTabViewModel tab
            && ViewModel is not null)
        {
            // The tab's DataContext is its view model; a change of SelectedTab is handled in
            // OnViewModelPropertyChanged by SyncTabToEditor.
            ViewModel.SelectedTab = tab;
        }
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element
            && element.DataContext is DocumentTabViewModel tab
            && ViewModel is not null)
        {
            ViewModel.CloseTabCommand.Execute(tab);
        }
    }

    private void ModeWysiwyg_Click(object sender, RoutedEventArgs e)
    {
        SetEditingMode(EditingMode.Wysiwyg);
    }

    private void ModeMarkdown_Click(object sender, RoutedEventArgs e)
    {
        SetEditingMode(EditingMode.Markdown);
    }

    private void ModeCode_Click(object sender, RoutedEventArgs e)
    {
        SetEditingMode(EditingMode.Code);
    }

    /// <summary>
    /// Stores the mode on the selected tab and on the primary pane, and on the secondary pane only
    /// while it is visible; without a selected tab nothing changes.
    /// </summary>
    private void SetEditingMode(EditingMode mode)
    {
        DocumentTabViewModel? tab = ViewModel?.SelectedTab;
        if (tab is null)
        {
            return;
        }

        tab.EditingMode = mode;
        PrimaryEditor.EditingMode = mode;
        PrimaryEditor.SyntaxHighlighting = tab.SyntaxHighlighting;

        if (SecondaryEditor.Visibility == Visibility.Visible)
        {
            SecondaryEditor.EditingMode = mode;
            SecondaryEditor.SyntaxHighlighting = tab.SyntaxHighlighting;
        }

        UpdateModeButtonHighlights(mode);
    }

    private void UpdateModeButtonHighlights(EditingMode mode)
    {
        // Theme brushes are looked up at call time, with fixed fallbacks when the resources are
        // missing.
        Brush accentBrush = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        Brush defaultBrush = TryFindResource("ForegroundPrimary") as Brush ?? Brushes.White;

        BtnWysiwyg.Foreground = mode == EditingMode.Wysiwyg ? accentBrush : defaultBrush;
        BtnMarkdown.Foreground = mode == EditingMode.Markdown ? accentBrush : defaultBrush;
        BtnCode.Foreground = mode == EditingMode.Code ? accentBrush : defaultBrush;

        // Refresh the status-bar mode indicator to match the active mode.
        if (ViewModel?.SelectedTab is not null)
        {
            // Any mode value not listed is displayed as "Markdown".
            ViewModel.EditingModeDisplay = mode switch
            {
                EditingMode.Wysiwyg => "WYSIWYG",
                EditingMode.Markdown => "Markdown",
                EditingMode.Code => "Code",
                _ => "Markdown"
            };
        }
    }

    /// <summary>
    /// Clipboard and undo handlers share one pattern: a tab must be selected, then ActiveEditor's
    /// rich text box is used in WYSIWYG mode and its text editor in every other mode.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().GetRichTextBox().Undo();
        }
        else
        {
            pane.GetAvalonEditor().GetTextEditor().Undo();
        }
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().GetRichTextBox().Redo();
        }
        else
        {
            pane.GetAvalonEditor().GetTextEditor().Redo();
        }
    }

    private void Cut_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().GetRichTextBox().Cut();
        }
        else
        {
            pane.GetAvalonEditor().GetTextEditor().Cut();
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().GetRichTextBox().Copy();
        }
        else
        {
            pane.GetAvalonEditor().GetTextEditor().Copy();
        }
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().GetRichTextBox().Paste();
        }
        else
        {
            pane.GetAvalonEditor().GetTextEditor().Paste();
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().GetRichTextBox().SelectAll();
        }
        else
        {
            // Selects through the EditorControl wrapper rather than the inner TextEditor used by
            // the other handlers.
            pane.GetAvalonEditor().SelectAll();
        }
    }

    private void HelpWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution lets the operating system open the address with its default handler;
            // a failure is logged, not shown to the user.
            Process.Start(new ProcessStartInfo { FileName = "https://torretix.example", UseShellExecute = true });
        }
        catch (Exception exception)
        {
            FileLogger.LogError(exception, "EditorView.HelpWebsite_Click");
        }
    }

    private void HelpAbout_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("TorreTix 2.2.0\n\nProfessional text editor by DALVEZO Studio LLC.\ntorretix.example", "About TorreTix", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// In WYSIWYG mode the rich editor applies bold; in text modes WrapSelection adds Markdown
    /// markers. Focus goes back to the pane afterwards, since clicking the button can take it away.
    /// </summary>
    private void Bold_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().ApplyBold();
        }
        else
        {
            WrapSelection(pane, "**", "**");
        }

        pane.FocusEditor();
    }

    private void Italic_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().ApplyItalic();
        }
        else
        {
            WrapSelection(pane, "*", "*");
        }

        pane.FocusEditor();
    }

    /// <summary>
    /// No Markdown markers are used for underline, so outside WYSIWYG mode this click changes
    /// nothing.
    /// </summary>
    private void Underline_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTab is null)
        {
            return;
        }

        EditorHost pane = ActiveEditor;
        if (pane.EditingMode == EditingMode.Wysiwyg)
        {
            pane.GetRichEditor().ApplyUnderline();
            pane.FocusEditor();
        }
    }

    private void Heading_Click(object sender, RoutedEventArgs e)
    {
        // Toggles a Markdown heading prefix on the caret's line.
        InsertAtLineStart("## ");
    }

    private void BulletList_Click(object sender, RoutedEventArgs e)
    {
        InsertAtLineStart("- ");
    }

    private void CodeBlock_Click(object sender, RoutedEventArgs e)
    {
        DocumentTabViewModel? tab = ViewModel?.SelectedTab;
        if (tab is null)
        {
            return;
        }

        // Fences are written into the text editor, so a WYSIWYG tab is switched to Markdown first.
        if (tab.EditingMode == EditingMode.Wysiwyg)
        {
            SetEditingMode(EditingMode.Markdown);
        }

        EditorHost pane = ActiveEditor;
        TextEditor textEditor = pane.GetAvalonEditor().GetTextEditor();

        if (string.IsNullOrEmpty(textEditor.SelectedText))
        {
            // The inserted text is 8 characters: three backticks, two newlines and three
            // backticks. Inserted at offset p, with the caret after it at p+8, stepping back 4
            // puts the caret at p+4, on the empty line between the fences.
            textEditor.Document.Insert(textEditor.CaretOffset, "```\n\n```");
            textEditor.CaretOffset -= 4;
        }
        else
        {
            WrapSelection(pane, "```\n", "\n```");
        }
    }

    /// <summary>
    /// Wraps the selection in before and after. Without a selection it inserts the empty pair and
    /// steps the caret back by after.Length: with "**" at caret 10, "****" is inserted and the
    /// caret moves from 14 to 12, between the markers. It always edits the pane's text editor,
    /// whatever the pane's mode.
    /// </summary>
    private static void WrapSelection(EditorHost pane, string before, string after)
    {
        TextEditor textEditor = pane.GetAvalonEditor().GetTextEditor();
        string selected = textEditor.SelectedText;
        string wrapped = before + selected + after;

        if (textEditor.SelectionLength > 0)
        {
            textEditor.Document.Replace(textEditor.SelectionStart, textEditor.SelectionLength, wrapped);
        }
        else
        {
            textEditor.Document.Insert(textEditor.CaretOffset, before + after);
            textEditor.CaretOffset -= after.Length;
        }
    }

    /// <summary>
    /// Toggles a prefix at the start of the caret's line: if the line already begins with exactly
    /// that prefix it is removed, otherwise it is inserted. With "- ", "- item" becomes "item" and
    /// "item" becomes "- item".
    /// </summary>
    private void InsertAtLineStart(string prefix)
    {
        DocumentTabViewModel? tab = ViewModel?.SelectedTab;
        if (tab is null)
        {
            return;
        }

        if (tab.EditingMode == EditingMode.Wysiwyg)
        {
            SetEditingMode(EditingMode.Markdown);
        }

        EditorHost pane = ActiveEditor;
        TextEditor textEditor = pane.GetAvalonEditor().GetTextEditor();
        var line = textEditor.Document.GetLineByOffset(textEditor.CaretOffset);
        string currentLine = textEditor.Document.GetText(line.Offset, line.Length);

        if (currentLine.StartsWith(prefix))
        {
            textEditor.Document.Remove(line.Offset, prefix.Length);
        }
        else
        {
            textEditor.Document.Insert(line.Offset, prefix);
        }
    }

    private void ExportText_Click(object sender, RoutedEventArgs e)
    {
        EditorViewModel? vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        // Each export handler passes a single ExportFormat value to the same command.
        vm.ExportAsCommand.Execute(ExportFormat.PlainText);
    }

    private void ExportMarkdown_Click(object sender, RoutedEventArgs e)
    {
        EditorViewModel? vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        vm.ExportAsCommand.Execute(ExportFormat.Markdown);
    }

    private void ExportHtml_Click(object sender, RoutedEventArgs e)
    {
        EditorViewModel? vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        vm.ExportAsCommand.Execute(ExportFormat.Html);
    }

    private void ExportDocx_Click(object sender, RoutedEventArgs e)
    {
        EditorViewModel? vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        vm.ExportAsCommand.Execute(ExportFormat.Docx);
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        EditorViewModel? vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        vm.ExportAsCommand.Execute(ExportFormat.Pdf);
    }

    private void ExportRtf_Click(object sender, RoutedEventArgs e)
    {
        EditorViewModel? vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        vm.ExportAsCommand.Execute(ExportFormat.Rtf);
    }

    private void WireSpellCheck()
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

        // The spelling renderer is attached to the primary pane only; the secondary pane shows no
        // spelling marks.
        _spellCheckMarker = new SpellCheckErrorMarker();
        textEditor.TextArea.TextView.BackgroundRenderers.Add(_spellCheckMarker);

        EditorViewModel vm = ViewModel;
        // Each update replaces the whole issue list and forces a redraw. The handler is kept in a
        // local so the same delegate instance can be removed later through
        // _unsubscribeFromViewModel.
        EventHandler<IReadOnlyList<SpellingIssue>> onSpellingIssues = (_, issues) =>
        {
            _spellCheckMarker.UpdateIssues(issues);
            textEditor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
        };
        vm.SpellingIssuesUpdated += onSpellingIssues;
        _unsubscribeFromViewModel.Add(() => vm.SpellingIssuesUpdated -= onSpellingIssues);
    }

    private void WireGrammarCheck()
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

        _grammarMarker = new GrammarErrorMarker();
        textEditor.TextArea.TextView.BackgroundRenderers.Add(_grammarMarker);

        EditorViewModel vm = ViewModel;
        // Works the same way as the spelling handler: each update replaces the grammar issue list
        // and forces a redraw.
        EventHandler<IReadOnlyList<GrammarIssue>> onGrammarIssues = (_, issues) =>
        {
            _grammarMarker.UpdateIssues(issues);
            textEditor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
        };
        vm.GrammarIssuesUpdated += onGrammarIssues;
        _unsubscribeFromViewModel.Add(() => vm.GrammarIssuesUpdated -= onGrammarIssues);
    }

    private void WireAiMarking()
    {
        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

        // One renderer shows the range sent to an AI action, the other the spans that AI output
        // was written into.
        _aiSelectionHighlighter = new AiSelectionHighlighter();
        textEditor.TextArea.TextView.BackgroundRenderers.Add(_aiSelectionHighlighter);

        _aiChangeMarker = new AiChangeMarker();
        textEditor.TextArea.TextView.BackgroundRenderers.Add(_aiChangeMarker);

        // Any primary-pane edit not flagged by _suppressAiChangeClear removes all change marks, so
        // the marks disappear as soon as the user edits.
        PrimaryEditor.TextContentChanged += (_, _) =>
        {
            if (_suppressAiChangeClear)
            {
                return;
            }

            if (_aiChangeMarker is { HasRegions: true })
            {
                _aiChangeMarker.Clear();
                textEditor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
            }
        };
    }

    private void WireAnnotations()
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

        // The layer is built over the primary pane's document and draws the annotations the view
        // model sends.
        _annotationLayer = new AnnotationLayer(textEditor.Document);
        textEditor.TextArea.TextView.BackgroundRenderers.Add(_annotationLayer);

        SidePanelHost.AnnotationsPanelDataContext = ViewModel.AnnotationsPanel;
        SidePanelHost.BacklinksPanelDataContext = ViewModel;

        EditorViewModel vm = ViewModel;
        EventHandler onAnnotationsUpdated = (_, _) =>
        {
            if (_annotationLayer is null)
            {
                return;
            }

            _annotationLayer.UpdateAnnotations(vm.Annotations);
            textEditor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
        };
        vm.AnnotationsUpdated += onAnnotationsUpdated;
        _unsubscribeFromViewModel.Add(() => vm.AnnotationsUpdated -= onAnnotationsUpdated);

        // Selects, reveals and focuses an annotation's span, but ignores spans that no longer fit
        // the document, such as offset 90 with length 20 in a 100-character document.
        EventHandler<(int start, int length)> onJumpToAnnotation = (_, args) =>
        {
            (int offset, int length) = args;
            TextDocument document = textEditor.Document;

            if (offset < 0 || offset + length > document.TextLength)
            {
                return;
            }

            textEditor.Select(offset, length);
            textEditor.ScrollToLine(document.GetLineByOffset(offset).LineNumber);
            textEditor.Focus();
        };
        vm.JumpToAnnotationRequested += onJumpToAnnotation;
        _unsubscribeFromViewModel.Add(() => vm.JumpToAnnotationRequested -= onJumpToAnnotation);

        // Lets the view model read the start, length and text of the active pane's selection when
        // it creates an annotation.
        ViewModel.GetSelectionBounds = () =>
        {
            TextEditor editor = ActiveEditor.GetAvalonEditor().GetTextEditor();
            return (editor.SelectionStart, editor.SelectionLength, editor.SelectedText);
        };

        ViewModel.PromptForCommentText = PromptForAnnotationComment;

        textEditor.Document.Changed += (_, e) =>
        {
            // The suppressed branch is for mutations *we initiate* while
            // rewriting the document (Find & Replace, import, tab switch).
            if (_suppressAnnotationShift)
            {
                return;
            }

            if (ViewModel is null)
            {
                return;
            }

            // Forwards offset, inserted length and removed length: typing "abc" at offset 10 gives
            // (10, 3, 0), and deleting 5 characters at 20 gives (20, 0, 5). The returned task is
            // not awaited.
            ViewModel.OnTextChangedAdjustAnnotationsAsync(e.Offset, e.InsertionLength, e.RemovalLength);
        };

        _previousTextLength = textEditor.Document.TextLength;
    }

    /// <summary>
    /// Builds a small modal dialog in code. Returns the typed text after OK, and null after Cancel,
    /// after closing the window, or when the text is empty or whitespace.
    /// </summary>
    private string? PromptForAnnotationComment()
    {
        var window = new Window
        {
            Title = "Add Comment",
            Width = 380,
            Height = 180,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };

        var root = new Grid { Margin = new Thickness(12) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // IsDefault and IsCancel make these the dialog's default and cancel buttons, so Escape
        // acts as Cancel.
        var okButton = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", Width = 70, IsCancel = true };

        buttonRow.Children.Add(okButton);
        buttonRow.Children.Add(cancelButton);

        Grid.SetRow(box, 0);
        Grid.SetRow(buttonRow, 1);
        root.Children.Add(box);
        root.Children.Add(buttonRow);

        window.Content = root;

        string? result = null;
        okButton.Click += (_, _) =>
        {
            result = box.Text;
            window.DialogResult = true;
        };
        cancelButton.Click += (_, _) => window.DialogResult = false;

        // Focus is set once the box has loaded, because the dialog is not yet shown at this point.
        box.Loaded += (_, _) => box.Focus();

        // ShowDialog blocks until a button sets DialogResult or the window is closed.
        return window.ShowDialog() == true && !string.IsNullOrWhiteSpace(result) ? result : null;
    }

    private void WireContextMenu()
    {
        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();
        textEditor.TextArea.MouseRightButtonDown += EditorArea_MouseRightButtonDown;

        // Disable RichTextBox's default WPF ContextMenu so only our own menu
        // appears on right-click inside the WYSIWYG pane.
        RichTextBox richTextBox = PrimaryEditor.GetRichEditor().GetRichTextBox();
        // Removing the built-in menu leaves only the handler below to react to right-clicks in the
        // rich text box.
        richTextBox.ContextMenu = null;
        richTextBox.MouseRightButtonDown += RichEditor_MouseRightButtonDown;
    }

    /// <summary>
    /// Builds a new context menu for each right-click on the primary text editor and marks the
    /// event handled so no other menu opens.
    /// </summary>
    private void EditorArea_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

        // No position exists for a point outside the text, for example below the last line; in
        // that case no menu opens.
        TextViewPosition? position = textEditor.GetPositionFromPoint(e.GetPosition(textEditor));
        if (position is null)
        {
            return;
        }

        int offset = textEditor.Document.GetOffset(position.Value.Location);

        SpellingIssue? spellIssue = _spellCheckMarker?.GetIssueAtOffset(offset);
        // Spelling takes precedence: grammar entries only appear when no spelling issue covers the
        // clicked offset.
        GrammarIssue? grammarIssue = _grammarMarker?.GetIssueAtOffset(offset);

        var contextMenu = new ContextMenu();

        if (spellIssue is not null)
        {
            foreach (string suggestion in spellIssue.Suggestions)
            {
                // Copies made per iteration so each click closure keeps its own suggestion and
                // issue.
                string capturedSuggestion = suggestion;
                SpellingIssue capturedIssue = spellIssue;

                var item = new MenuItem
                {
                    Header = suggestion,
                    FontWeight = FontWeights.Bold
                };

                item.Click += (_, _) =>
                {
                    // Replaces the span recorded in the issue, using its stored offset and length
                    // as they are.
                    textEditor.Document.Replace(capturedIssue.Offset, capturedIssue.Length, capturedSuggestion);
                };

                contextMenu.Items.Add(item);
            }

            if (spellIssue.Suggestions.Count == 0)
            {
                contextMenu.Items.Add(new MenuItem { Header = "No suggestions", IsEnabled = false });
            }

            contextMenu.Items.Add(new Separator());

            var addToDict = new MenuItem { Header = "Add to Dictionary" };
            string capturedWord = spellIssue.Word;

            addToDict.Click += (_, _) =>
            {
                // After changing the dictionary, the spell-check toggle runs twice, so its enabled
                // state ends where it started while the view model sees it go off and on again.
                ViewModel!.SpellChecker.AddToPersonalDictionary(capturedWord);
                ViewModel.ToggleSpellCheckCommand.Execute(null);
                ViewModel.ToggleSpellCheckCommand.Execute(null);
            };

            contextMenu.Items.Add(addToDict);

            var ignoreAll = new MenuItem { Header = "Ignore All" };
            string capturedIgnoreWord = spellIssue.Word;

            ignoreAll.Click += (_, _) =>
            {
                ViewModel!.SpellChecker.IgnoreWord(capturedIgnoreWord);
                ViewModel.ToggleSpellCheckCommand.Execute(null);
                ViewModel.ToggleSpellCheckCommand.Execute(null);
            };

            contextMenu.Items.Add(ignoreAll);
            contextMenu.Items.Add(new Separator());
        }
        else if (grammarIssue is not null)
        {
            var header = new MenuItem
            {
                Header = grammarIssue.Message,
                IsEnabled = false
            };

            contextMenu.Items.Add(header);

            if (grammarIssue.Suggestion is not null)
            {
                contextMenu.Items.Add(new Separator());

                string capturedSuggestion = grammarIssue.Suggestion;
                GrammarIssue capturedGrammar = grammarIssue;

                var fixItem = new MenuItem
                {
                    Header = $"Replace with \"{capturedSuggestion}\"",
                    FontWeight = FontWeights.Bold
                };

                fixItem.Click += (_, _) =>
                {
                    // Replaces the grammar issue's recorded span with its single suggestion.
                    textEditor.Document.Replace(capturedGrammar.Offset, capturedGrammar.Length, capturedGrammar.Suggestion!);
                };

                contextMenu.Items.Add(fixItem);
            }

            contextMenu.Items.Add(new Separator());
        }

        var cutItem = new MenuItem { Header = "Cut", InputGestureText = "Ctrl+X" };
        // The clipboard items reuse the toolbar handlers, which act on ActiveEditor rather than on
        // the clicked pane.
        cutItem.Click += Cut_Click;
        contextMenu.Items.Add(cutItem);

        var copyItem = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
        copyItem.Click += Copy_Click;
        contextMenu.Items.Add(copyItem);

        var pasteItem = new MenuItem { Header = "Paste", InputGestureText = "Ctrl+V" };
        pasteItem.Click += Paste_Click;
        contextMenu.Items.Add(pasteItem);

        contextMenu.Items.Add(new Separator());

        // With a selection, the menu offers spintax, thesaurus, AI actions on the selection and
        // the Hub panels; without one, it offers a word lookup, whole-document AI actions and the
        // same Hub panels.
        if (textEditor.SelectionLength > 0)
        {
            var genSpintaxItem = new MenuItem { Header = "Generate Spintax", InputGestureText = "Ctrl+Shift+G" };
            genSpintaxItem.Click += (_, _) => ShowSpintaxFromSelection();
            contextMenu.Items.Add(genSpintaxItem);

            var spintaxifyItem = new MenuItem { Header = "Spintaxify Selection" };
            spintaxifyItem.Click += (_, _) => ViewModel?.SpintaxifySelectionCommand.Execute(null);
            contextMenu.Items.Add(spintaxifyItem);

            var thesaurusSelItem = new MenuItem { Header = "Look Up in Thesaurus", InputGestureText = "Ctrl+Shift+T" };
            thesaurusSelItem.Click += (_, _) =>
            {
                // The trimmed selection is looked up as it is, even if it spans several words.
                var selWord = textEditor.SelectedText?.Trim();
                if (!string.IsNullOrEmpty(selWord))
                {
                    ViewModel?.SidePanel.ShowThesaurusCommand.Execute(null);
                    ViewModel?.SidePanel.LookupWord(selWord);
                }
            };
            contextMenu.Items.Add(thesaurusSelItem);

            contextMenu.Items.Add(new Separator());

            // Bounds and text are captured when the menu opens, so an AI item uses what was
            // selected at that moment even if the selection changes before the click.
            int capturedStart = textEditor.SelectionStart;
            int capturedLen = textEditor.SelectionLength;
            string selectedForAi = textEditor.SelectedText;

            var aiMenu = new MenuItem { Header = "AI" };
            AddAiMenuItem(aiMenu, "Rewrite", LlmTask.Rewrite, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Expand", LlmTask.Expand, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Summarize", LlmTask.Summarize, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Grammar Fix", LlmTask.GrammarFix, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Tone Adjust", LlmTask.ToneAdjust, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Listicle", LlmTask.Listicle, selectedForAi, capturedStart, capturedLen);
            aiMenu.Items.Add(new Separator());
            AddAiMenuItem(aiMenu, "Translate", LlmTask.Translate, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Generate Spintax (AI)", LlmTask.SpintaxGenerate, selectedForAi, capturedStart, capturedLen);
            aiMenu.Items.Add(new Separator());
            AddAiMenuItem(aiMenu, "Email Subject Lines", LlmTask.EmailSubjectLine, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Email Body", LlmTask.EmailBody, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Resume Optimize", LlmTask.ResumeOptimize, selectedForAi, capturedStart, capturedLen);
            aiMenu.Items.Add(new Separator());
            AddAiMenuItem(aiMenu, "WordPress Post", LlmTask.WordPressPost, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "WordPress SEO", LlmTask.WordPressSeo, selectedForAi, capturedStart, capturedLen);
            AddAiMenuItem(aiMenu, "Article Summarize", LlmTask.ArticleSummarize, selectedForAi, capturedStart, capturedLen);
            contextMenu.Items.Add(aiMenu);

            contextMenu.Items.Add(new Separator());

            var hubMenu = new MenuItem { Header = "Hub" };

            var quickScrapeItem = new MenuItem { Header = "Quick Scrape URL..." };
            quickScrapeItem.Click += (_, _) => ViewModel?.ToggleScrapePanelCommand.Execute(null);
            hubMenu.Items.Add(quickScrapeItem);

            var publishWpItem = new MenuItem { Header = "Publish to WordPress..." };
            publishWpItem.Click += (_, _) => ViewModel?.TogglePublishPanelCommand.Execute(null);
            hubMenu.Items.Add(publishWpItem);

            var insertTemplateItem = new MenuItem { Header = "Insert Template..." };
            insertTemplateItem.Click += (_, _) => ViewModel?.ToggleTemplatesPanelCommand.Execute(null);
            hubMenu.Items.Add(insertTemplateItem);

            var emailComposeItem = new MenuItem { Header = "Email Quick Compose..." };
            emailComposeItem.Click += (_, _) => ViewModel?.ToggleEmailPanelCommand.Execute(null);
            hubMenu.Items.Add(emailComposeItem);

            var spintaxPreviewItem = new MenuItem { Header = "Spintax Preview..." };
            spintaxPreviewItem.Click += (_, _) => ViewModel?.ToggleSpintaxPreviewPanelCommand.Execute(null);
            hubMenu.Items.Add(spintaxPreviewItem);

            var chatItem = new MenuItem { Header = "AI Chat..." };
            chatItem.Click += (_, _) => ViewModel?.ToggleChatPanelCommand.Execute(null);
            hubMenu.Items.Add(chatItem);

            contextMenu.Items.Add(hubMenu);
        }
        else
        {
            // Uses the word at ActiveEditor's caret, which is not necessarily the point that was
            // clicked.
            string wordAtCaret = GetWordAtCaret();
            if (!string.IsNullOrEmpty(wordAtCaret))
            {
                var thesaurusItem = new MenuItem { Header = $"Look Up \"{wordAtCaret}\"", InputGestureText = "Ctrl+Shift+T" };
                thesaurusItem.Click += (_, _) =>
                {
                    ViewModel?.SidePanel.ShowThesaurusCommand.Execute(null);
                    ViewModel?.SidePanel.LookupWord(wordAtCaret);
                };
                contextMenu.Items.Add(thesaurusItem);
            }

            // Captured when the menu opens, so a whole-document action sends the text as it was at
            // that moment.
            string fullText = textEditor.Text;
            var aiMenu = new MenuItem { Header = "AI" };
            AddAiFullDocMenuItem(aiMenu, "Summarize", LlmTask.Summarize, fullText);
            AddAiFullDocMenuItem(aiMenu, "Grammar Fix", LlmTask.GrammarFix, fullText);
            AddAiFullDocMenuItem(aiMenu, "Translate", LlmTask.Translate, fullText);
            AddAiFullDocMenuItem(aiMenu, "Tone Adjust", LlmTask.ToneAdjust, fullText);
            AddAiFullDocMenuItem(aiMenu, "Article Summarize", LlmTask.ArticleSummarize, fullText);

            aiMenu.Items.Add(new Separator());
            // Selection-only actions are shown disabled so the user can see they need a selection.
            foreach (string label in new[] { "Rewrite", "Expand", "Listicle", "Email", "WordPress" })
            {
                aiMenu.Items.Add(new MenuItem { Header = $"{label} (select text first)", IsEnabled = false });
            }

            contextMenu.Items.Add(aiMenu);

            contextMenu.Items.Add(new Separator());

            var hubMenu = new MenuItem { Header = "Hub" };

            var quickScrapeItem = new MenuItem { Header = "Quick Scrape URL..." };
            quickScrapeItem.Click += (_, _) => ViewModel?.ToggleScrapePanelCommand.Execute(null);
            hubMenu.Items.Add(quickScrapeItem);

            var publishWpItem = new MenuItem { Header = "Publish to WordPress..." };
            publishWpItem.Click += (_, _) => ViewModel?.TogglePublishPanelCommand.Execute(null);
            hubMenu.Items.Add(publishWpItem);

            var insertTemplateItem = new MenuItem { Header = "Insert Template..." };
            insertTemplateItem.Click += (_, _) => ViewModel?.ToggleTemplatesPanelCommand.Execute(null);
            hubMenu.Items.Add(insertTemplateItem);

            var emailComposeItem = new MenuItem { Header = "Email Quick Compose..." };
            emailComposeItem.Click += (_, _) => ViewModel?.ToggleEmailPanelCommand.Execute(null);
            hubMenu.Items.Add(emailComposeItem);

            var spintaxPreviewItem = new MenuItem { Header = "Spintax Preview..." };
            spintaxPreviewItem.Click += (_, _) => ViewModel?.ToggleSpintaxPreviewPanelCommand.Execute(null);
            hubMenu.Items.Add(spintaxPreviewItem);

            var chatItem = new MenuItem { Header = "AI Chat..." };
            chatItem.Click += (_, _) => ViewModel?.ToggleChatPanelCommand.Execute(null);
            hubMenu.Items.Add(chatItem);

            contextMenu.Items.Add(hubMenu);
        }

        contextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Menu for the WYSIWYG pane: clipboard items plus AI actions on the rich-text selection, or on
    /// the whole document when nothing is selected. No range is recorded in _aiSelectionHighlighter
    /// for these items.
    /// </summary>
    private void RichEditor_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        RichTextBox richTextBox = PrimaryEditor.GetRichEditor().GetRichTextBox();

        var contextMenu = new ContextMenu();

        var cutItem = new MenuItem { Header = "Cut", InputGestureText = "Ctrl+X" };
        cutItem.Click += Cut_Click;
        contextMenu.Items.Add(cutItem);

        var copyItem = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
        copyItem.Click += Copy_Click;
        contextMenu.Items.Add(copyItem);

        var pasteItem = new MenuItem { Header = "Paste", InputGestureText = "Ctrl+V" };
        pasteItem.Click += Paste_Click;
        contextMenu.Items.Add(pasteItem);

        contextMenu.Items.Add(new Separator());

        var aiMenu = new MenuItem { Header = "AI" };

        string? selectedText = richTextBox.Selection.Text;
        // A selection made only of whitespace counts as no selection.
        if (!string.IsNullOrEmpty(selectedText?.Trim()))
        {
            string capturedText = selectedText;
            AddAiRtfMenuItem(aiMenu, "Rewrite", LlmTask.Rewrite, capturedText);
            AddAiRtfMenuItem(aiMenu, "Expand", LlmTask.Expand, capturedText);
            AddAiRtfMenuItem(aiMenu, "Summarize", LlmTask.Summarize, capturedText);
            AddAiRtfMenuItem(aiMenu, "Grammar Fix", LlmTask.GrammarFix, capturedText);
            AddAiRtfMenuItem(aiMenu, "Tone Adjust", LlmTask.ToneAdjust, capturedText);
            AddAiRtfMenuItem(aiMenu, "Listicle", LlmTask.Listicle, capturedText);
            aiMenu.Items.Add(new Separator());
            AddAiRtfMenuItem(aiMenu, "Translate", LlmTask.Translate, capturedText);
            aiMenu.Items.Add(new Separator());
            AddAiRtfMenuItem(aiMenu, "Email Subject Lines", LlmTask.EmailSubjectLine, capturedText);
            AddAiRtfMenuItem(aiMenu, "Email Body", LlmTask.EmailBody, capturedText);
            AddAiRtfMenuItem(aiMenu, "Resume Optimize", LlmTask.ResumeOptimize, capturedText);
            aiMenu.Items.Add(new Separator());
            AddAiRtfMenuItem(aiMenu, "WordPress Post", LlmTask.WordPressPost, capturedText);
            AddAiRtfMenuItem(aiMenu, "WordPress SEO", LlmTask.WordPressSeo, capturedText);
            AddAiRtfMenuItem(aiMenu, "Article Summarize", LlmTask.ArticleSummarize, capturedText);
        }
        else
        {
            // The whole-document text comes from the primary pane's text editor, not from the rich
            // text box.
            string fullText = PrimaryEditor.GetAvalonEditor().Text;
            AddAiFullDocMenuItem(aiMenu, "Summarize", LlmTask.Summarize, fullText);
            AddAiFullDocMenuItem(aiMenu, "Grammar Fix", LlmTask.GrammarFix, fullText);
            AddAiFullDocMenuItem(aiMenu, "Translate", LlmTask.Translate, fullText);
            AddAiFullDocMenuItem(aiMenu, "Tone Adjust", LlmTask.ToneAdjust, fullText);
            AddAiFullDocMenuItem(aiMenu, "Article Summarize", LlmTask.ArticleSummarize, fullText);

            aiMenu.Items.Add(new Separator());
            foreach (string label in new[] { "Rewrite", "Expand", "Listicle", "Email", "WordPress" })
            {
                aiMenu.Items.Add(new MenuItem { Header = $"{label} (select text first)", IsEnabled = false });
            }
        }

        contextMenu.Items.Add(aiMenu);

        contextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// On click, the captured range is recorded in the AI highlighter and redrawn, so
    /// ReplaceSelection can later write the result into exactly that span; the request itself is
    /// sent as a selection action.
    /// </summary>
    private void AddAiMenuItem(MenuItem aiMenu, string label, LlmTask task, string selectedText, int selectionStart, int selectionLength)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) =>
        {
            if (_aiSelectionHighlighter is not null)
            {
                _aiSelectionHighlighter.SetRange(selectionStart, selectionLength);
                PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
            }

            ViewModel?.RequestAiAction(selectedText, task, false);
        };
        aiMenu.Items.Add(item);
    }

    private void AddAiFullDocMenuItem(MenuItem aiMenu, string label, LlmTask task, string fullText)
    {
        // Whole-document items get a " (full document)" suffix, send the full text and record no
        // highlight range.
        var item = new MenuItem { Header = label + " (full document)" };
        item.Click += (_, _) => ViewModel?.RequestAiAction(fullText, task, true);
        aiMenu.Items.Add(item);
    }

    private void AddAiRtfMenuItem(MenuItem aiMenu, string label, LlmTask task, string selectedText)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => ViewModel?.RequestAiAction(selectedText, task, false);
        aiMenu.Items.Add(item);
    }

    /// <summary>
    /// Opens a popup at the mouse for the trimmed selection. When the popup closes after being
    /// accepted with generated text, that text replaces the selection span captured when the popup
    /// opened.
    /// </summary>
    private void ShowSpintaxFromSelection()
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
        string? selectedText = textEditor.SelectedText?.Trim();

        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse
        };

        // Captured now, because the selection can change while the popup is open.
        int selectionStart = textEditor.SelectionStart, selectionLength = textEditor.SelectionLength;
        var content = new TorreTix.UI.Views.Popups.SpintaxFromSelectionPopup(selectedText, ViewModel.Thesaurus);
        popup.Child = content;
        popup.IsOpen = true;

        popup.Closed += (_, _) =>
        {
            if (content.Accepted && content.GeneratedSpintax is not null)
            {
                textEditor.Document.Replace(selectionStart, selectionLength, content.GeneratedSpintax);
            }
        };
    }

    private void StreakIndicator_Click(object sender, MouseButtonEventArgs e)
    {
        EditorViewModel? vm = ViewModel;

        if (vm is not null)
        {
            vm.OpenStreakCalendarCommand.Execute(null);
        }

        e.Handled = true;
    }

    private async void OnStreakCalendarRequested(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Loads stats for as many days as the popup shows before building it; StaysOpen set to
        // false closes the popup when the user clicks elsewhere.
        IReadOnlyList<TorreTix.Data.Entities.WritingDayStatsEntity> allStats = await ViewModel.GetCalendarStatsAsync(StreakCalendarPopup.DaysShown);

        var popup = new StreakCalendarPopup(
            ViewModel.CurrentStreak,
            ViewModel.LongestStreak,
            ViewModel.TodayWordsWritten,
            allStats,
            ViewModel.GoalWordCount);

        var popupWindow = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            Child = popup
        };

        popupWindow.IsOpen = true;
    }

    private void OnBibliographyManagerRequested(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // The view model may not supply a manager, in which case nothing opens.
        BibliographyManagerViewModel? managerVm = ViewModel.CreateBibliographyManagerViewModel();
        if (managerVm is null)
        {
            return;
        }

        var popup = new BibliographyManagerPopup(managerVm);
        var host = new Window
        {
            Title = "Bibliography Manager",
            Content = popup,
            Width = 820,
            Height = 580,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.CanResize
        };

        // Picking an entry closes the modal window and inserts its cite key at the caret; an entry
        // with a blank key closes the window without inserting anything.
        managerVm.EntryInsertRequested += (_, entry) =>
        {
            host.Close();
            if (string.IsNullOrWhiteSpace(entry.CiteKey))
            {
                return;
            }

            InsertCitationAtCaret(entry.CiteKey);
        };

        host.ShowDialog();
    }

    /// <summary>
    /// Opens the bibliography manager as a citation-insert picker. Choosing
    /// an entry inserts <c>[@citeKey]</c> at the editor caret. Falls back to the
    /// regular manager when the bibliography is empty, since there is
    /// nothing to cite yet.
    /// </summary>
    private async void OnInsertCitationRequested(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        BibliographyManagerViewModel? managerVm = ViewModel.CreateBibliographyManagerViewModel();
        if (managerVm is null)
        {
            return;
        }

        // Entries are loaded before the count is checked; an empty bibliography opens the plain
        // manager instead.
        await managerVm.LoadEntries();

        if (managerVm.Entries.Count == 0)
        {
            OnBibliographyManagerRequested(sender, e);
            return;
        }

        var popup = new BibliographyManagerPopup(managerVm);
        var host = new Window
        {
            Title = "Insert Citation",
            Content = popup,
            Width = 820,
            Height = 580,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.CanResize
        };

        managerVm.EntryInsertRequested += (_, entry) =>
        {
            host.Close();
            if (string.IsNullOrWhiteSpace(entry.CiteKey))
            {
                return;
            }

            InsertCitationAtCaret(entry.CiteKey);
        };

        host.ShowDialog();
    }

    private void InsertCitationAtCaret(string citeKey)
    {
        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();
        string insertion = "[@" + citeKey.Trim() + "]";
        int caret = textEditor.CaretOffset;
        textEditor.Document.Insert(caret, insertion);
        textEditor.CaretOffset = caret + insertion.Length;
        textEditor.Focus();
    }

    private void UpdateSpellCheckButtonHighlight()
    {
        if (ViewModel is null)
        {
            return;
        }

        Brush accentBrush = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        Brush defaultBrush = TryFindResource("ForegroundPrimary") as Brush ?? Brushes.White;

        // Accent colour while spell checking is on, the default foreground while it is off.
        BtnSpellCheck.Foreground = ViewModel.IsSpellCheckEnabled ? accentBrush : defaultBrush;
    }

    private void UpdateGrammarCheckButtonHighlight()
    {
        if (ViewModel is null)
        {
            return;
        }

        Brush accentBrush = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
        Brush defaultBrush = TryFindResource("ForegroundPrimary") as Brush ?? Brushes.White;

        BtnGrammarCheck.Foreground = ViewModel.IsGrammarCheckEnabled ? accentBrush : defaultBrush;
    }

    private void WireZoom()
    {
        // Subscribes the named method so OnUnloaded can remove it directly.
        if (ViewModel is not null)
        {
            ViewModel.ZoomChanged += OnZoomChanged;
        }
    }

    private void OnZoomChanged(object? sender, double newFontSize)
    {
        ApplyZoom(newFontSize);
    }

    /// <summary>
    /// Both panes get the same size, even while the secondary is hidden.
    /// </summary>
    private void ApplyZoom(double fontSize)
    {
        PrimaryEditor.ApplyFontSize(fontSize);
        SecondaryEditor.ApplyFontSize(fontSize);
    }

    private void WireFocusMode()
    {
        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();

        // Registered as a background renderer and as a line transformer on the primary pane.
        _focusModeRenderer = new FocusModeRenderer();
        textEditor.TextArea.TextView.BackgroundRenderers.Add(_focusModeRenderer);
        textEditor.TextArea.TextView.LineTransformers.Add(_focusModeRenderer);

        SyncFocusModeTheme(textEditor);

        // Caret moves only matter while focus mode is on: the renderer gets the new caret offset,
        // the view redraws, and TypewriterScroll keeps the caret line near the middle.
        PrimaryEditor.CaretPositionChanged += (_, _) =>
        {
            if (_focusModeRenderer is { IsEnabled: true })
            {
                _focusModeRenderer.UpdateCaretOffset(textEditor.CaretOffset);
                textEditor.TextArea.TextView.Redraw();
                TypewriterScroll(textEditor);
            }
        };
    }

    private void SyncFocusModeTheme(TextEditor textEditor)
    {
        if (_focusModeRenderer is null)
        {
            return;
        }

        if (textEditor.Background is SolidColorBrush bgBrush)
        {
            // Weighted brightness of the background from 0 to 1: white (255,255,255) gives 1.0,
            // which is light, while (30,30,30) gives about 0.12, which is dark. Backgrounds that
            // are not solid colours leave IsDarkTheme unchanged.
            var lum = (0.299 * bgBrush.Color.R + 0.587 * bgBrush.Color.G + 0.114 * bgBrush.Color.B) / 255.0;
            _focusModeRenderer.IsDarkTheme = lum < 0.5;
        }
    }

    private void HandleFocusModeToggle()
    {
        if (_focusModeRenderer is null || ViewModel is null)
        {
            return;
        }

        // The theme is checked again on each toggle, since the background may have changed since
        // wiring. When the mode turns on, the caret offset is passed in so the first redraw is
        // already correct before the caret moves.
        _focusModeRenderer.IsEnabled = ViewModel.IsFocusMode;

        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();
        SyncFocusModeTheme(textEditor);

        if (ViewModel.IsFocusMode)
        {
            _focusModeRenderer.UpdateCaretOffset(textEditor.CaretOffset);
        }

        textEditor.TextArea.TextView.Redraw();
    }

    private static void TypewriterScroll(TextEditor editor)
    {
        ICSharpCode.AvalonEdit.Rendering.TextView textView = editor.TextArea.TextView;
        int caretLine = editor.Document.GetLineByOffset(editor.CaretOffset).LineNumber;
        int halfVisibleLines = (int)(textView.VisualLines.Count / 2.0);
        int topLine = textView.VisualLines.Count > 0
            ? textView.VisualLines[0].FirstDocumentLine.LineNumber
            : 1;

        int targetTop = caretLine - halfVisibleLines;
        if (targetTop >= 1 && Math.Abs(targetTop - topLine) > 1)
        {
            editor.ScrollToLine(caretLine);
        }
    }

    private void CopyWordCount_Click(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Copies the current word count to the clipboard as plain text.
            Clipboard.SetText(ViewModel.WordCount.ToString());
        }
    }

    private void NewFromTemplate_Click(object sender, RoutedEventArgs e)
    {
        var contextMenu = new System.Windows.Controls.ContextMenu();

        // One menu item per built-in template, with each item's Tag holding its template so the
        // click handler can read it back.
        foreach (TorreTix.Core.Models.DocumentTemplate template in TorreTix.Core.Models.BuiltInTemplates.All)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = template.Name,
                Tag = template
            };

            item.Click += (s, _) =>
            {
                if (s is System.Windows.Controls.MenuItem mi
                    && mi.Tag is TorreTix.Core.Models.DocumentTemplate tpl)
                {
                    ViewModel?.NewFromTemplateCommand.Execute(tpl);
                }
            };

            contextMenu.Items.Add(item);
        }

        contextMenu.IsOpen = true;
    }

    /// <summary>
    /// A completion is requested 600 ms after the last edit. Edits clear any ghost text and restart
    /// the timer, while caret moves only clear it, so moving the caret alone never starts a
    /// request.
    /// </summary>
    private void WireInlineCompletion()
    {
        _completionDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };

        _completionDebounceTimer.Tick += OnCompletionDebounceElapsed;

        PrimaryEditor.TextContentChanged += (_, _) =>
        {
            if (_suppressCompletionTrigger)
            {
                return;
            }

            ClearInlineCompletion();
            RestartCompletionDebounce();
        };

        PrimaryEditor.CaretPositionChanged += (_, _) =>
        {
            if (_suppressCompletionTrigger)
            {
                return;
            }

            ClearInlineCompletion();
        };

        // Subscribed before the snippet handler, because OnLoaded calls WireInlineCompletion
        // first, so Tab accepts ghost text before snippet expansion sees the key.
        PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.PreviewKeyDown += OnCompletionPreviewKeyDown;
    }

    /// <summary>
    /// Acts only while ghost text is shown: Tab accepts it and Escape discards it. Other keys pass
    /// through, and the edits they cause clear the ghost text through TextContentChanged.
    /// </summary>
    private void OnCompletionPreviewKeyDown(object sender, KeyEventArgs e)
    {
        EditorControl avalonEditor = PrimaryEditor.GetAvalonEditor();

        if (!avalonEditor.HasGhostText)
        {
            return;
        }

        if (e.Key == Key.Tab)
        {
            // Accepting inserts text; the flag stops the resulting change and caret events from
            // clearing the ghost text and scheduling another completion.
            _suppressCompletionTrigger = true;
            avalonEditor.AcceptGhostText();
            _suppressCompletionTrigger = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ClearInlineCompletion();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Cancels any request in flight, stops the pending timer, removes the ghost text and resets
    /// the view model's busy flag.
    /// </summary>
    private void ClearInlineCompletion()
    {
        _completionCts?.Cancel();
        _completionDebounceTimer?.Stop();

        PrimaryEditor.GetAvalonEditor().ClearGhostText();

        if (ViewModel is not null)
        {
            ViewModel.IsCompletionGenerating = false;
        }
    }

    private void RestartCompletionDebounce()
    {
        EditorViewModel? vm = ViewModel;

        // Does nothing while completion is disabled; Stop followed by Start resets the 600 ms
        // delay.
        if (vm is null || !vm.IsInlineCompletionEnabled)
        {
            return;
        }

        _completionDebounceTimer?.Stop();
        _completionDebounceTimer?.Start();
    }

    /// <summary>
    /// Timer tick that streams a completion as ghost text. The enable flag is checked again here
    /// because it may have changed during the delay.
    /// </summary>
    private async void OnCompletionDebounceElapsed(object? sender, EventArgs e)
    {
        _completionDebounceTimer?.Stop();

        EditorViewModel? vm = ViewModel;

        if (vm is null || !vm.IsInlineCompletionEnabled)
        {
            return;
        }

        TextEditor textEditor = PrimaryEditor.GetAvalonEditor().GetTextEditor();
        int caretOffset = textEditor.CaretOffset;
        TextDocument document = textEditor.Document;
        DocumentLine caretLine = document.GetLineByOffset(caretOffset);

        // Completion is only offered when the caret is at the end of its line; a caret in the
        // middle of a line gets nothing.
        if (caretOffset != caretLine.EndOffset)
        {
            return;
        }

        const int maxContextChars = 500;
        // At most the 500 characters before the caret are sent: with the caret at 1200 the context
        // is 700..1200, with the caret at 300 it is 0..300. Whitespace-only context is not sent.
        int contextStart = Math.Max(0, caretOffset - maxContextChars);
        string beforeContext = document.GetText(contextStart, caretOffset - contextStart);

        if (string.IsNullOrWhiteSpace(beforeContext))
        {
            return;
        }

        // Cancels any previous stream and creates a new source, whose token is then checked on
        // each received token.
        _completionCts?.Cancel();
        _completionCts = new CancellationTokenSource();
        CancellationToken ct = _completionCts.Token;

        EditorViewModel? viewModel = ViewModel;

        if (viewModel is null)
        {
            return;
        }

        viewModel.IsCompletionGenerating = true;

        try
        {
            var accumulated = new System.Text.StringBuilder();
            int tokenCount = 0;
            const int maxTokens = 50;

            // Each token is appended and the whole accumulated text is shown again as ghost text;
            // the stream stops after 50 tokens or once cancelled.
            await foreach (string token in viewModel.GenerateInlineCompletionAsync(beforeContext, ct))
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                accumulated.Append(token);
                tokenCount++;

                PrimaryEditor.GetAvalonEditor().ShowGhostText(accumulated.ToString());

                if (tokenCount >= maxTokens)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // User typed or moved caret — discard completion.
        }
        catch (Exception exception)
        {
            // On failure the partial ghost text is removed and the error is logged.
            PrimaryEditor.GetAvalonEditor().ClearGhostText();
            TorreTix.Core.Logging.FileLogger.LogError(exception, "EditorView.OnCompletionDebounceElapsed");
        }
        finally
        {
            // The busy flag is reset on every path, including cancellation.
            viewModel.IsCompletionGenerating = false;
        }
    }

    private void WireSnippetExpansion()
    {
        PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.PreviewKeyDown += OnSnippetPreviewKeyDown;
    }

    /// <summary>
    /// Expands a snippet when Tab is pressed without modifiers, without a selection or ghost text,
    /// after a word beginning with "@@". Keys already handled are skipped, which covers Tab used by
    /// the completion handler.
    /// </summary>
    private async void OnSnippetPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab)
        {
            return;
        }

        if (e.Handled)
        {
            return;
        }

        if (Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        EditorControl editor = PrimaryEditor.GetAvalonEditor();

        if (editor.HasGhostText)
        {
            return;
        }

        TextEditor textEditor = editor.GetTextEditor();

        if (textEditor.SelectionLength > 0)
        {
            return;
        }

        TextDocument doc = textEditor.Document;
        int caret = textEditor.CaretOffset;

        if (caret <= 0)
        {
            return;
        }

        int start = caret;

        // Scans back from the caret to the nearest whitespace: with "see @@sig" and the caret at
        // the end, the scan stops after the space and the word is "@@sig".
        while (start > 0)
        {
            char c = doc.GetCharAt(start - 1);

            if (char.IsWhiteSpace(c))
            {
                break;
            }

            start--;
        }

        string word = doc.GetText(start, caret - start);

        if (word.Length == 0)
        {
            return;
        }

        if (!word.StartsWith("@@", StringComparison.Ordinal))
        {
            return;
        }

        var app = Application.Current as App;
        IServiceProvider? services = app?.Services;

        if (services is null)
        {
            return;
        }

        var snippetService = services.GetService<SnippetExpansionService>();
        var snippetSource = services.GetService<SnippetSourceAdapter>();

        if (snippetService is null || snippetSource is null)
        {
            return;
        }

        // Handled must be set before the first await; once the method awaits, the key event has
        // finished routing and the Tab could no longer be stopped. Because Tab is swallowed here,
        // a failed lookup inserts a tab character itself.
        e.Handled = true;
        try
        {
            string? expansion = await snippetService.TryExpandAsync(word, snippetSource);

            if (expansion is null)
            {
                doc.Insert(textEditor.CaretOffset, "\t");
                return;
            }

            // The cursor marker sets where the caret goes: for "ab" + marker + "cd", the marker is
            // at index 2, the inserted text is "abcd" and the caret lands at start + 2. Without a
            // marker the caret goes to the end of the expansion.
            int sentinelIdx = expansion.IndexOf(SnippetExpansionService.CursorMarker, StringComparison.Ordinal);

            string clean;
            int caretPosition;

            if (sentinelIdx >= 0)
            {
                clean = expansion.Remove(sentinelIdx, SnippetExpansionService.CursorMarker.Length);
                caretPosition = sentinelIdx;
            }
            else
            {
                clean = expansion;
                caretPosition = expansion.Length;
            }

            // Typing during the lookup may have moved or changed the trigger word: replace it only
            // when its old place still reads back as the word.
            if (start + word.Length > doc.TextLength || doc.GetText(start, word.Length) != word)
            {
                return;
            }

            doc.Replace(start, word.Length, clean);
            textEditor.CaretOffset = start + caretPosition;

            try
            {
                // Increments the snippet's use count after expanding; failures here are ignored so
                // the expansion is kept.
                var snippet = await snippetSource.LookupAsync(word);

                if (snippet is not null)
                {
                    await snippetSource.IncrementUseAsync(snippet.Id);
                }
            }
            catch
            {
            }
        }
        catch (Exception exception)
        {
            TorreTix.Core.Logging.FileLogger.LogError(exception, "EditorView.OnSnippetPreviewKeyDown");
        }
    }

    private void WireWikiLinkCompletion()
    {
        PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.TextEntered += OnWikiLinkTextEntered;
    }

    /// <summary>
    /// TextEntered fires after the character is inserted, so caret - 1 is the "[" just typed and
    /// caret - 2 the one before it; the list opens once "[[" has been typed.
    /// </summary>
    private async void OnWikiLinkTextEntered(object sender, TextCompositionEventArgs e)
    {
        if (e.Text != "[")
        {
            return;
        }

        try
        {
            EditorControl editor = PrimaryEditor.GetAvalonEditor();

            if (editor.HasGhostText)
            {
                return;
            }

            TextEditor textEditor = editor.GetTextEditor();
            TextDocument doc = textEditor.Document;
            int caret = textEditor.CaretOffset;

            if (caret < 2)
            {
                return;
            }

            char prev = doc.GetCharAt(caret - 1);

            if (prev != '[')
            {
                return;
            }

            char prev2 = doc.GetCharAt(caret - 2);

            if (prev2 != '[')
            {
                return;
            }

            List<string>? titles = await GetWikiLinkTitlesAsync();

            if (titles is null || titles.Count == 0)
            {
                return;
            }

            // Any open list is closed first so only one completion window exists at a time.
            _wikiLinkCompletionWindow?.Close();

            var completionWindow = new CompletionWindow(textEditor.TextArea);

            // Titles are sorted case-insensitively before being added to the list.
            foreach (string title in titles.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
            {
                completionWindow.CompletionList.CompletionData.Add(new WikiLinkCompletionData(title));
            }

            completionWindow.Closed += (_, _) =>
            {
                _wikiLinkCompletionWindow = null;
            };

            _wikiLinkCompletionWindow = completionWindow;
            completionWindow.Show();
        }
        catch (Exception exception)
        {
            TorreTix.Core.Logging.FileLogger.LogError(exception, "EditorView.OnWikiLinkTextEntered");
        }
    }

    private CompletionWindow? _wikiLinkCompletionWindow;

    private List<string>? _cachedWikiTitles;

    /// <summary>
    /// Builds the list of titles for wiki-link completion. The first list built successfully is
    /// stored in _cachedWikiTitles and returned on every later call; null results are not cached,
    /// so those calls try again.
    /// </summary>
    private async Task<List<string>?> GetWikiLinkTitlesAsync()
    {
        if (_cachedWikiTitles is not null)
        {
            return _cachedWikiTitles;
        }

        var app = Application.Current as App;
        IServiceProvider? services = app?.Services;

        if (services is null)
        {
            return null;
        }

        var workspaceRepo = services.GetService<TorreTix.Data.Services.WorkspaceRepository>();
        var indexRepo = services.GetService<TorreTix.Data.Services.DocumentIndexRepository>();
        var backlinkRepo = services.GetService<TorreTix.Data.Services.BacklinkRepository>();

        if (workspaceRepo is null)
        {
            return null;
        }

        try
        {
            IReadOnlyList<TorreTix.Data.Entities.WorkspaceEntity>? workspaces = await workspaceRepo.GetAllAsync();

            if (workspaces is null)
            {
                return null;
            }

            var wsList = workspaces.ToList();

            if (wsList.Count == 0)
            {
                return null;
            }

            // Uses the workspace with the most recent LastOpenedAt.
            TorreTix.Data.Entities.WorkspaceEntity ws = wsList.OrderByDescending(w => w.LastOpenedAt).First();
            // Case-insensitive, so "Notes.md" and "notes.txt" both give one title, "Notes".
            var titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (indexRepo is not null)
            {
                IReadOnlyList<TorreTix.Data.Entities.DocumentIndexEntity> docs = await indexRepo.GetForWorkspaceAsync(ws.Id);

                foreach (TorreTix.Data.Entities.DocumentIndexEntity doc in docs)
                {
                    string title = Path.GetFileNameWithoutExtension(doc.FileName);

                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        titles.Add(title);
                    }
                }
            }

            // Backlink titles are only read when the document index produced none.
            if (titles.Count == 0 && backlinkRepo is not null)
            {
                IReadOnlyList<string> allTitles = await backlinkRepo.GetAllTitlesAsync(ws.Id);

                foreach (string title in allTitles)
                {
                    titles.Add(title);
                }
            }

            _cachedWikiTitles = titles.ToList();
            return _cachedWikiTitles;
        }
        catch (Exception exception)
        {
            TorreTix.Core.Logging.FileLogger.LogError(exception, "EditorView.GetWikiLinkTitlesAsync");
            return null;
        }
    }

    private void AiRewrite_Click(object sender, RoutedEventArgs e) => InvokeAiOnSelection(LlmTask.Rewrite);

    private void AiExpand_Click(object sender, RoutedEventArgs e) => InvokeAiOnSelection(LlmTask.Expand);

    private void AiSummarize_Click(object sender, RoutedEventArgs e) => InvokeAiOnSelection(LlmTask.Summarize);

    private void AiGrammarFix_Click(object sender, RoutedEventArgs e) => InvokeAiOnSelection(LlmTask.GrammarFix);

    private void AiListicle_Click(object sender, RoutedEventArgs e) => InvokeAiOnSelection(LlmTask.Listicle);

    /// <summary>
    /// Sends ActiveEditor's selection to the AI action and records its range so ReplaceSelection
    /// can write the result there.
    /// </summary>
    private void InvokeAiOnSelection(LlmTask task)
    {
        if (ViewModel is null)
        {
            return;
        }

        TextEditor textEditor = ActiveEditor.GetAvalonEditor().GetTextEditor();
        string selectedText = textEditor.SelectedText;

        bool isFullDoc = false;

        if (string.IsNullOrEmpty(selectedText))
        {
            // Only Summarize and GrammarFix fall back to the whole document when nothing is
            // selected; other tasks need a selection and return otherwise.
            if (task is LlmTask.Summarize or LlmTask.GrammarFix)
            {
                selectedText = textEditor.Text;
                isFullDoc = true;
            }
            else
            {
                return;
            }
        }

        if (!isFullDoc && _aiSelectionHighlighter is not null)
        {
            _aiSelectionHighlighter.SetRange(textEditor.SelectionStart, textEditor.SelectionLength);
            PrimaryEditor.GetAvalonEditor().GetTextEditor().TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
        }

        ViewModel.RequestAiAction(selectedText, task, isFullDoc);
    }

    /// <summary>
    /// One completion entry for a wiki-link title. Choosing it replaces the completion segment with
    /// the title plus "]]", so after typing "[[" and choosing "Notes" the text reads "[[Notes]]".
    /// </summary>
    private sealed class WikiLinkCompletionData : ICompletionData
    {
        public WikiLinkCompletionData(string title)
        {
            Text = title;
        }

        public ImageSource? Image => null;

        public string Text { get; }

        public object Content => Text;

        public object Description => "Wiki link";

        public double Priority => 0;

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            textArea.Document.Replace(completionSegment, Text + "]]");
        }
    }
}
