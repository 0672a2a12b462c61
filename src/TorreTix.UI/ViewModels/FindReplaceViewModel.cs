using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Services;

namespace TorreTix.UI.ViewModels;

public partial class FindReplaceViewModel : ObservableObject
{
    private readonly FindReplaceService _findService = new FindReplaceService();
    /// <summary>
    /// One options instance is reused, and SyncOptions copies the current fields into it before
    /// every service call.
    /// </summary>
    private readonly FindReplaceOptions _options = new FindReplaceOptions();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _replaceText = string.Empty;
    [ObservableProperty] private bool _matchCase;
    [ObservableProperty] private bool _wholeWord;
    [ObservableProperty] private bool _useRegex;
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _showReplace;
    /// <summary>
    /// Holds the start offset of the last selected match, or -1 when there is none.
    /// </summary>
    [ObservableProperty] private int _currentMatchIndex = -1;
    [ObservableProperty] private int _totalMatches;
    [ObservableProperty] private string _matchInfo = string.Empty;

    /// <summary>
    /// Set by the view. While these are unset, searches run over empty text and nothing is selected
    /// or written back.
    /// </summary>
    public System.Func<string>? GetEditorText { get; set; }
    public System.Action<int, int>? SelectText { get; set; }
    public System.Action<string>? SetEditorText { get; set; }
    public System.Action? FocusSearchBox { get; set; }

    /// <summary>
    /// A new search term starts again from the top, while option changes only recount the matches.
    /// </summary>
    partial void OnSearchTextChanged(string value) { CurrentMatchIndex = -1; UpdateMatches(); }
    partial void OnMatchCaseChanged(bool value) => UpdateMatches();
    partial void OnWholeWordChanged(bool value) => UpdateMatches();
    partial void OnUseRegexChanged(bool value) => UpdateMatches();

    [RelayCommand]
    private void ShowFind()
    {
        IsVisible = true;
        ShowReplace = false;
        FocusSearchBox?.Invoke();
    }

    [RelayCommand]
    private void ShowFindReplace()
    {
        IsVisible = true;
        ShowReplace = true;
        FocusSearchBox?.Invoke();
    }

    [RelayCommand]
    private void Close()
    {
        IsVisible = false;
    }

    [RelayCommand]
    private void FindNext()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        SyncOptions();
        // Searching from one past the last match moves on with each press, and from -1 it starts
        // at offset 0.
        var match = _findService.FindNext(text, _options, CurrentMatchIndex + 1);
        if (match is not null)
        {
            CurrentMatchIndex = match.StartOffset;
            SelectText?.Invoke(match.StartOffset, match.Length);
        }
    }

    [RelayCommand]
    private void FindPrevious()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        SyncOptions();
        var match = _findService.FindPrevious(text, _options, CurrentMatchIndex);
        if (match is not null)
        {
            CurrentMatchIndex = match.StartOffset;
            SelectText?.Invoke(match.StartOffset, match.Length);
        }
    }

    [RelayCommand]
    private void ReplaceNext()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        SyncOptions();
        var result = _findService.ReplaceNext(text, _options, CurrentMatchIndex);
        if (result is null) return;
        SetEditorText?.Invoke(result.Text);
        // Stored one before NextOffset because FindNext adds one, so the next search resumes at
        // NextOffset.
        CurrentMatchIndex = result.NextOffset - 1;
        UpdateMatches();
    }

    [RelayCommand]
    private void ReplaceAll()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        SyncOptions();
        var result = _findService.ReplaceAll(text, _options);
        // Only changed text is pushed back to the editor.
        if (result != text)
        {
            SetEditorText?.Invoke(result);
            UpdateMatches();
        }
    }

    /// <summary>
    /// Recounts only, leaving the selection and CurrentMatchIndex alone.
    /// </summary>
    private void UpdateMatches()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        SyncOptions();
        var matches = _findService.FindAll(text, _options);
        TotalMatches = matches.Count;
        MatchInfo = TotalMatches > 0 ? $"{TotalMatches} matches" : "No matches";
    }

    private void SyncOptions()
    {
        _options.SearchText = SearchText;
        _options.ReplaceText = ReplaceText;
        _options.MatchCase = MatchCase;
        _options.WholeWord = WholeWord;
        _options.UseRegex = UseRegex;
    }
}
