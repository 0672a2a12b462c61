// Stand-in for ICSharpCode.AvalonEdit (not served), written from TorreTix's calls:
// a plain WPF control holding a TextArea and its document. It draws no text.
using System.Windows;
using System.Windows.Controls;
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
            new FrameworkPropertyMetadata(Brushes.Gray));

    public TextEditor()
    {
        OverridesDefaultStyle = true;
        TextArea = new TextArea();
        AddVisualChild(TextArea);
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

    public bool ShowLineNumbers { get; set; }
    public bool WordWrap { get; set; }
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public Brush? LineNumbersForeground
    {
        get => (Brush?)GetValue(LineNumbersForegroundProperty);
        set => SetValue(LineNumbersForegroundProperty, value);
    }

    public void Select(int start, int length)
    {
        start = Math.Clamp(start, 0, Document.TextLength);
        TextArea.Select(start, Math.Clamp(length, 0, Document.TextLength - start));
    }

    public void SelectAll() => Select(0, Document.TextLength);

    public bool Undo() => Document.Undo();

    public bool Redo() => Document.Redo();

    public void Copy()
    {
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

    /// <summary>No text layout here, so no line can be scrolled to.</summary>
    public void ScrollToLine(int line)
    {
    }

    /// <summary>No text layout here, so no point maps to a text position.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point) => null;

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this)
            TextArea.Focus();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => TextArea;

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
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
