/*
 * Uses a RichTextBox as a plain-text editor with bindable Text, IsModified and IsReadOnly. Setting
 * Text rebuilds the whole document as one paragraph and clears the undo history. A user edit reads
 * the document's plain text back into Text, drops the final paragraph terminator and sets
 * IsModified. The _suppressTextChanged flag keeps these two paths from triggering each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TorreTix.Editor.Controls;

public partial class RichTextEditorControl : UserControl
{
    /// <summary>
    /// Guards both directions of the Text/document sync for the span of one update.
    /// </summary>
    private bool _suppressTextChanged;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(RichTextEditorControl),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextPropertyChanged));

    public static readonly DependencyProperty IsModifiedProperty =
        DependencyProperty.Register(nameof(IsModified), typeof(bool), typeof(RichTextEditorControl),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(RichTextEditorControl),
            new PropertyMetadata(false, OnIsReadOnlyChanged));

    public RichTextEditorControl()
    {
        InitializeComponent();
        RichEditor.TextChanged += OnRichEditorTextChanged;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RichTextEditorControl ctrl && !ctrl._suppressTextChanged)
        {
            ctrl._suppressTextChanged = true;
            // Any null or non-string value becomes an empty document.
            string? text = e.NewValue as string ?? string.Empty;
            // Clearing and re-adding blocks raises the RichTextBox's TextChanged, which skips the
            // Text write-back because the flag is set but still raises TextContentChanged.
            ctrl.RichEditor.Document.Blocks.Clear();
            ctrl.RichEditor.Document.Blocks.Add(new Paragraph(new Run(text)));
            // Turning undo off and on again empties the undo stack, so the user cannot undo back
            // past a programmatic load.
            ctrl.RichEditor.IsUndoEnabled = false;
            ctrl.RichEditor.IsUndoEnabled = true;
            ctrl._suppressTextChanged = false;
        }
    }

    public bool IsModified
    {
        get => (bool)GetValue(IsModifiedProperty);
        set => SetValue(IsModifiedProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RichTextEditorControl ctrl)
        {
            ctrl.RichEditor.IsReadOnly = (bool)e.NewValue;
        }
    }

    public event EventHandler? TextContentChanged;

    private void OnRichEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_suppressTextChanged)
        {
            _suppressTextChanged = true;
            // Only plain text is read, so bold, italic or underline applied by the commands below
            // never reaches Text and is lost when Text is next set.
            var documentText = new TextRange(RichEditor.Document.ContentStart, RichEditor.Document.ContentEnd).Text;
            // RichTextBox documents always end with a paragraph terminator;
            // surfacing it as a trailing "\r\n" would alter the serialized
            // document on every rich-mode round-trip.
            if (documentText.EndsWith("\r\n", StringComparison.Ordinal))
            {
                // For example, a document showing "ab" reads as "ab\r\n" and is stored as "ab".
                documentText = documentText[..^2];
            }

            // Set under the flag so OnTextPropertyChanged does not rebuild the document, which
            // would otherwise discard the caret and formatting on every keystroke.
            Text = documentText;
            IsModified = true;
            _suppressTextChanged = false;
        }

        TextContentChanged?.Invoke(this, EventArgs.Empty);
    }

    public System.Windows.Controls.RichTextBox GetRichTextBox() => RichEditor;

    public void FocusEditor()
    {
        RichEditor.Focus();
    }

    public void ApplyBold()
    {
        // Each toggle acts on the RichTextBox's current selection through the standard editing
        // commands.
        EditingCommands.ToggleBold.Execute(null, RichEditor);
    }

    public void ApplyItalic()
    {
        EditingCommands.ToggleItalic.Execute(null, RichEditor);
    }

    public void ApplyUnderline()
    {
        EditingCommands.ToggleUnderline.Execute(null, RichEditor);
    }

    public void ApplyThemeColors(Brush? background, Brush? foreground)
    {
        RichEditor.Background = background;
        RichEditor.Foreground = foreground;
        // The caret uses the foreground brush so it stays visible against the themed background.
        RichEditor.CaretBrush = foreground;
    }

    public void ApplyEditorSettings(FontFamily fontFamily, double fontSize)
    {
        RichEditor.FontFamily = fontFamily;
        ApplyFontSize(fontSize);
    }

    public void ApplyFontSize(double fontSize)
    {
        RichEditor.FontSize = fontSize;
    }
}
