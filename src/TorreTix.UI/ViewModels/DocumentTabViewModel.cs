/*
 * Holds the editor state of one open document tab: its text, dirty flag, editing mode, syntax
 * highlighting and caret position. Each text edit marks the tab dirty and copies the text back
 * into the document model. A dirty change refreshes the header so its "*" appears. The switch
 * commands change the editing mode, which picks the highlighting again: Markdown gets the markdown
 * definition, Code picks one by the file's extension, and any other mode gets none.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Editor.Services;

namespace TorreTix.UI.ViewModels;

public partial class DocumentTabViewModel : ObservableObject
{
    public DocumentTabViewModel(DocumentModel document)
    {
        _document = document;
        // Sets the backing field, not Content, so OnContentChanged does not run and a newly opened
        // tab starts out clean.
        _content = document.Content;
        _editingMode = GetDefaultEditingMode(document.DocumentType);
        // Needed here because setting the field above skips OnEditingModeChanged, so highlighting
        // would otherwise never be picked for the first mode.
        UpdateSyntaxHighlighting();
    }

    public string TabId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>Tab header text: filename + dirty indicator "*"</summary>
    public string Header => IsDirty ? $"{Document.FileName} *" : Document.FileName;

    /// <summary>Tab tooltip: full file path</summary>
    public string ToolTip => !string.IsNullOrEmpty(Document.FilePath) ? Document.FilePath : Document.FileName;

    [RelayCommand]
    private void SwitchToWysiwyg() => EditingMode = EditingMode.Wysiwyg;

    [RelayCommand]
    private void SwitchToMarkdown() => EditingMode = EditingMode.Markdown;

    [RelayCommand]
    private void SwitchToCode() => EditingMode = EditingMode.Code;

    private void UpdateSyntaxHighlighting()
    {
        SyntaxHighlighting = EditingMode switch
        {
            EditingMode.Markdown => HighlightingService.GetMarkdownHighlighting(),
            EditingMode.Code => GetCodeHighlighting(),
            _ => null
        };
    }

    private IHighlightingDefinition? GetCodeHighlighting()
    {
        var ext = Path.GetExtension(Document.FilePath);
        return HighlightingService.GetHighlightingForExtension(ext);
    }

    private static EditingMode GetDefaultEditingMode(DocumentType docType)
    {
        // Markdown is the default editing mode for all document types.
        return EditingMode.Markdown;
    }

    [ObservableProperty] private DocumentModel _document = null!;
    [ObservableProperty] private string _content = string.Empty;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private EditingMode _editingMode = EditingMode.Markdown;
    [ObservableProperty] private IHighlightingDefinition? _syntaxHighlighting;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private int _caretLine = 1;
    [ObservableProperty] private int _caretColumn = 1;

    partial void OnContentChanged(string value)
    {
        // Every change marks the tab dirty, even one that puts back the original text.
        IsDirty = true;
        Document.Content = value;
    }

    /// <summary>
    /// Header is computed, so bindings only refresh it when this notification is raised by hand.
    /// </summary>
    partial void OnIsDirtyChanged(bool value) => OnPropertyChanged(nameof(Header));

    partial void OnEditingModeChanged(EditingMode value)
    {
        UpdateSyntaxHighlighting();
    }
}
