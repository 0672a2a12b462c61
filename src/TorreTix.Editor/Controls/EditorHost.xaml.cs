using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TorreTix.Core.Enums;
using TorreTix.Editor.Accessibility;

namespace TorreTix.Editor.Controls;

public partial class EditorHost : UserControl
{
    /// <summary>True while a rich-mode edit is being written into the
    /// AvalonEdit document, so the resulting text change is not echoed
    /// back into the rich editor.</summary>
    private bool _pushingRichTextEdit;

    /// <summary>True while the rich editor's text is being replaced from
    /// the AvalonEdit document, so its TextChanged must not be mirrored
    /// back and no selection mirroring is needed.</summary>
    private bool _refreshingRichText;

    // True while this host is the one writing Text: keeps the shared
    // Text binding from looping back into its own editor. Mirrored
    // instances (the Split pane) receive external Text updates normally.
    private bool _mirroringText;

    /// <summary>
    /// Code shows the AvalonEdit view and Wysiwyg shows the rich editor. Only one of them is
    /// visible at a time.
    /// </summary>
    public static readonly DependencyProperty EditingModeProperty =
        DependencyProperty.Register(nameof(EditingMode), typeof(EditingMode), typeof(EditorHost),
            new PropertyMetadata(EditingMode.Code, OnEditingModeChanged));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(EditorHost),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextPropertyChanged));

    public static readonly DependencyProperty IsModifiedProperty =
        DependencyProperty.Register(nameof(IsModified), typeof(bool), typeof(EditorHost),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SyntaxHighlightingProperty =
        DependencyProperty.Register(nameof(SyntaxHighlighting),
            typeof(ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition),
            typeof(EditorHost),
            new PropertyMetadata(null, OnSyntaxHighlightingChanged));

    public EditorHost()
    {
        InitializeComponent();

        AvalonEditor.TextContentChanged += OnAvalonTextChanged;
        AvalonEditor.CaretPositionChanged += (s, e) => CaretPositionChanged?.Invoke(this, e);

        // Rich-mode input flows back to the text model, so toggling modes
        // (and mirroring into the Split pane) keeps what was typed.
        RichEditor.TextContentChanged += OnRichTextChanged;
        RichEditor.GetRichTextBox().SelectionChanged += (_, _) => MirrorRichSelection();

        SyncEditorVisibility();
    }

    public EditingMode EditingMode
    {
        get => (EditingMode)GetValue(EditingModeProperty);
        set => SetValue(EditingModeProperty, value);
    }

    /// <summary>
    /// The rich text is refreshed before visibility switches, so the rich editor shows the current
    /// source as soon as it appears.
    /// </summary>
    private static void OnEditingModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorHost host)
        {
            if ((EditingMode)e.NewValue == EditingMode.Wysiwyg)
            {
                host.RefreshRichText();
            }

            host.SyncEditorVisibility();
        }
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// External Text replaces the whole AvalonEdit text. This is skipped while this host is copying
    /// its own editor's text into Text.
    /// </summary>
    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorHost host && !host._mirroringText)
        {
            host.AvalonEditor.Text = (string)e.NewValue ?? string.Empty;
        }
    }

    public bool IsModified
    {
        get => (bool)GetValue(IsModifiedProperty);
        set => SetValue(IsModifiedProperty, value);
    }

    public ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition? SyntaxHighlighting
    {
        get => (ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
        set => SetValue(SyntaxHighlightingProperty, value);
    }

    private static void OnSyntaxHighlightingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorHost host)
        {
            host.AvalonEditor.SyntaxHighlighting = e.NewValue as ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition;
        }
    }

    public event EventHandler? TextContentChanged;
    public event EventHandler? CaretPositionChanged;

    public EditorControl GetAvalonEditor() => AvalonEditor;
    public RichTextEditorControl GetRichEditor() => RichEditor;

    public void FocusEditor()
    {
        if (EditingMode == EditingMode.Wysiwyg)
        {
            RichEditor.FocusEditor();
        }
        else
        {
            AvalonEditor.FocusEditor();
        }
    }

    /// <summary>
    /// Read from the AvalonEdit view even in Wysiwyg mode, where MirrorRichSelection keeps its
    /// selection following the rich editor.
    /// </summary>
    public int GetCaretLine() => AvalonEditor.CaretLine;
    public int GetCaretColumn() => AvalonEditor.CaretColumn;

    /// <summary>
    /// The automation setter goes through Text, which reaches the editor via OnTextPropertyChanged.
    /// The host always reports itself as not read-only.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new EditorAutomationPeer(
            this,
            () => Text ?? string.Empty,
            (string text) =>
            {
                Text = text ?? string.Empty;
                IsModified = true;
            },
            () => false);
    }

    public void ApplyThemeColors(Brush? background, Brush? foreground, Brush? lineNumberForeground)
    {
        AvalonEditor.ApplyThemeColors(background, foreground, lineNumberForeground);
        RichEditor.ApplyThemeColors(background, foreground);
    }

    public void ApplyEditorSettings(FontFamily fontFamily, double fontSize, bool showLineNumbers, bool wordWrap)
    {
        AvalonEditor.ApplyEditorSettings(fontFamily, fontSize, showLineNumbers, wordWrap);
        RichEditor.ApplyEditorSettings(fontFamily, fontSize);
    }

    public void ApplyFontSize(double fontSize)
    {
        AvalonEditor.ApplyFontSize(fontSize);
        RichEditor.ApplyFontSize(fontSize);
    }

    /// <summary>
    /// Split view mirrors this pane by sharing its AvalonEdit
    /// TextDocument: one model, two synchronized views. Without a
    /// source the editor gets a fresh document.
    /// </summary>
    public void ShareDocumentWith(EditorHost? source)
    {
        var target = AvalonEditor.GetTextEditor();
        // A null source gives a fresh empty document, which also detaches this editor from any
        // document it shared before.
        var shared = source?.AvalonEditor.GetTextEditor().Document
                     ?? new ICSharpCode.AvalonEdit.Document.TextDocument();
        target.Document = shared;
    }

    private void OnAvalonTextChanged(object? sender, EventArgs e)
    {
        _mirroringText = true;
        try
        {
            // SetCurrentValue keeps the two-way binding in place, whereas assigning a local value
            // would replace it.
            SetCurrentValue(TextProperty, AvalonEditor.Text);
        }
        finally
        {
            _mirroringText = false;
        }

        // Mirror source edits into the rich editor, unless this edit came
        // from rich-mode input itself (the span-replace path below).
        if (EditingMode == EditingMode.Wysiwyg && !_pushingRichTextEdit)
        {
            RefreshRichText();
        }

        TextContentChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Rich-mode typing flows back into the shared text model, so
    /// switching modes — or the Split pane's code view — reflects the
    /// edit rather than silently dropping it. Only the changed span of
    /// the AvalonEdit document is replaced, so the rewrite (and the
    /// re-highlight it triggers) stays proportional to the edit instead of
    /// the whole document.
    /// </summary>
    private void OnRichTextChanged(object? sender, EventArgs e)
    {
        // Ignores rich changes caused by RefreshRichText. Outside Wysiwyg mode, rich edits are not
        // pushed to the source.
        if (_refreshingRichText || EditingMode != EditingMode.Wysiwyg)
        {
            return;
        }

        _pushingRichTextEdit = true;
        try
        {
            ReplaceChangedSpan(AvalonEditor.GetTextEditor().Document, RichEditor.Text ?? string.Empty);
        }
        finally
        {
            _pushingRichTextEdit = false;
        }

        // Runs after the push, so the clamp uses the updated document length.
        MirrorRichSelection();
    }

    private void RefreshRichText()
    {
        // The caret offset is read before the rich text is replaced, then restored in the rich
        // editor by text offset.
        int offset = AvalonEditor.GetTextEditor().CaretOffset;
        _refreshingRichText = true;
        try
        {
            RichEditor.Text = AvalonEditor.Text;
            var rich = RichEditor.GetRichTextBox();
            rich.CaretPosition = PointerAtTextOffset(rich.Document, offset);
        }
        finally
        {
            _refreshingRichText = false;
        }
    }

    /// <summary>
    /// Mirrors the rich editor's selection onto the AvalonEdit document
    /// by text offsets, clamped to the document's length.
    /// </summary>
    private void MirrorRichSelection()
    {
        if (EditingMode != EditingMode.Wysiwyg || _refreshingRichText)
        {
            return;
        }

        var rich = RichEditor.GetRichTextBox();
        var avalon = AvalonEditor.GetTextEditor();
        int length = avalon.Document.TextLength;

        int anchor = Math.Clamp(TextOffsetOf(rich.Document, rich.Selection.Start), 0, length);
        // The end is clamped to at least the anchor, so the selection length is never negative.
        int end = Math.Clamp(TextOffsetOf(rich.Document, rich.Selection.End), anchor, length);
        avalon.Select(anchor, end - anchor);
    }

    /// <summary>
    /// Replaces only the changed span (common prefix and suffix trimmed)
    /// of a document with <paramref name="newText"/>.
    /// </summary>
    internal static void ReplaceChangedSpan(ICSharpCode.AvalonEdit.Document.TextDocument document, string newText)
    {
        string oldText = document.Text;
        if (string.Equals(oldText, newText, StringComparison.Ordinal))
        {
            return;
        }

        // Example: "cat" to "cart" gives prefix 2 and suffix 1, so Replace(2, 0, "r") inserts one
        // character. The suffix bound (shorter - prefix) keeps the two ends from overlapping: "aa"
        // to "aaa" gives prefix 2, suffix 0, and Replace(2, 0, "a").
        int shorter = Math.Min(oldText.Length, newText.Length);
        int prefix = 0;
        while (prefix < shorter && oldText[prefix] == newText[prefix])
        {
            prefix++;
        }

        int suffix = 0;
        while (suffix < shorter - prefix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
        {
            suffix++;
        }

        document.Replace(
            prefix,
            oldText.Length - prefix - suffix,
            newText.Substring(prefix, newText.Length - prefix - suffix));
    }

    /// <summary>
    /// Text offset of a rich-editor position — the length of the
    /// document text leading up to it.
    /// </summary>
    internal static int TextOffsetOf(FlowDocument document, TextPointer position)
    {
        // The length is measured as TextRange.Text renders it, so paragraph breaks count as the
        // characters it emits for them.
        return new TextRange(document.ContentStart, position).Text.Length;
    }

    /// <summary>
    /// Binary-searches the document's symbol offsets for the first
    /// position whose text offset is at least <paramref name="offset"/>,
    /// then moves to the nearest forward insertion position.
    /// </summary>
    internal static TextPointer PointerAtTextOffset(FlowDocument document, int offset)
    {
        TextPointer start = document.ContentStart;
        int lo = 0;
        // The search runs over symbol offsets, where one symbol can add zero or several text
        // characters. It relies on the text offset never decreasing as the symbol offset grows.
        int hi = start.GetOffsetToPosition(document.ContentEnd);
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (TextOffsetOf(document, start.GetPositionAtOffset(mid)!) < offset)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        // An offset past the end of the text leaves lo at hi, which is ContentEnd. Snapping
        // forward yields a valid caret position.
        return (start.GetPositionAtOffset(lo) ?? document.ContentEnd)
            .GetInsertionPosition(LogicalDirection.Forward);
    }

    private void SyncEditorVisibility()
    {
        if (EditingMode == EditingMode.Wysiwyg)
        {
            AvalonEditor.Visibility = Visibility.Collapsed;
            RichEditor.Visibility = Visibility.Visible;
        }
        else
        {
            AvalonEditor.Visibility = Visibility.Visible;
            RichEditor.Visibility = Visibility.Collapsed;
        }
    }
}
