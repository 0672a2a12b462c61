/*
 * Wraps an AvalonEdit editor in a bindable control whose Text, IsModified, SyntaxHighlighting,
 * IsReadOnly and caret line/column are dependency properties. Text flows both ways: a Text change
 * is copied into the editor, and an editor edit is copied back into Text and sets IsModified. The
 * shared _suppressTextChanged flag stops each direction from echoing into the other. Caret moves
 * refresh CaretLine/CaretColumn and raise CaretPositionChanged. A ghost-text overlay can show a
 * suggestion at the caret, which AcceptGhostText inserts at the caret offset.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTix.Editor.Accessibility;

namespace TorreTix.Editor.Controls;

public partial class EditorControl : UserControl
{
    /// <summary>
    /// Set while one side of the Text/editor sync is writing the other, so OnTextPropertyChanged
    /// and OnTextEditorTextChanged skip their copy instead of bouncing a single edit back and
    /// forth.
    /// </summary>
    private bool _suppressTextChanged;
    /// <summary>
    /// Pending suggestion, or null when none is shown; HasGhostText and AcceptGhostText both test
    /// it.
    /// </summary>
    private string? _ghostText;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(EditorControl),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextPropertyChanged));

    /// <summary>
    /// This control only ever sets IsModified to true, on each user edit, accepted suggestion or
    /// automation write; clearing it is left to whoever binds it.
    /// </summary>
    public static readonly DependencyProperty IsModifiedProperty =
        DependencyProperty.Register(nameof(IsModified), typeof(bool), typeof(EditorControl),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SyntaxHighlightingProperty =
        DependencyProperty.Register(nameof(SyntaxHighlighting),
            typeof(ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition),
            typeof(EditorControl),
            new PropertyMetadata(null, OnSyntaxHighlightingChanged));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(EditorControl),
            new PropertyMetadata(false, OnIsReadOnlyChanged));

    /// <summary>
    /// The default of 1 stands until the first caret move, since OnCaretPositionChanged is the only
    /// writer through the private setters.
    /// </summary>
    public static readonly DependencyProperty CaretLineProperty =
        DependencyProperty.Register(nameof(CaretLine), typeof(int), typeof(EditorControl),
            new PropertyMetadata(1));

    public static readonly DependencyProperty CaretColumnProperty =
        DependencyProperty.Register(nameof(CaretColumn), typeof(int), typeof(EditorControl),
            new PropertyMetadata(1));

    public EditorControl()
    {
        InitializeComponent();
        TextEditor.TextChanged += OnTextEditorTextChanged;
        TextEditor.TextArea.Caret.PositionChanged += OnCaretPositionChanged;

        // Theme-driven brushes: the editor follows DynamicResource swaps
        // when the app theme changes instead of using hard-coded colors.
        TextEditor.SetResourceReference(BackgroundProperty, "BackgroundPrimary");
        TextEditor.SetResourceReference(ForegroundProperty, "ForegroundPrimary");
        TextEditor.SetResourceReference(ICSharpCode.AvalonEdit.TextEditor.LineNumbersForegroundProperty, "ForegroundMuted");
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorControl ctrl && !ctrl._suppressTextChanged)
        {
            ctrl._suppressTextChanged = true;
            // A null value becomes an empty document. The editor's TextChanged then fires with the
            // flag still set, so Text is not rewritten and IsModified stays false, but
            // TextContentChanged is still raised.
            ctrl.TextEditor.Text = (string)e.NewValue ?? string.Empty;
            ctrl._suppressTextChanged = false;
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
        if (d is EditorControl ctrl)
        {
            ctrl.TextEditor.SyntaxHighlighting = e.NewValue as ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition;
        }
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorControl ctrl)
        {
            ctrl.TextEditor.IsReadOnly = (bool)e.NewValue;
        }
    }

    public int CaretLine
    {
        get => (int)GetValue(CaretLineProperty);
        private set => SetValue(CaretLineProperty, value);
    }

    public int CaretColumn
    {
        get => (int)GetValue(CaretColumnProperty);
        private set => SetValue(CaretColumnProperty, value);
    }

    public event EventHandler? TextContentChanged;
    public event EventHandler? CaretPositionChanged;

    /// <summary>
    /// A user keystroke arrives with the flag clear: Text is set under the flag, so
    /// OnTextPropertyChanged does not push the same string back into the editor, and IsModified
    /// becomes true.
    /// </summary>
    private void OnTextEditorTextChanged(object? sender, EventArgs e)
    {
        if (!_suppressTextChanged)
        {
            _suppressTextChanged = true;
            Text = TextEditor.Text;
            IsModified = true;
            _suppressTextChanged = false;
        }

        // Raised for every editor change, including ones that came from the Text property.
        TextContentChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        CaretLine = TextEditor.TextArea.Caret.Line;
        CaretColumn = TextEditor.TextArea.Caret.Column;
        CaretPositionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void FocusEditor()
    {
        TextEditor.Focus();
    }

    public void SelectAll()
    {
        TextEditor.SelectAll();
    }

    public ICSharpCode.AvalonEdit.TextEditor GetTextEditor() => TextEditor;

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        // The setter writes the editor under the flag so its TextChanged handler does not copy
        // back, then assigns Text and IsModified itself and raises TextContentChanged once.
        return new EditorAutomationPeer(
            this,
            () => TextEditor.Text,
            (string text) =>
            {
                _suppressTextChanged = true;
                TextEditor.Document.Text = text ?? string.Empty;
                _suppressTextChanged = false;
                Text = TextEditor.Text;
                IsModified = true;
                TextContentChanged?.Invoke(this, EventArgs.Empty);
            },
            () => TextEditor.IsReadOnly);
    }

    /// <summary>
    /// Assigning local values replaces the resource references set in the constructor, so later
    /// theme resource swaps no longer reach these three properties.
    /// </summary>
    public void ApplyThemeColors(Brush? background, Brush? foreground, Brush? lineNumberForeground)
    {
        TextEditor.Background = background;
        TextEditor.Foreground = foreground;
        TextEditor.LineNumbersForeground = lineNumberForeground;
    }

    public void ApplyEditorSettings(FontFamily fontFamily, double fontSize, bool showLineNumbers, bool wordWrap)
    {
        TextEditor.FontFamily = fontFamily;
        TextEditor.ShowLineNumbers = showLineNumbers;
        TextEditor.WordWrap = wordWrap;
        // The ghost block shares the editor's font family and size so the suggestion lines up with
        // the text around it.
        GhostTextBlock.FontFamily = fontFamily;
        ApplyFontSize(fontSize);
    }

    public void ApplyFontSize(double fontSize)
    {
        TextEditor.FontSize = fontSize;
        GhostTextBlock.FontSize = fontSize;
    }

    public bool HasGhostText => _ghostText != null;

    public void ShowGhostText(string text)
    {
        // Null or empty text returns early and leaves any suggestion already shown in place.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        _ghostText = text;
        GhostTextBlock.Text = text;
        // The colour is copied at show time and does not follow later foreground changes.
        GhostTextBlock.Foreground = TextEditor.Foreground;
        GhostTextBlock.Visibility = Visibility.Visible;
        UpdateGhostTextPosition();
    }

    public void ClearGhostText()
    {
        _ghostText = null;
        GhostTextBlock.Text = string.Empty;
        GhostTextBlock.Visibility = Visibility.Collapsed;
    }

    public string? AcceptGhostText()
    {
        string? pending = _ghostText;
        if (pending == null)
        {
            return null;
        }

        // The overlay is cleared first. The insert and Text assignment run under the flag, so
        // neither sync handler copies the change back, and IsModified is then set explicitly.
        ClearGhostText();
        _suppressTextChanged = true;
        TextEditor.Document.Insert(TextEditor.CaretOffset, pending);
        Text = TextEditor.Text;
        _suppressTextChanged = false;
        IsModified = true;
        TextContentChanged?.Invoke(this, EventArgs.Empty);
        return pending;
    }

    /// <summary>
    /// Runs only from ShowGhostText, so the overlay is placed once at the caret and not moved when
    /// the caret moves afterwards.
    /// </summary>
    private void UpdateGhostTextPosition()
    {
        if (_ghostText == null)
        {
            return;
        }

        try
        {
            var textView = TextEditor.TextArea.TextView;
            var caret = TextEditor.TextArea.Caret;
            var visualPosition = textView.GetVisualPosition(
                new ICSharpCode.AvalonEdit.TextViewPosition(caret.Line, caret.Column),
                ICSharpCode.AvalonEdit.Rendering.VisualYPosition.LineTop);
            // TransformToAncestor throws when the text view is not a visual descendant of this
            // control, such as before layout; the catch below handles that.
            var transform = textView.TransformToAncestor(this);
            var screenPoint = transform.Transform(visualPosition);

            Canvas.SetLeft(GhostTextBlock, screenPoint.X);
            Canvas.SetTop(GhostTextBlock, screenPoint.Y);
        }
        catch
        {
            ClearGhostText(); // a suggestion the user cannot see must not be accepted
        }
    }
}
