// Stand-in for ICSharpCode.AvalonEdit.Document (not served), written from TorreTix's calls:
// a text model with lines, offsets, change events, anchors, segments and undo.
namespace ICSharpCode.AvalonEdit.Document;

public class TextDocument
{
    private string _text = string.Empty;
    private List<int>? _lineStarts;
    private readonly List<WeakReference<TextAnchor>> _anchors = new();
    private readonly Stack<(int Offset, string Removed, string Inserted)> _undo = new();
    private readonly Stack<(int Offset, string Removed, string Inserted)> _redo = new();
    private bool _undoing;

    public event EventHandler<DocumentChangeEventArgs>? Changed;

    /// <summary>Raised before <see cref="Changed"/> with (offset, removed, inserted), so positions
    /// held by the editor parts have moved when outside handlers run.</summary>
    internal event Action<int, int, int>? Updating;

    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? string.Empty);
    }

    public int TextLength => _text.Length;

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    public char GetCharAt(int offset) => _text[offset];

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    /// <summary>
    /// Accepts calls from any thread; AvalonEdit's TextDocument throws InvalidOperationException
    /// when used off the thread that owns it.
    /// </summary>
    public void Replace(int offset, int length, string text)
    {
        // Null text counts as empty here, unlike AvalonEdit, which throws ArgumentNullException,
        // so Text, Insert and Replace given null behave differently.
        text ??= string.Empty;
        if (offset < 0 || length < 0 || offset + length > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"Range {offset}+{length} is outside the document (length {_text.Length}).");
        if (length == 0 && text.Length == 0)
            return;

        string removed = _text.Substring(offset, length);
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lineStarts = null;

        if (!_undoing)
        {
            _undo.Push((offset, removed, text));
            _redo.Clear();
        }

        _anchors.RemoveAll(weak => !weak.TryGetTarget(out var anchor) || anchor.IsDeleted);
        foreach (var weak in _anchors)
            if (weak.TryGetTarget(out var anchor))
                anchor.Update(offset, length, text.Length);

        Updating?.Invoke(offset, length, text.Length);
        Changed?.Invoke(this, new DocumentChangeEventArgs(offset, length, text.Length));
    }

    public TextAnchor CreateAnchor(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));
        var anchor = new TextAnchor(offset);
        _anchors.Add(new WeakReference<TextAnchor>(anchor));
        return anchor;
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));
        var starts = LineStarts();
        int index = starts.BinarySearch(offset);
        if (index < 0)
            index = ~index - 1;
        return LineAt(index);
    }

    public int GetOffset(TextLocation location)
    {
        var starts = LineStarts();
        // A line number outside the document is clamped to the first or last line here; AvalonEdit
        // throws ArgumentOutOfRangeException for it.
        var line = LineAt(Math.Clamp(location.Line, 1, starts.Count) - 1);
        return line.Offset + Math.Clamp(location.Column - 1, 0, line.Length);
    }

    /// <summary>Every line, first to last.</summary>
    internal IReadOnlyList<DocumentLine> Lines => Enumerable.Range(0, LineStarts().Count).Select(LineAt).ToList();

    internal bool Undo() => Step(_undo, _redo);

    internal bool Redo() => Step(_redo, _undo);

    internal void ClearUndo()
    {
        _undo.Clear();
        _redo.Clear();
    }

    // Undo applies the inverse of the last change; redo applies it again.
    private bool Step(Stack<(int Offset, string Removed, string Inserted)> from, Stack<(int Offset, string Removed, string Inserted)> to)
    {
        if (from.Count == 0)
            return false;
        var (offset, removed, inserted) = from.Pop();
        _undoing = true;
        try
        {
            Replace(offset, inserted.Length, removed);
        }
        finally
        {
            _undoing = false;
        }
        to.Push((offset, inserted, removed));
        return true;
    }

    private DocumentLine LineAt(int index)
    {
        var starts = LineStarts();
        int start = starts[index];
        int end = index + 1 < starts.Count ? starts[index + 1] : _text.Length;
        // The line's length leaves out its delimiter (\r\n, \n or \r).
        if (end > start && index + 1 < starts.Count)
            end -= end - 1 > start && _text[end - 1] == '\n' && _text[end - 2] == '\r' ? 2 : 1;
        // A new DocumentLine is made on every call, unlike AvalonEdit, whose lines are lasting
        // objects, so two lookups of the same line are different objects here.
        return new DocumentLine(index + 1, start, end - start);
    }

    private List<int> LineStarts()
    {
        if (_lineStarts != null)
            return _lineStarts;
        var starts = new List<int> { 0 };
        for (int i = 0; i < _text.Length; i++)
        {
            char c = _text[i];
            if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
                i++;
            if (c == '\n' || c == '\r')
                starts.Add(i + 1);
        }
        return _lineStarts = starts;
    }

    /// <summary>Where a position ends up after a change: before it it stays, at or after the
    /// end of the removed text it shifts; at the change's start or inside removed text it goes
    /// before or after the inserted text.</summary>
    internal static int MovePosition(int position, int offset, int removed, int inserted, bool afterInsertion)
    {
        if (position < offset)
            return position;
        if (position > offset + removed || (removed > 0 && position == offset + removed))
            return position - removed + inserted;
        return afterInsertion ? offset + inserted : offset;
    }
}

