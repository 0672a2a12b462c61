/*
 * Drives a thesaurus panel. A lookup trims the search text, records it in a capped history and
 * clears old results. It fills WordNet groups from the offline service when that is loaded, then
 * runs three Datamuse queries (synonyms, antonyms, rhymes) together, each checking a cache keyed
 * by text and kind before calling the API. Flags derived afterwards gate the spintax commands,
 * which join the source word with offline and online synonyms into a {a|b|c} string that is raised
 * to the editor or copied. AI suggestions stream from the active LLM adapter, and a shared
 * cancellation source lets only the newest request update the UI.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Web.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// ViewModel for the Word Gems / Thesaurus panel — WordNet offline + Datamuse online dual-layer system.
/// </summary>
public partial class ThesaurusViewModel : ObservableObject
{
    /// <summary>
    /// Offline lookups go through this service only when its IsLoaded is true; the Datamuse
    /// services below are queried on every word lookup.
    /// </summary>
    private readonly IThesaurusService _thesaurusService;
    private readonly WordNetDataService _wordNetDataService;
    private readonly DatamuseApiService _datamuseApiService;
    /// <summary>
    /// Every use of the cache is null-conditional, so without a cache each Datamuse query goes to
    /// the API and nothing is stored.
    /// </summary>
    private readonly DatamuseCacheService _datamuseCacheService;

    /// <summary>Built-in LLM adapter used for thesaurus AI suggestions.</summary>
    private readonly ILlmService _builtInLlm;
    /// <summary>Ollama LLM service.</summary>
    private readonly ILlmService _ollamaLlm;
    /// <summary>Cancellation source for the in-flight AI synonym request.</summary>
    private CancellationTokenSource? _aiCts;

    /// <summary>Fires when "Generate Spintax" should be sent to the editor.</summary>
    public event EventHandler<string>? SendToEditorRequested;

    // ── Observable Properties ───────────────────────────────

    [ObservableProperty]
    private ThesaurusMode _activeMode = ThesaurusMode.WordLookup;

    /// <summary>
    /// Read by LookupAsync and AiSuggestSynonymsAsync; LookupWord and HistoryLookup overwrite it
    /// before starting a lookup.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _downloadProgress = string.Empty;

    [ObservableProperty]
    private bool _isDownloadingWordNet;

    [ObservableProperty]
    private string _statusText = "Ready";

    /// <summary>
    /// True only for WordNet groups or online synonyms, not for antonyms or rhymes; changing it
    /// re-queries CanExecute so the spintax buttons enable or disable with it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateSpintaxCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopySpintaxCommand))]
    private bool _hasResults;

    /// <summary>
    /// Broader than HasResults: also true when only antonyms or rhymes came back.
    /// </summary>
    [ObservableProperty]
    private bool _hasAnyResults;

    /// <summary>
    /// Set before results arrive; CollectSpintaxWords puts it first, so it leads every generated
    /// spintax.
    /// </summary>
    [ObservableProperty]
    private string _lastLookedUpWord = string.Empty;

    /// <summary>Text input for reverse dictionary lookup.</summary>
    [ObservableProperty]
    private string _reverseSearchText = string.Empty;

    // ── UI Toggles ───────────────────────────────────────

    [ObservableProperty]
    private bool _showHistory;

    [ObservableProperty]
    private bool _showRhymes;

    [ObservableProperty]
    private bool _showAiSuggestions;

    /// <summary>
    /// Cleared only by the request that still owns _aiCts, so a superseded request cannot hide the
    /// indicator of its replacement.
    /// </summary>
    [ObservableProperty]
    private bool _isAiGenerating;

    [ObservableProperty]
    private string _aiStatusText = string.Empty;

    /// <summary>
    /// Each throttled report replaces the whole text with the buffer so far rather than appending a
    /// fragment.
    /// </summary>
    [ObservableProperty]
    private string _aiResultText = string.Empty;

    // ── Collections ─────────────────────────────────────────

    /// <summary>WordNet results grouped by part of speech.</summary>
    public ObservableCollection<ThesaurusResultGroup> WordNetResults { get; } = [];

    /// <summary>Online synonyms from Datamuse.</summary>
    public ObservableCollection<DatamuseWordItem> OnlineSynonyms { get; } = [];

    /// <summary>Online antonyms from Datamuse.</summary>
    public ObservableCollection<DatamuseWordItem> Antonyms { get; } = [];

    /// <summary>Rhymes from Datamuse.</summary>
    public ObservableCollection<DatamuseWordItem> Rhymes { get; } = [];

    /// <summary>Reverse dictionary results.</summary>
    public ObservableCollection<DatamuseWordItem> ReverseResults { get; } = [];

    /// <summary>Recent lookup history.</summary>
    public ObservableCollection<string> LookupHistory { get; } = [];

    /// <summary>Whether WordNet data files are installed.</summary>
    public bool IsWordNetInstalled => _wordNetDataService.IsInstalled();

    /// <summary>Whether WordNet is loaded into memory.</summary>
    public bool IsWordNetLoaded => _thesaurusService.IsLoaded;

    /// <summary>Display text for WordNet status.</summary>
    public string WordNetStatusDisplay => _thesaurusService.IsLoaded
        ? "Offline dictionary ready"
        : IsWordNetInstalled ? "Offline dictionary available" : "Online only — download for richer results";

    /// <summary>Shows the WordNet state anew, after a download or the start's load.</summary>
    public void RefreshWordNetStatus()
    {
        // These properties are computed with no backing fields, so nothing raises their change
        // notifications unless this is called; IsWordNetInstalled re-queries the data service on
        // every read.
        OnPropertyChanged(nameof(IsWordNetInstalled));
        OnPropertyChanged(nameof(IsWordNetLoaded));
        OnPropertyChanged(nameof(WordNetStatusDisplay));
    }

    /// <summary>Active LLM adapter used for thesaurus AI suggestions.</summary>
    private ILlmService ActiveLlmService => LlmPromptBuilder.SelectActive(_builtInLlm, _ollamaLlm);

    // ── Constructor (DI) ────────────────────────────────────

    public ThesaurusViewModel(
        IThesaurusService thesaurusService,
        WordNetDataService wordNetDataService,
        DatamuseApiService datamuseApiService,
        DatamuseCacheService datamuseCacheService,
        TorreTix.Core.Services.LlamaSharpLlmService builtInLlm,
        TorreTix.Core.Services.OllamaLlmService ollamaLlm)
    {
        // The LLM parameters are concrete types but are stored as ILlmService so ActiveLlmService
        // can choose between them.
        _thesaurusService = thesaurusService;
        _wordNetDataService = wordNetDataService;
        _datamuseApiService = datamuseApiService;
        _datamuseCacheService = datamuseCacheService;
        _builtInLlm = builtInLlm;
        _ollamaLlm = ollamaLlm;
    }

    // ── Parameterless constructor (design-time) ─────────────

    public ThesaurusViewModel()
    {
        // The stub reports IsLoaded false and returns no results, so WordNetStatusDisplay and
        // LookupAsync take their no-offline-data paths.
        _thesaurusService = new StubThesaurusService();
        _wordNetDataService = new WordNetDataService(null!);
        _datamuseApiService = new DatamuseApiService(null!);
        _datamuseCacheService = null!;
        _builtInLlm = null!;
        _ollamaLlm = null!;
    }

    // ── Actions ─────────────────────────────────────────────

    /// <summary>Switch the active tool mode.</summary>
    public void SetMode(ThesaurusMode mode) => ActiveMode = mode;

    [RelayCommand]
    private async Task LookupAsync()
    {
        // Whitespace-only input trims to empty and returns before any state changes.
        var word = SearchText?.Trim();
        if (string.IsNullOrEmpty(word)) return;

        IsLoading = true;
        StatusText = $"Looking up \"{word}\"...";

        try
        {
            // The word is recorded in the history before results are cleared, so it stays listed
            // even if the lookup later throws.
            LastLookedUpWord = word;
            AddToHistory(word);

            // Clear all results
            WordNetResults.Clear();
            // Collections must be emptied before the Datamuse helpers start, because each helper
            // only appends.
            OnlineSynonyms.Clear();
            Antonyms.Clear();
            Rhymes.Clear();

            // 1. WordNet offline lookup
            if (_thesaurusService.IsLoaded)
            {
                // WordNet runs synchronously first, so its groups appear before any online
                // results.
                var wordNetResults = _thesaurusService.Lookup(word);
                foreach (var result in wordNetResults)
                {
                    WordNetResults.Add(new ThesaurusResultGroup
                    {
                        PartOfSpeech = result.PartOfSpeech,
                        Definition = result.Definition,
                        Synonyms = new ObservableCollection<string>(result.Synonyms),
                        Antonyms = new ObservableCollection<string>(result.Antonyms)
                    });
                }
            }

            // 2. Datamuse online lookup (parallel)
            var synTask = LookupDatamuseSynonymsAsync(word);
            // All three tasks start before any is awaited, so the requests overlap; each helper
            // swallows its own exceptions, so WhenAll finishes even if Datamuse fails.
            var antTask = LookupDatamuseAntonymsAsync(word);
            var rhyTask = LookupDatamuseRhymesAsync(word);

            await Task.WhenAll(synTask, antTask, rhyTask);

            // Flags are derived only after all three helpers have filled their collections.
            UpdateResultFlags();

            // Switch to synonym tab
            ActiveMode = ThesaurusMode.WordLookup;

            // Sources are summed without removing duplicates: WordNet groups with 3 and 2 synonyms
            // plus 4 online synonyms report 9, even if some words repeat.
            var synCount = WordNetResults.Sum(r => r.Synonyms.Count) + OnlineSynonyms.Count;
            var antCount = WordNetResults.Sum(r => r.Antonyms.Count) + Antonyms.Count;
            // A word with only rhymes or antonyms still shows "No results", because HasResults
            // ignores those lists.
            StatusText = HasResults
                ? $"\"{word}\" — {synCount} synonyms, {antCount} antonyms, {Rhymes.Count} rhymes"
                : $"No results for \"{word}\"";
        }
        catch (Exception ex)
        {
            // Flags are recomputed so partially filled collections still enable or disable the
            // commands correctly.
            UpdateResultFlags();
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void UpdateResultFlags()
    {
        HasResults = WordNetResults.Count > 0 || OnlineSynonyms.Count > 0;
        HasAnyResults = HasResults || Antonyms.Count > 0 || Rhymes.Count > 0;
    }

    [RelayCommand]
    private async Task ReverseLookupAsync()
    {
        var description = ReverseSearchText?.Trim();
        if (string.IsNullOrEmpty(description)) return;

        IsLoading = true;
        StatusText = $"Reverse lookup: \"{description}\"...";
        // Cleared before the try, so a failed lookup leaves the list empty rather than showing the
        // previous description's results.
        ReverseResults.Clear();

        try
        {
            // The "reverse" kind keeps description entries apart from the synonym, antonym and
            // rhyme entries cached for words.
            var cached = _datamuseCacheService?.GetCached(description, "reverse");
            List<DatamuseResult> results;

            if (cached is not null)
            {
                results = cached;
            }
            else
            {
                results = await _datamuseApiService.GetMeansLikeAsync(description);
                _datamuseCacheService?.Cache(description, "reverse", results);
            }

            // Highest score first; with no cache and an empty API result the list stays empty and
            // the status reports 0.
            foreach (var r in results.OrderByDescending(r => r.Score))
            {
                // Only the first definition is shown; missing or empty definitions become an empty
                // string.
                var def = r.Definitions is { Length: > 0 } ? r.Definitions[0] : string.Empty;
                ReverseResults.Add(new DatamuseWordItem { Word = r.Word, Score = r.Score, Definition = def });
            }

            // The view switches mode only on success; on error the current mode is kept.
            ActiveMode = ThesaurusMode.ReverseDictionary;
            StatusText = $"Reverse lookup — {ReverseResults.Count} results";
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CopyWord(string? word)
    {
        if (string.IsNullOrEmpty(word)) return;
        // Clipboard failures are ignored, and the status then keeps its previous text.
        try
        {
            Clipboard.SetText(word);
            StatusText = $"Copied \"{word}\"";
        }
        catch { /* ignore */ }
    }

    [RelayCommand]
    private void LookupWord(string? word)
    {
        if (string.IsNullOrEmpty(word)) return;
        SearchText = word;
        // Execute starts the async lookup without awaiting it, so this returns at once.
        LookupCommand.Execute(null);
    }

    [RelayCommand(CanExecute = nameof(HasResults))]
    private void GenerateSpintax()
    {
        // Example: source "fast", WordNet "quick", "Fast", "rapid", online "rapid", "swift"
        // collect as fast, quick, Fast, rapid, swift; the case-insensitive Distinct keeps the
        // first spelling, giving {fast|quick|rapid|swift}.
        var allWords = CollectSpintaxWords().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Reached, for example, when the only word is the source word itself, since a one-option
        // spintax would be useless.
        if (allWords.Count < 2)
        {
            StatusText = "Need at least 2 words to generate spintax";
            return;
        }

        var spintax = "{" + string.Join("|", allWords.Distinct(StringComparer.OrdinalIgnoreCase)) + "}";
        // Subscribers decide how the text is inserted; with none attached, only the status
        // changes.
        SendToEditorRequested?.Invoke(this, spintax);
        StatusText = $"Spintax generated with {allWords.Count} variants";
    }

    /// <summary>Copy spintax to clipboard instead of sending to editor.</summary>
    [RelayCommand(CanExecute = nameof(HasResults))]
    private void CopySpintax()
    {
        // Same collection and two-word minimum as GenerateSpintax, but the result goes to the
        // clipboard.
        var allWords = CollectSpintaxWords().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (allWords.Count < 2)
        {
            StatusText = "Need at least 2 words to generate spintax";
            return;
        }

        var spintax = "{" + string.Join("|", allWords.Distinct(StringComparer.OrdinalIgnoreCase)) + "}";
        try
        {
            Clipboard.SetText(spintax);
            StatusText = $"Spintax copied ({allWords.Count} variants)";
        }
        catch { /* ignore */ }
    }

    /// <summary>Collects all words for spintax from WordNet + Datamuse + the source word.</summary>
    private List<string> CollectSpintaxWords()
    {
        // Order is source word, WordNet synonyms, then online synonyms; antonyms, rhymes and
        // reverse results are never included.
        var allWords = new List<string>();

        // Add source word
        if (!string.IsNullOrEmpty(LastLookedUpWord))
            allWords.Add(LastLookedUpWord);

        // Add WordNet synonyms
        foreach (var result in WordNetResults)
        {
            allWords.AddRange(result.Synonyms);
        }

        // Add Datamuse synonyms
        foreach (var item in OnlineSynonyms)
        {
            // WordNet synonyms are added without this check, which is why callers still apply
            // Distinct afterwards.
            if (!allWords.Contains(item.Word, StringComparer.OrdinalIgnoreCase))
                allWords.Add(item.Word);
        }

        return allWords;
    }

    [RelayCommand]
    private async Task DownloadWordNetAsync()
    {
        // Stops a second download from starting while one is running.
        if (IsDownloadingWordNet) return;

        IsDownloadingWordNet = true;
        DownloadProgress = "Starting download...";

        try
        {
            // Progress captures the context of the thread that creates it, so when the command
            // runs on the UI thread the callback can set DownloadProgress directly.
            var progress = new Progress<(int fileIndex, int totalFiles, string fileName, long downloadedBytes, long totalBytes)>(p =>
            {
                // Long arithmetic avoids overflow; 512000 of 2048000 bytes gives 25, and an
                // unknown or zero total shows 0.
                var pct = p.totalBytes > 0 ? (int)(p.downloadedBytes * 100 / p.totalBytes) : 0;
                DownloadProgress = $"File {p.fileIndex}/{p.totalFiles}: {p.fileName} ({pct}%)";
            });

            await _wordNetDataService.DownloadAsync(progress);
            // The data is loaded straight after download; if Load throws, the catch reports a
            // failed download even though the files are present.
            _thesaurusService.Load(_wordNetDataService.DataDirectory);

            // Refreshes the computed status properties now that the data is installed and loaded.
            RefreshWordNetStatus();
            StatusText = "WordNet downloaded and loaded";
            DownloadProgress = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText = $"Download failed: {ex.Message}";
            DownloadProgress = string.Empty;
        }
        finally
        {
            IsDownloadingWordNet = false;
        }
    }

    [RelayCommand]
    private void ClearHistory()
    {
        LookupHistory.Clear();
        StatusText = "History cleared";
    }

    [RelayCommand]
    private void HistoryLookup(string? word)
    {
        if (string.IsNullOrEmpty(word)) return;
        SearchText = word;
        LookupCommand.Execute(null);
    }

    // ── Private Helpers ─────────────────────────────────────

    private async Task LookupDatamuseSynonymsAsync(string word)
    {
        // Any failure here leaves OnlineSynonyms empty without surfacing an error; the cache is
        // written only after a successful API call.
        try
        {
            var cached = _datamuseCacheService?.GetCached(word, "synonym");
            List<DatamuseResult> results;
            if (cached is not null) { results = cached; }
            else
            {
                results = await _datamuseApiService.GetSynonymsAsync(word);
                _datamuseCacheService?.Cache(word, "synonym", results);
            }
            // Sorted by score so the strongest matches are listed first.
            foreach (var r in results.OrderByDescending(r => r.Score))
                OnlineSynonyms.Add(new DatamuseWordItem { Word = r.Word, Score = r.Score });
        }
        catch { }
    }

    private async Task LookupDatamuseAntonymsAsync(string word)
    {
        try
        {
            // Same cache-then-API pattern under the "antonym" kind.
            var cached = _datamuseCacheService?.GetCached(word, "antonym");
            List<DatamuseResult> results;
            if (cached is not null) { results = cached; }
            else
            {
                results = await _datamuseApiService.GetAntonymsAsync(word);
                _datamuseCacheService?.Cache(word, "antonym", results);
            }
            foreach (var r in results.OrderByDescending(r => r.Score))
                Antonyms.Add(new DatamuseWordItem { Word = r.Word, Score = r.Score });
        }
        catch { }
    }

    private async Task LookupDatamuseRhymesAsync(string word)
    {
        try
        {
            // Same cache-then-API pattern under the "rhyme" kind.
            var cached = _datamuseCacheService?.GetCached(word, "rhyme");
            List<DatamuseResult> results;
            if (cached is not null) { results = cached; }
            else
            {
                results = await _datamuseApiService.GetRhymesAsync(word);
                _datamuseCacheService?.Cache(word, "rhyme", results);
            }
            foreach (var r in results.OrderByDescending(r => r.Score))
                Rhymes.Add(new DatamuseWordItem { Word = r.Word, Score = r.Score });
        }
        catch { }
    }

    private void AddToHistory(string word)
    {
        // Remove if exists (move to top)
        var existing = LookupHistory.FirstOrDefault(h => h.Equals(word, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) LookupHistory.Remove(existing);

        // The newest entry goes to the top; the loop below then trims the list to 50 from the
        // oldest end.
        LookupHistory.Insert(0, word);

        // Keep max 50
        while (LookupHistory.Count > 50)
            LookupHistory.RemoveAt(LookupHistory.Count - 1);
    }

    [RelayCommand]
    private async Task AiSuggestSynonymsAsync()
    {
        if (string.IsNullOrWhiteSpace(SearchText)) { AiStatusText = "Enter a word first"; return; }

        var llm = ActiveLlmService;
        // With no usable adapter, this stops before any request state is touched.
        if (llm == null) { AiStatusText = "No AI model loaded"; return; }

        // The new source is created before the old one is cancelled, so the old request's handlers
        // already see a different _aiCts and leave the UI alone.
        var cts = new CancellationTokenSource();
        _aiCts?.Cancel();            // cancel any prior request
        _aiCts = cts;
        IsAiGenerating = true;
        AiStatusText = "Generating...";
        AiResultText = string.Empty;
        // Opens the suggestions panel at the start so streamed text is visible while it arrives.
        ShowAiSuggestions = true;

        try
        {
            var prompt = LlmPromptBuilder.Build(LlmTask.ThesaurusContext, SearchText, null, null);

            // Throttled streaming: build the buffer on a background thread, report ~80ms.
            var progress = new Progress<string>(text =>
            {
                // Late reports from a superseded request are dropped by this identity check.
                if (ReferenceEquals(_aiCts, cts)) AiResultText = text;
            });

            // The streaming loop runs on the thread pool, so token handling does not block the UI;
            // only Progress reports return to the UI context.
            var result = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                // Throttle: with the last flush at 0 ms, tokens at 30 ms and 90 ms produce one
                // report at 90 ms; tokens after the last report reach the UI through the final
                // assignment below.
                var lastFlush = Environment.TickCount64;
                await foreach (var token in llm.GenerateStreamingAsync(prompt, cts.Token))
                {
                    sb.Append(token);
                    var now = Environment.TickCount64;
                    if (now - lastFlush >= 80)
                    {
                        ((IProgress<string>)progress).Report(sb.ToString());
                        lastFlush = now;
                    }
                }
                return sb.ToString();
            });

            // Only the request that still owns _aiCts writes the final text and status.
            if (ReferenceEquals(_aiCts, cts))
            {
                AiResultText = result;
                AiStatusText = string.IsNullOrWhiteSpace(AiResultText) ? "No output" : "Done";
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled request that was superseded reports nothing, since the newer request
            // owns the status.
            if (ReferenceEquals(_aiCts, cts)) AiStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_aiCts, cts)) AiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // Only the owning request resets shared state; every request still disposes its own
            // source.
            if (ReferenceEquals(_aiCts, cts))
            {
                _aiCts = null;
                IsAiGenerating = false;
            }
            cts.Dispose();
        }
    }

    [RelayCommand]
    private void CancelAi()
    {
        // Cancels the current request only; the state is reset by that request's finally block,
        // not here.
        _aiCts?.Cancel();
    }

    // ── Stub for design-time ────────────────────────────────

    private class StubThesaurusService : IThesaurusService
    {
        /// <summary>
        /// Always unloaded with empty results, and Load does nothing, so design-time views never
        /// touch WordNet data.
        /// </summary>
        public bool IsLoaded => false;
        public void Load(string dataDirectory) { }
        public IReadOnlyList<ThesaurusResult> Lookup(string word) => Array.Empty<ThesaurusResult>();
    }
}
