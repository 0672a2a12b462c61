// Stand-in for ICSharpCode.AvalonEdit (not served), written from TorreTix's calls:
// a WPF control showing its TextArea in a scroll viewer (horizontal scrolling only when not wrapping),
// on the editor's Background; Ctrl+A/C/X/V/Z/Y act on the document.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : Control
{
    public static readonly DependencyProperty LineNumbersForegroundProperty =
        DependencyProperty.Register(nameof(LineNumbersForeground), typeof(Brush), typeof(TextEditor),
            new FrameworkPropertyMetadata(Brushes.Gray,
                (d, e) => ((TextEditor)d).TextArea.TextView.LineNumbersForeground = (Brush?)e.NewValue));

    private readonly ScrollViewer _scrollViewer;

    public TextEditor()
    {
        OverridesDefaultStyle = true;
        TextArea = new TextArea();
        _scrollViewer = new ScrollViewer
        {
            Content = TextArea,
            Focusable = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _scrollViewer.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        _scrollViewer.ScrollChanged += (_, _) => TextArea.TextView.InvalidateVisual();
        TextArea.TextView.ScrollOwner = _scrollViewer;
        TextArea.TextView.LineNumbersForeground = LineNumbersForeground;
        AddVisualChild(_scrollViewer);
        TextArea.Document.Changed += OnDocumentChanged;
    }

    public TextArea TextArea { get; }

    /// <summary>Raised on every change of the document, and when another document is set.</summary>
    public event EventHandler? TextChanged;

    public TextDocument Document
    {
        get => TextArea.Document;
        set
        {
            // Null throws here, while AvalonEdit's TextEditor accepts a null Document.
            ArgumentNullException.ThrowIfNull(value);
            if (value == TextArea.Document)
                return;
            TextArea.Document.Changed -= OnDocumentChanged;
            TextArea.Document = value;
            value.Changed += OnDocumentChanged;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Replaces the whole text; the caret goes to the start and the undo history is cleared.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value ?? string.Empty;
            CaretOffset = 0;
            Document.ClearUndo();
        }
    }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.SelectionLength > 0 ? TextArea.SelectionStart : CaretOffset;
    public int SelectionLength => TextArea.SelectionLength;
    public string SelectedText => Document.GetText(SelectionStart, SelectionLength);

    public bool IsReadOnly
    {
        get => TextArea.ReadOnly;
        set => TextArea.ReadOnly = value;
    }

    public bool ShowLineNumbers
    {
        get => TextArea.TextView.ShowLineNumbers;
        set => TextArea.TextView.ShowLineNumbers = value;
    }

    /// <summary>Wrapping lays the lines out to the viewport's width, which the scroll viewer gives
    /// only while it cannot scroll sideways.</summary>
    public bool WordWrap
    {
        get => _scrollViewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled;
        set => _scrollViewer.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
    }

    /// <summary>
    /// Only stored here; AvalonEdit colours the text with the definition it is given.
    /// </summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public Brush? LineNumbersForeground
    {
        get => (Brush?)GetValue(LineNumbersForegroundProperty);
        set => SetValue(LineNumbersForegroundProperty, value);
    }

    public void Select(int start, int length)
    {
        // Out-of-range start and length are clamped here; AvalonEdit throws
        // ArgumentOutOfRangeException for them.
        start = Math.Clamp(start, 0, Document.TextLength);
        TextArea.Select(start, Math.Clamp(length, 0, Document.TextLength - start));
    }

    public void SelectAll() => Select(0, Document.TextLength);

    public bool Undo() => Document.Undo();

    public bool Redo() => Document.Redo();

    public void Copy()
    {
        // With no selection nothing is copied here; AvalonEdit by default copies the caret's whole
        // line, and its Cut likewise cuts that line.
        if (SelectionLength > 0)
            Clipboard.SetText(SelectedText);
    }

    public void Cut()
    {
        if (SelectionLength == 0 || IsReadOnly)
            return;
        Copy();
        Document.Remove(SelectionStart, SelectionLength);
    }

    public void Paste()
    {
        if (!IsReadOnly && Clipboard.ContainsText())
            TextArea.ReplaceSelection(Clipboard.GetText());
    }

    /// <summary>Centres the line in the viewport, unless it stands near the centre already.</summary>
    public void ScrollToLine(int line)
    {
        var rect = TextArea.TextView.GetCaretRect(Document.GetOffset(new TextLocation(line, 1)));
        double offset = Math.Max(0, rect.Top + rect.Height / 2 - _scrollViewer.ViewportHeight / 2);
        if (Math.Abs(offset - _scrollViewer.VerticalOffset) > 0.3 * _scrollViewer.ViewportHeight)
            _scrollViewer.ScrollToVerticalOffset(offset);
    }

    /// <summary>The text position under a point given relative to this editor; null below or above the text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point) => TextArea.TextView.GetPosition(TranslatePoint(point, TextArea.TextView));

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Keyboard.Modifiers != ModifierKeys.Control)
            return;
        switch (e.Key)
        {
            case Key.A:
                SelectAll();
                break;
            case Key.C:
                Copy();
                break;
            case Key.X:
                Cut();
                break;
            case Key.V:
                Paste();
                break;
            case Key.Z when !IsReadOnly:
                Undo();
                break;
            case Key.Y when !IsReadOnly:
                Redo();
                break;
            default:
                return;
        }
        e.Handled = true;
        TextArea.BringCaretIntoView();
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this)
            TextArea.Focus();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _scrollViewer;

    protected override Size MeasureOverride(Size constraint)
    {
        _scrollViewer.Measure(constraint);
        return _scrollViewer.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _scrollViewer.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e) => TextChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A 1-based line and column.</summary>
public readonly struct TextLocation
{
    public TextLocation(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }
    public int Column { get; }
}

public readonly struct TextViewPosition
{
    public TextViewPosition(int line, int column) => Location = new TextLocation(line, column);

    public TextLocation Location { get; }
}