public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber, int offset, int length)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
    }

    /// <summary>1-based.</summary>
    public int LineNumber { get; }
    public int Offset { get; }
    /// <summary>Length without the line delimiter.</summary>
    public int Length { get; }
    public int EndOffset => Offset + Length;
}

public class TextChangeEventArgs : EventArgs
{
    public TextChangeEventArgs(int offset, int removalLength, int insertionLength)
    {
        Offset = offset;
        RemovalLength = removalLength;
        InsertionLength = insertionLength;
    }

    public int Offset { get; }
    public int RemovalLength { get; }
    public int InsertionLength { get; }
}

public class DocumentChangeEventArgs : TextChangeEventArgs
{
    public DocumentChangeEventArgs(int offset, int removalLength, int insertionLength)
        : base(offset, removalLength, insertionLength)
    {
    }
}

public enum AnchorMovementType
{
    Default,
    BeforeInsertion,
    AfterInsertion
}

/// <summary>An offset that follows edits; deleted when the text around it is removed.</summary>
public sealed class TextAnchor
{
    private int _offset;

    internal TextAnchor(int offset) => _offset = offset;

    public AnchorMovementType MovementType { get; set; }
    public bool IsDeleted { get; private set; }
    public int Offset => _offset;

    internal void Update(int offset, int removed, int inserted)
    {
        if (_offset > offset && _offset < offset + removed)
            IsDeleted = true;
        _offset = TextDocument.MovePosition(_offset, offset, removed, inserted,
            MovementType != AnchorMovementType.BeforeInsertion);
    }
}

public interface ISegment
{
    int Offset { get; }
    int Length { get; }
}

public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset => StartOffset + Length;
    int ISegment.Offset => StartOffset;
}

/// <summary>Segments whose offsets follow the document's edits: text inserted at a segment's
/// start or end stays outside it.</summary>
public class TextSegmentCollection<T> : IEnumerable<T> where T : TextSegment
{
    private readonly List<T> _segments = new();

    public TextSegmentCollection(TextDocument document)
    {
        // Subscribed strongly, so the collection lives as long as the document; AvalonEdit's
        // collection listens through a weak event.
        document.Updating += OnUpdating;
    }

    public int Count => _segments.Count;

    /// <summary>
    /// Adding a segment twice, or to two collections, is accepted here; AvalonEdit throws
    /// ArgumentException.
    /// </summary>
    public void Add(T item) => _segments.Add(item);

    public bool Remove(T item) => _segments.Remove(item);

    public System.Collections.ObjectModel.ReadOnlyCollection<T> FindSegmentsContaining(int offset)
        => _segments.Where(s => s.StartOffset <= offset && offset <= s.EndOffset).ToList().AsReadOnly();

    public IEnumerator<T> GetEnumerator() => _segments.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private void OnUpdating(int offset, int removed, int inserted)
    {
        foreach (var segment in _segments)
        {
            int start = TextDocument.MovePosition(segment.StartOffset, offset, removed, inserted, afterInsertion: true);
            int end = TextDocument.MovePosition(segment.EndOffset, offset, removed, inserted, afterInsertion: false);
            segment.StartOffset = start;
            segment.Length = Math.Max(0, end - start);
        }
    }
}
