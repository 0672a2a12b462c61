/*
 * Builds EditorAnnotation records from an editor selection for three kinds: insertion, deletion
 * and comment. Each factory checks only that start and length are not negative. It swaps null text
 * and author for empty strings, stamps the current UTC time, and sets Id to 0 and IsResolved to
 * false. Nothing is checked against the document's length.
 */
using System;
using TorreTix.Core.Services;

namespace TorreTix.Editor.Annotations;

public class AnnotationCommandHandler
{
    public EditorAnnotation MarkSelectionAsInsertion(int selectionStart, int selectionLength, string selectedText, string author)
    {
        if (selectionStart < 0)
            throw new ArgumentOutOfRangeException(nameof(selectionStart));
        // A zero length passes, though AnnotationLayer skips zero-length annotations when drawing.
        if (selectionLength < 0)
            throw new ArgumentOutOfRangeException(nameof(selectionLength));

        // For an insertion the selected text is kept as the replacement text and the original text
        // stays null.
        return new EditorAnnotation(
            Id: 0,
            RangeStart: selectionStart,
            RangeLength: selectionLength,
            Type: AnnotationType.Insert,
            Author: author ?? string.Empty,
            CommentText: string.Empty,
            OriginalText: null,
            ReplacementText: selectedText ?? string.Empty,
            CreatedAt: DateTime.UtcNow,
            IsResolved: false);
    }

    public EditorAnnotation MarkSelectionAsDeletion(int selectionStart, int selectionLength, string selectedText, string author)
    {
        if (selectionStart < 0)
            throw new ArgumentOutOfRangeException(nameof(selectionStart));
        if (selectionLength < 0)
            throw new ArgumentOutOfRangeException(nameof(selectionLength));

        // For a deletion the selected text is kept as the original text and the replacement text
        // stays null.
        return new EditorAnnotation(
            Id: 0,
            RangeStart: selectionStart,
            RangeLength: selectionLength,
            Type: AnnotationType.Delete,
            Author: author ?? string.Empty,
            CommentText: string.Empty,
            OriginalText: selectedText ?? string.Empty,
            ReplacementText: null,
            CreatedAt: DateTime.UtcNow,
            IsResolved: false);
    }

    public EditorAnnotation AddCommentToSelection(int selectionStart, int selectionLength, string commentText, string author)
    {
        if (selectionStart < 0)
            throw new ArgumentOutOfRangeException(nameof(selectionStart));
        if (selectionLength < 0)
            throw new ArgumentOutOfRangeException(nameof(selectionLength));

        // A comment keeps neither text, only the comment itself.
        return new EditorAnnotation(
            Id: 0,
            RangeStart: selectionStart,
            RangeLength: selectionLength,
            Type: AnnotationType.Comment,
            Author: author ?? string.Empty,
            CommentText: commentText ?? string.Empty,
            OriginalText: null,
            ReplacementText: null,
            CreatedAt: DateTime.UtcNow,
            IsResolved: false);
    }
}
