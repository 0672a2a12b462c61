/*
 * Mirrors the editor's annotation list into row view models and a summary line, rebuilding both
 * whenever the collection changes or the editor raises its annotations-updated event. Each row
 * formats one annotation for display, builds a text excerpt around its range from the selected
 * tab's content, and hands jump, resolve and delete to the editor's commands. Dispose detaches
 * both handlers, after which the panel stops refreshing.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Services;

namespace TorreTix.UI.ViewModels;

public partial class AnnotationsPanelViewModel : ObservableObject, IDisposable
{
    private readonly EditorViewModel _editor;
    private bool _disposed;

    public ObservableCollection<AnnotationRowViewModel> Items { get; } = new();

    [ObservableProperty]
    private string _summaryText = "No annotations";

    public AnnotationsPanelViewModel(EditorViewModel editor)
    {
        _editor = editor;
        _editor.Annotations.CollectionChanged += OnAnnotationsChanged;
        _editor.AnnotationsUpdated += OnAnnotationsUpdated;
        // Fills rows and summary right away, since neither event fires for annotations that
        // already exist.
        Refresh();
    }

    private void OnAnnotationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnAnnotationsUpdated(object? sender, EventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// Discards and recreates every row instead of patching, so each range preview is recomputed
    /// against the current tab text; e.g. 3 inserts and 1 delete give "4 total · 3 insert · 1
    /// delete · 0 comment".
    /// </summary>
    private void Refresh()
    {
        Items.Clear();
        foreach (var annotation in _editor.Annotations)
            Items.Add(new AnnotationRowViewModel(annotation, _editor));

        var inserts = _editor.Annotations.Count(a => a.Type == AnnotationType.Insert);
        var deletes = _editor.Annotations.Count(a => a.Type == AnnotationType.Delete);
        var comments = _editor.Annotations.Count(a => a.Type == AnnotationType.Comment);

        SummaryText = _editor.Annotations.Count == 0
            ? "No annotations"
            : $"{_editor.Annotations.Count} total · {inserts} insert · {deletes} delete · {comments} comment";
    }

    public void Dispose()
    {
        // A second call returns early, so handlers are detached only once.
        if (_disposed)
            return;

        _disposed = true;
        _editor.Annotations.CollectionChanged -= OnAnnotationsChanged;
        _editor.AnnotationsUpdated -= OnAnnotationsUpdated;
    }
}

public partial class AnnotationRowViewModel : ObservableObject
{
    private readonly EditorViewModel _editor;

    public EditorAnnotation Annotation { get; }

    public int Id => Annotation.Id;

    /// <summary>
    /// A null or empty author shows as "TorreTix".
    /// </summary>
    public string Author => string.IsNullOrEmpty(Annotation.Author) ? "TorreTix" : Annotation.Author;

    /// <summary>
    /// Any type other than Insert or Delete is labelled "Comment".
    /// </summary>
    public string TypeLabel => Annotation.Type switch
    {
        AnnotationType.Insert => "Insert",
        AnnotationType.Delete => "Delete",
        _ => "Comment"
    };

    public string CreatedDisplay => Annotation.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public string CommentText => Annotation.CommentText ?? string.Empty;

    public bool IsResolved => Annotation.IsResolved;

    public string ResolveLabel => Annotation.IsResolved ? "Reopen" : "Resolve";

    /// <summary>
    /// Computed once in the constructor, so it changes only when Refresh rebuilds the row.
    /// </summary>
    public string RangePreview { get; }

    public AnnotationRowViewModel(EditorAnnotation annotation, EditorViewModel editor)
    {
        Annotation = annotation;
        _editor = editor;
        RangePreview = BuildRangePreview(annotation, editor);
    }

    private static string BuildRangePreview(EditorAnnotation annotation, EditorViewModel editor)
    {
        var content = editor.SelectedTab?.Content ?? string.Empty;
        // With an empty range, a start outside the text, or no selected tab, falls back to the
        // stored original text, then the replacement text.
        if (annotation.RangeLength <= 0 || annotation.RangeStart < 0 || annotation.RangeStart >= content.Length)
            return annotation.OriginalText ?? annotation.ReplacementText ?? string.Empty;

        const int context = 12;
        var start = annotation.RangeStart;
        // Clamps a range that runs past the end of the text.
        var end = Math.Min(content.Length, annotation.RangeStart + annotation.RangeLength);
        // Takes up to 12 characters each side; e.g. start 5, length 4, text length 100 gives left
        // 0, end 9, right 21, so no leading "..." but a trailing one.
        var left = Math.Max(0, start - context);
        var right = Math.Min(content.Length, end + context);

        // Newlines become spaces so the preview stays on one line.
        var before = content.Substring(left, start - left).Replace('\n', ' ');
        var selected = content.Substring(start, end - start).Replace('\n', ' ');
        var after = content.Substring(end, right - end).Replace('\n', ' ');

        var prefix = left > 0 ? "..." : string.Empty;
        var suffix = right < content.Length ? "..." : string.Empty;
        return $"{prefix}{before}[{selected}]{after}{suffix}";
    }

    [RelayCommand]
    private void Jump()
    {
        // Passes the annotation itself, and the editor's command does the work.
        _editor.JumpToAnnotationCommand.Execute(Annotation);
    }

    [RelayCommand]
    private void Resolve()
    {
        _editor.ResolveAnnotationCommand.Execute(Annotation);
    }

    [RelayCommand]
    private void Delete()
    {
        _editor.DeleteAnnotationCommand.Execute(Annotation);
    }
}
