// Stand-in for ICSharpCode.AvalonEdit.CodeCompletion (not served), written from TorreTix's calls:
// a small window listing the entries; Enter or a double click completes at the caret.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public class CompletionWindow : Window
{
    private readonly TextArea _textArea;

    public CompletionWindow(TextArea textArea)
    {
        _textArea = textArea;
        Owner = Window.GetWindow(textArea);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Centred on its owner, whereas AvalonEdit places the completion window at the caret.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new ListBox
        {
            ItemsSource = CompletionList.CompletionData,
            DisplayMemberPath = nameof(ICompletionData.Content),
        };
        list.MouseDoubleClick += (_, e) => Complete(list.SelectedItem, e);
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Complete(list.SelectedItem, e);
            else if (e.Key == Key.Escape)
                Close();
        };
        Content = list;
    }

    public CompletionList CompletionList { get; } = new();

    private void Complete(object? item, EventArgs e)
    {
        if (item is not ICompletionData data)
            return;
        // An empty segment at the caret is passed here; AvalonEdit passes the range from the
        // window's StartOffset to its EndOffset.
        data.Complete(_textArea, new TextSegment { StartOffset = _textArea.Caret.Offset }, e);
        Close();
    }
}

public class CompletionList
{
    public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();
}

public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    object Content { get; }
    object Description { get; }
    double Priority { get; }

    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}
