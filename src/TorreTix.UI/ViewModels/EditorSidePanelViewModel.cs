/*
 * Backs an editor side panel that switches, through Mode, between thesaurus, inline AI, outline,
 * spintax analysis, WordPress publishing, web scraping, templates, email and chat views, with
 * IsVisible showing or hiding it. The hosting view supplies delegates such as GetEditorText,
 * ReplaceSelection and InsertAtCaret, so commands read and change the editor without holding a
 * reference to it. Long-running work (WordNet download, AI generation, scraping, publishing, chat)
 * sets a busy flag and creates its own CancellationTokenSource. A finally block then clears the
 * flag and disposes and nulls the source. The download, AI and chat paths also refuse to start
 * while already busy. Streaming AI text is gathered on a background task and pushed back to bound
 * properties through Progress<string>, at most every 80 ms.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Enums;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using TorreTix.Web.Services;
using TorreTix.Spintax;

namespace TorreTix.UI.ViewModels;

public partial class EditorSidePanelViewModel : ObservableObject
{
    private readonly IThesaurusService _thesaurusService;
    private readonly WordNetDataService _wordNetDataService;
    /// <summary>
    /// All registered LLM services. The one actually used is picked again on every read of
    /// ActiveAiService.
    /// </summary>
    private readonly ILlmService[] _llmServices;
    /// <summary>
    /// The nullable dependencies default to null in the constructor. Publishing, site loading,
    /// scraping, template loading and chat persistence each check for null and skip their work when
    /// the dependency is absent.
    /// </summary>
    private readonly WordPressSiteRepository? _wordPressSiteRepository;
    private readonly WordPressApiService? _wordPressApiService;
    private readonly WebScrapingService? _webScrapingService;
    private readonly DocumentTemplateService? _templateService;
    private readonly DocumentTemplateRepository? _templateRepository;
    private readonly ChatRepository? _chatRepository;
    /// <summary>
    /// One engine instance is shared by analysis, respin and batch generation.
    /// </summary>
    private readonly SpintaxEngine _spintaxEngine = new();
    /// <summary>
    /// Each token source exists only while its operation runs: it is created at the start and
    /// disposed and set to null in that operation's finally block. Cancel calls use ?. and so do
    /// nothing when idle.
    /// </summary>
    private CancellationTokenSource? _aiCts;
    private CancellationTokenSource? _wordNetCts;
    private CancellationTokenSource? _scrapeCts;
    private CancellationTokenSource? _publishCts;
    private CancellationTokenSource? _chatCts;
    /// <summary>
    /// Records whether the current AI input was the whole document. AcceptAiResult then replaces
    /// the entire editor text instead of the selection, and RetryAiGeneration passes the flag on.
    /// </summary>
    private bool _usedFullDocument;

    // --- Panel state ---
    [ObservableProperty] private bool _isVisible;
    /// <summary>
    /// Selects which panel section is shown. Every Show* command and RunInlineAi set it together
    /// with IsVisible = true.
    /// </summary>
    [ObservableProperty] private SidePanelMode _mode;

    // --- Thesaurus ---
    [ObservableProperty] private string _thesaurusWord = string.Empty;
    /// <summary>
    /// Mirrors SelectedSynonyms.Count &gt; 0. It is kept in sync in ToggleSynonym and reset in
    /// LookupWord.
    /// </summary>
    [ObservableProperty] private bool _hasSelectedSynonyms;
    /// <summary>
    /// Thesaurus-mode spintax built from the looked-up word and the chosen synonyms. It is separate
    /// from SpintaxPreviewText, which holds a generated variant of the whole document.
    /// </summary>
    [ObservableProperty] private string _spintaxPreview = string.Empty;
    [ObservableProperty] private string _thesaurusStatus = string.Empty;

    /// <summary>
    /// One group per sense returned by the thesaurus, numbered from 1 in result order.
    /// </summary>
    public ObservableCollection<ThesaurusSenseGroup> ThesaurusSenses { get; } = [];
    public ObservableCollection<string> SelectedSynonyms { get; } = [];

    // --- AI ---
    [ObservableProperty] private string _aiInputText = string.Empty;
    [ObservableProperty] private LlmTask _aiTask;
    [ObservableProperty] private bool _isAiGenerating;
    [ObservableProperty] private string _aiResultText = string.Empty;
    [ObservableProperty] private string _aiStatusText = string.Empty;
    [ObservableProperty] private bool _hasAiResult;

    // --- WordNet Download ---
    [ObservableProperty] private bool _showWordNetDownloadPrompt;
    [ObservableProperty] private bool _isWordNetDownloading;
    [ObservableProperty] private double _wordNetDownloadProgress;
    [ObservableProperty] private string _wordNetDownloadStatusText = string.Empty;

    // --- Outline ---
    public ObservableCollection<HeadingItem> Headings { get; } = [];

    // --- Spintax ---
    [ObservableProperty] private string _spintaxPreviewText = string.Empty;
    /// <summary>
    /// The default matches the text RefreshSpintaxAnalysis sets for an empty document.
    /// </summary>
    [ObservableProperty] private string _spintaxVariantCountText = "0 variants";
    [ObservableProperty] private string _spintaxLengthRangeText = string.Empty;
    [ObservableProperty] private int _spintaxErrorCount;
    [ObservableProperty] private int _spintaxWarningCount;
    [ObservableProperty] private string _spintaxStatusText = "Ready";
    public ObservableCollection<string> SpintaxBatchVariants { get; } = [];

    // --- WP Publish ---
    [ObservableProperty] private WordPressSite? _publishSelectedSite;
    [ObservableProperty] private string _publishTitle = string.Empty;
    /// <summary>
    /// PublishPost compares this with the exact string "publish". Any other value, including a
    /// different casing, is posted as a draft.
    /// </summary>
    [ObservableProperty] private string _publishStatusChoice = "draft";
    [ObservableProperty] private string _publishSeoTitle = string.Empty;
    [ObservableProperty] private string _publishSeoDescription = string.Empty;
    [ObservableProperty] private string _publishSeoSlug = string.Empty;
    [ObservableProperty] private bool _isPublishing;
    [ObservableProperty] private string _publishResultText = string.Empty;
    [ObservableProperty] private bool _publishSuccess;
    public ObservableCollection<WordPressSite> PublishSites { get; } = [];

    // --- Scrape ---
    [ObservableProperty] private string _scrapeUrl = string.Empty;
    [ObservableProperty] private string _scrapeTitle = string.Empty;
    [ObservableProperty] private string _scrapeContent = string.Empty;
    [ObservableProperty] private string _scrapeWordCount = string.Empty;
    [ObservableProperty] private bool _isScraping;
    [ObservableProperty] private string _scrapeStatusText = "Enter a URL";

    // --- Templates ---
    [ObservableProperty] private SidePanelTemplateItem? _selectedTemplateItem;
    [ObservableProperty] private string _templatePreviewText = string.Empty;
    [ObservableProperty] private string _templateStatusText = string.Empty;
    public ObservableCollection<SidePanelTemplateItem> TemplateItems { get; } = [];

    // --- Email ---
    [ObservableProperty] private string _emailSubject = string.Empty;
    [ObservableProperty] private string _emailBodyPreview = string.Empty;
    [ObservableProperty] private string _emailStatusText = string.Empty;

    // --- Chat ---
    public ObservableCollection<AiMessage> ChatMessages { get; } = [];
    [ObservableProperty] private string _chatInputText = string.Empty;
    [ObservableProperty] private bool _isChatGenerating;
    [ObservableProperty] private string _chatStatusText = string.Empty;
    /// <summary>
    /// Database id of the current conversation. It stays null until the first message is sent while
    /// a chat repository is present, and NewChat resets it so the next message starts a new
    /// conversation.
    /// </summary>
    [ObservableProperty] private int? _chatConversationId;

    /// <summary>
    /// Editor hooks assigned by the hosting view. Every call site uses ?.Invoke, so an unassigned
    /// hook makes its action do nothing, and the text getters fall back to empty text.
    /// </summary>
    public Func<string?>? GetSelectedText { get; set; }
    public Func<string?>? GetWordAtCaret { get; set; }
    public Action<string>? ReplaceSelection { get; set; }
    public Action<string>? InsertAtCaret { get; set; }
    public Action<string>? SetEditorText { get; set; }
    public Func<string>? GetEditorText { get; set; }
    public Action<int>? NavigateToOffset { get; set; }
    /// <summary>
    /// Raised by RunInlineAi instead of generating when no AI service is active. It carries the
    /// requested text and task.
    /// </summary>
    public event EventHandler<(string Text, LlmTask Task)>? AiSetupRequired;

    public EditorSidePanelViewModel(
        IThesaurusService thesaurusService,
        WordNetDataService wordNetDataService,
        ILlmService[] llmServices,
        WordPressSiteRepository? wordPressSiteRepository = null,
        WordPressApiService? wordPressApiService = null,
        WebScrapingService? webScrapingService = null,
        DocumentTemplateService? templateService = null,
        DocumentTemplateRepository? templateRepository = null,
        ChatRepository? chatRepository = null)
    {
        _thesaurusService = thesaurusService;
        _wordNetDataService = wordNetDataService;
        _llmServices = llmServices;
        _wordPressSiteRepository = wordPressSiteRepository;
        _wordPressApiService = wordPressApiService;
        _webScrapingService = webScrapingService;
        _templateService = templateService;
        _templateRepository = templateRepository;
        _chatRepository = chatRepository;
    }

    /// <summary>
    /// Passes no LLM services and none of the optional repositories or services. This leaves
    /// publishing, scraping, template loading and chat persistence inert.
    /// </summary>
    internal EditorSidePanelViewModel(
        IThesaurusService thesaurusService,
        WordNetDataService wordNetDataService)
        : this(thesaurusService, wordNetDataService, [], null)
    {
    }

    /// <summary>
    /// Re-evaluated on every read, so the chosen service can change between calls. IsAiAvailable is
    /// computed from it, and this class raises no change notification for it.
    /// </summary>
    private ILlmService? ActiveAiService => LlmPromptBuilder.SelectActive(_llmServices);
    public bool IsAiAvailable => ActiveAiService is not null;

    [RelayCommand]
    public void LookupWord(string? word)
    {
        // Trimming first makes whitespace-only input count as empty, so the method returns before
        // touching any state.
        word = word?.Trim();
        if (string.IsNullOrEmpty(word)) return;

        // When the thesaurus is not loaded, the download prompt appears only if the WordNet files
        // are missing; if they exist, the user is told to restart instead. In both cases the old
        // senses are cleared, but ThesaurusWord and the selected synonyms are kept.
        if (!_thesaurusService.IsLoaded)
        {
            if (!_wordNetDataService.IsInstalled())
            {
                ShowWordNetDownloadPrompt = true;
                ThesaurusStatus = "WordNet data not installed. Download it to enable the thesaurus.";
            }
            else
                ThesaurusStatus = "Thesaurus not loaded. Restart the application.";
            ThesaurusSenses.Clear();
            return;
        }

        // All per-word state is reset before the lookup, so a lookup with no results leaves an
        // empty list and no stale spintax.
        ShowWordNetDownloadPrompt = false;
        ThesaurusWord = word;
        ThesaurusSenses.Clear();
        SelectedSynonyms.Clear();
        HasSelectedSynonyms = false;
        SpintaxPreview = string.Empty;

        var results = _thesaurusService.Lookup(word);
        if (results.Count == 0)
        {
            ThesaurusStatus = $"No results for \"{word}\"";
            return;
        }

        // Index i becomes the 1-based SenseNumber, so the third result is shown as sense 3.
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            ThesaurusSenses.Add(new ThesaurusSenseGroup
            {
                SenseNumber = i + 1,
                PartOfSpeech = r.PartOfSpeech,
                Definition = r.Definition,
                Synonyms = r.Synonyms,
                Antonyms = r.Antonyms,
            });
        }

        ThesaurusStatus = $"{results.Count} sense(s) for \"{word}\"";
    }

    [RelayCommand]
    private void ToggleSynonym(string? synonym)
    {
        // Clicking a chosen synonym again removes it. The preview is rebuilt after every toggle.
        if (SelectedSynonyms.Contains(synonym!))
            SelectedSynonyms.Remove(synonym!);
        else
            SelectedSynonyms.Add(synonym!);

        HasSelectedSynonyms = SelectedSynonyms.Count > 0;
        UpdateSpintaxPreview();
    }

    [RelayCommand]
    private void ReplaceWithSynonym(string? synonym)
    {
        ReplaceSelection?.Invoke(synonym!);
    }

    [RelayCommand]
    private void ReplaceWithSpintax()
    {
        if (!string.IsNullOrEmpty(SpintaxPreview))
            ReplaceSelection?.Invoke(SpintaxPreview);
    }

    [RelayCommand]
    private void CopySpintax()
    {
        if (!string.IsNullOrEmpty(SpintaxPreview))
            System.Windows.Clipboard.SetText(SpintaxPreview);
    }

    /// <summary>
    /// Builds "{word|syn1|syn2}" with the looked-up word first and case-insensitive duplicates
    /// dropped. For example, word "fast" with selections "quick" and "Fast" gives options ["fast",
    /// "quick"] and the preview "{fast|quick}". If only one option survives, it is returned bare
    /// without braces: word "fast" with only "FAST" selected yields just "fast".
    /// </summary>
    private void UpdateSpintaxPreview()
    {
        if (SelectedSynonyms.Count == 0)
        {
            SpintaxPreview = string.Empty;
            return;
        }

        var options = new List<string>();
        if (!string.IsNullOrWhiteSpace(ThesaurusWord))
            options.Add(ThesaurusWord);
        foreach (var s in SelectedSynonyms)
            if (!options.Contains(s, StringComparer.OrdinalIgnoreCase))
                options.Add(s);

        SpintaxPreview = options.Count > 1
            ? "{" + string.Join("|", options) + "}"
            : options.FirstOrDefault() ?? string.Empty;
    }

    [RelayCommand]
    private async Task DownloadWordNet()
    {
        // A second click while a download runs is ignored, so the single _wordNetCts is never
        // overwritten mid-download.
        if (IsWordNetDownloading) return;
        IsWordNetDownloading = true;
        WordNetDownloadProgress = 0;
        WordNetDownloadStatusText = "Starting download...";
        _wordNetCts = new CancellationTokenSource();

        // Progress<T> runs this callback on the synchronization context captured when it is
        // constructed, so bound properties can be set directly from it. The overall percentage
        // gives each file an equal share: file 2 of 4, half downloaded, gives ((2 - 1 + 0.5) / 4)
        // * 100 = 37.5. When TotalBytes is 0, a file counts as 0% until the next file starts.
        var progress = new Progress<(int Current, int Total, string FileName, long BytesDownloaded, long TotalBytes)>(p =>
        {
            var fileProgress = p.TotalBytes > 0 ? (double)p.BytesDownloaded / p.TotalBytes : 0;
            WordNetDownloadProgress = ((p.Current - 1 + fileProgress) / p.Total) * 100.0;
            WordNetDownloadStatusText = $"Downloading {p.FileName} ({p.Current}/{p.Total})...";
        });

        try
        {
            await _wordNetDataService.DownloadAsync(progress, _wordNetCts.Token);
            // The thesaurus is loaded only after the download completes. A word entered earlier is
            // then looked up again, so results appear without retyping.
            _thesaurusService.Load(_wordNetDataService.DataDirectory);
            ShowWordNetDownloadPrompt = false;
            WordNetDownloadStatusText = string.Empty;
            ThesaurusStatus = "WordNet loaded — type a word to look up.";
            if (!string.IsNullOrWhiteSpace(ThesaurusWord))
                LookupWord(ThesaurusWord);
        }
        catch (OperationCanceledException)
        {
            WordNetDownloadStatusText = "Download cancelled";
        }
        catch (Exception ex)
        {
            WordNetDownloadStatusText = $"Download failed: {ex.Message}";
        }
        finally
        {
            IsWordNetDownloading = false;
            _wordNetCts?.Dispose();
            _wordNetCts = null;
        }
    }

    [RelayCommand]
    private void CancelWordNetDownload()
    {
        _wordNetCts?.Cancel();
    }

    /// <summary>
    /// Entry point for inline AI requests. Without an active service, it raises AiSetupRequired and
    /// returns before the busy check. While a generation runs, new requests are dropped and the
    /// panel and input stay unchanged.
    /// </summary>
    public void RunInlineAi(string text, LlmTask task, bool isFullDocument = false)
    {
        var service = ActiveAiService;
        if (service is null)
        {
            AiSetupRequired?.Invoke(this, (text, task));
            return;
        }
        if (IsAiGenerating) return;

        Mode = SidePanelMode.AiResult;
        IsVisible = true;
        AiInputText = text;
        AiTask = task;
        _usedFullDocument = isFullDocument;
        AiResultText = string.Empty;
        HasAiResult = false;
        // This label is used only in the status text. Task values without an entry fall back to
        // the enum name.
        var taskName = task switch
        {
            LlmTask.Rewrite => "Rewrite",
            LlmTask.Expand => "Expand",
            LlmTask.Summarize => "Summarize",
            LlmTask.GrammarFix => "Grammar Fix",
            LlmTask.SpintaxGenerate => "Spintax",
            LlmTask.Listicle => "Listicle",
            LlmTask.Translate => "Translate",
            LlmTask.ToneAdjust => "Tone",
            LlmTask.Custom => "Custom",
            LlmTask.EmailSubjectLine => "Email Subject",
            LlmTask.EmailBody => "Email Body",
            LlmTask.ResumeOptimize => "Resume",
            LlmTask.WordPressPost => "WP Post",
            LlmTask.WordPressSeo => "WP SEO",
            LlmTask.ArticleSummarize => "Article Summary",
            LlmTask.ThesaurusContext => "Thesaurus",
            LlmTask.InlineCompletion => "Completion",
            _ => task.ToString()
        };
        AiStatusText = $"Generating {taskName}...";

        // The returned task is discarded. RunAiGenerationAsync reports its own errors through
        // AiStatusText from its catch blocks.
        _ = RunAiGenerationAsync(service, text, task);
    }

    private async Task RunAiGenerationAsync(ILlmService service, string text, LlmTask task)
    {
        // IsAiGenerating is set before the first await, so a second request that starts while this
        // one streams sees the flag both here and in RunInlineAi.
        if (IsAiGenerating) return;
        _aiCts = new CancellationTokenSource();
        IsAiGenerating = true;

        try
        {
            var prompt = service.BuildPrompt(task, text);
            var progress = new Progress<string>(t => AiResultText = t);

            // Streaming runs on a thread-pool task. The accumulated text is reported at most once
            // per 80 ms of Environment.TickCount64 time, and each report carries the full text so
            // far, not a delta. Tokens that arrive after the last report are not lost, because the
            // complete string is assigned once the loop ends.
            var result = await Task.Run(async () =>
            {
                var sb = new StringBuilder();
                var lastFlush = Environment.TickCount64;

                await foreach (var token in service.GenerateStreamingAsync(prompt, _aiCts.Token))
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

            AiResultText = result;
            // Whitespace-only output counts as no result.
            HasAiResult = !string.IsNullOrWhiteSpace(AiResultText);
            AiStatusText = HasAiResult ? "Done" : "No output generated";
        }
        catch (OperationCanceledException)
        {
            // On cancellation, AiResultText keeps the text from the last report, while HasAiResult
            // stays false as set at the start of the run.
            AiStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            AiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsAiGenerating = false;
            _aiCts?.Dispose();
            _aiCts = null;
        }
    }

    [RelayCommand]
    private void AcceptAiResult()
    {
        if (!string.IsNullOrEmpty(AiResultText))
        {
            // Leading whitespace from the model is dropped and trailing whitespace is kept.
            // Whether the text replaces the whole document or only the selection follows
            // _usedFullDocument from the run that produced it.
            var result = AiResultText.TrimStart();
            if (_usedFullDocument)
                SetEditorText?.Invoke(result);
            else
                ReplaceSelection?.Invoke(result);
            AiStatusText = "Inserted";
        }
    }

    [RelayCommand]
    private void CancelAiGeneration()
    {
        _aiCts?.Cancel();
    }

    [RelayCommand]
    private void RetryAiGeneration()
    {
        // Reuses the stored input, task and full-document flag, so a retry passes through the same
        // service check and busy guard as the first request.
        if (!string.IsNullOrWhiteSpace(AiInputText))
            RunInlineAi(AiInputText, AiTask, _usedFullDocument);
    }

    [RelayCommand]
    private void ShowOutline()
    {
        Mode = SidePanelMode.Outline;
        IsVisible = true;
        RefreshOutline();
    }

    [RelayCommand]
    private void RefreshOutline()
    {
        // An unset GetEditorText yields an empty outline, not an error.
        var text = GetEditorText?.Invoke() ?? string.Empty;
        var headings = ParseHeadings(text);
        Headings.Clear();
        foreach (var h in headings)
            Headings.Add(h);
    }

    [RelayCommand]
    private void NavigateToHeading(HeadingItem? heading)
    {
        // Offset is a character index into the editor text, as computed by ParseHeadings.
        if (heading != null)
            NavigateToOffset?.Invoke(heading.Offset);
    }

    /// <summary>
    /// Parses Markdown ATX-style headings: one to six '#' characters, then a space, then a
    /// non-empty title. "#Title" (no space), "## " (empty title) and "####### x" (a seventh '#'
    /// where the space must be) are all rejected. Each heading records the character offset of its
    /// line start in the original text and a 1-based line number.
    /// </summary>
    public static List<HeadingItem> ParseHeadings(string text)
    {
        var result = new List<HeadingItem>();
        if (string.IsNullOrEmpty(text)) return result;

        int offset = 0;
        int lineNumber = 1;
        foreach (var line in text.Split('\n'))
        {
            // Only a trailing '\r' is stripped for matching. The offset below still advances by
            // the untrimmed line length plus one for the '\n', so CRLF text stays aligned: "#
            // A\r\nB" gives a first line "# A\r" of length 4, so the next line starts at 5, the
            // index of 'B'.
            var trimmedLine = line.TrimEnd('\r');
            if (trimmedLine.StartsWith('#'))
            {
                int level = 0;
                // Counting stops at six, so a seventh '#' lands where the space is checked and the
                // line is rejected.
                while (level < trimmedLine.Length && level < 6 && trimmedLine[level] == '#')
                    level++;
                if (level < trimmedLine.Length && trimmedLine[level] == ' ')
                {
                    // The title is everything after the single space, trimmed: "##   Intro  "
                    // yields level 2 and the title "Intro".
                    var title = trimmedLine[(level + 1)..].Trim();
                    if (!string.IsNullOrEmpty(title))
                    {
                        result.Add(new HeadingItem
                        {
                            Level = level,
                            Title = title,
                            Offset = offset,
                            LineNumber = lineNumber
                        });
                    }
                }
            }
            offset += line.Length + 1;
            lineNumber++;
        }
        return result;
    }

    [RelayCommand]
    private void ShowSpintaxPreview()
    {
        Mode = SidePanelMode.SpintaxPreview;
        IsVisible = true;
        RefreshSpintaxAnalysis();
    }

    /// <summary>
    /// Recomputes every spintax statistic from the current document. Empty or whitespace text
    /// resets all counters. A parse exception keeps any counts already set in this run, clears the
    /// preview and puts the message in the status.
    /// </summary>
    [RelayCommand]
    public void RefreshSpintaxAnalysis()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        SpintaxBatchVariants.Clear();

        if (string.IsNullOrWhiteSpace(text))
        {
            SpintaxVariantCountText = "0 variants";
            SpintaxLengthRangeText = string.Empty;
            SpintaxErrorCount = 0;
            SpintaxWarningCount = 0;
            SpintaxPreviewText = string.Empty;
            SpintaxStatusText = "No document text";
            return;
        }

        try
        {
            var diagnostics = _spintaxEngine.Validate(text);
            SpintaxErrorCount = diagnostics.Count(d => d.Severity == TorreTix.Spintax.Validation.DiagnosticSeverity.Error);
            SpintaxWarningCount = diagnostics.Count(d => d.Severity == TorreTix.Spintax.Validation.DiagnosticSeverity.Warning);

            var variantCount = _spintaxEngine.GetVariantCount(text);
            // Counts above one million switch to scientific notation with two decimals. Smaller
            // counts use grouped digits, for example "12,345 variants".
            SpintaxVariantCountText = variantCount > 1_000_000
                ? $"{variantCount:E2} variants"
                : $"{variantCount:N0} variants";

            SpintaxPreviewText = _spintaxEngine.Generate(text);

            // Samples variants to estimate the length range. The sample size is the smaller of ten
            // and the variant count, so a document with 3 variants is generated 3 times.
            // BigInteger.Min bounds the value before the int cast, so a huge count cannot overflow
            // it. The range reflects only these samples, not every variant.
            var lengths = Enumerable.Range(0, Math.Min(10, (int)System.Numerics.BigInteger.Min(variantCount, 10)))
                .Select(_ => _spintaxEngine.Generate(text).Length)
                .ToList();
            if (lengths.Count > 0)
                SpintaxLengthRangeText = $"{lengths.Min()}-{lengths.Max()} chars";

            // Warnings do not change the status. Only errors stop it from reading "Valid".
            SpintaxStatusText = SpintaxErrorCount > 0
                ? $"{SpintaxErrorCount} error(s)"
                : "Valid";
        }
        catch (Exception ex)
        {
            SpintaxStatusText = $"Parse error: {ex.Message}";
            SpintaxPreviewText = string.Empty;
        }
    }

    [RelayCommand]
    private void SpintaxRespin()
    {
        var text = GetEditorText?.Invoke() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return;

        try
        {
            // Exceptions are swallowed here, and the previous preview stays on screen.
            SpintaxPreviewText = _spintaxEngine.Generate(text);
        }
        catch { }
    }

    [RelayCommand]
    private void SpintaxBatchGenerate(string countText)
    {
        // Missing or non-numeric input falls back to 10 variants. The document is parsed once and
        // reused for every variant, and one seen set is shared across all GenerateUnique calls.
        int count = int.TryParse(countText, out var c) ? c : 10;
        var text = GetEditorText?.Invoke() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return;

        SpintaxBatchVariants.Clear();
        try
        {
            var doc = _spintaxEngine.Parse(text);
            var seen = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                var variant = _spintaxEngine.GenerateUnique(doc, seen);
                // A null from GenerateUnique stops the batch early. The list can then hold fewer
                // than the requested count, and the status reports the actual number.
                if (variant is null) break;
                SpintaxBatchVariants.Add(variant);
            }
            SpintaxStatusText = $"Generated {SpintaxBatchVariants.Count} unique variants";
        }
        catch (Exception ex)
        {
            SpintaxStatusText = $"Batch error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CopySpintaxBatch()
    {
        if (SpintaxBatchVariants.Count == 0) return;
        // Variants are joined with the platform newline, one per line.
        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, SpintaxBatchVariants));
    }

    [RelayCommand]
    private async Task ShowPublish()
    {
        Mode = SidePanelMode.Publish;
        IsVisible = true;
        PublishResultText = string.Empty;
        PublishSuccess = false;

        // The site list is reloaded from the repository each time the panel opens. Without a
        // repository, the list keeps whatever it already held.
        if (_wordPressSiteRepository is not null)
        {
            var sites = await _wordPressSiteRepository.GetAllAsync();
            PublishSites.Clear();
            foreach (var s in sites) PublishSites.Add(s);
        }

        // The first heading becomes the default title only when the title is empty, so a title
        // typed earlier survives reopening the panel.
        var headings = ParseHeadings(GetEditorText?.Invoke() ?? string.Empty);
        if (headings.Count > 0 && string.IsNullOrEmpty(PublishTitle))
            PublishTitle = headings[0].Title;
    }

    [RelayCommand]
    private async Task PublishPost()
    {
        // Validation messages come before the API-service check. Without a service, a valid
        // request returns with no status change.
        if (PublishSelectedSite is null)
        {
            PublishResultText = "Select a site first";
            return;
        }
        if (string.IsNullOrWhiteSpace(PublishTitle))
        {
            PublishResultText = "Title is required";
            return;
        }
        if (_wordPressApiService is null) return;

        IsPublishing = true;
        PublishResultText = "Publishing...";
        _publishCts = new CancellationTokenSource();

        try
        {
            var content = GetEditorText?.Invoke() ?? string.Empty;
            // Blank SEO fields are sent as null, not as empty strings. The content is the raw
            // editor text.
            var post = new WordPressPost
            {
                Title = PublishTitle,
                Content = content,
                Status = PublishStatusChoice == "publish" ? WordPressPostStatus.Publish : WordPressPostStatus.Draft,
                Slug = string.IsNullOrWhiteSpace(PublishSeoSlug) ? null : PublishSeoSlug,
                OgTitle = string.IsNullOrWhiteSpace(PublishSeoTitle) ? null : PublishSeoTitle,
                OgDescription = string.IsNullOrWhiteSpace(PublishSeoDescription) ? null : PublishSeoDescription
            };
            var result = await _wordPressApiService.CreatePostAsync(PublishSelectedSite, post, _publishCts.Token);
            PublishSuccess = result.Success;
            PublishResultText = result.Success
                ? $"Published! {result.PostUrl}"
                : $"Failed: {result.ErrorMessage}";
        }
        catch (OperationCanceledException)
        {
            PublishResultText = "Cancelled";
        }
        catch (Exception ex)
        {
            PublishResultText = $"Error: {ex.Message}";
        }
        finally
        {
            IsPublishing = false;
            _publishCts?.Dispose();
            _publishCts = null;
        }
    }

    [RelayCommand]
    private void ShowScrape()
    {
        Mode = SidePanelMode.Scrape;
        IsVisible = true;
        ScrapeStatusText = "Enter a URL";
    }

    [RelayCommand]
    private async Task ScrapeUrlAsync()
    {
        // A blank URL or a missing scraping service returns without any feedback.
        if (string.IsNullOrWhiteSpace(ScrapeUrl) || _webScrapingService is null) return;

        IsScraping = true;
        ScrapeStatusText = "Scraping...";
        ScrapeTitle = string.Empty;
        ScrapeContent = string.Empty;
        ScrapeWordCount = string.Empty;
        _scrapeCts = new CancellationTokenSource();

        try
        {
            var result = await _webScrapingService.ScrapeUrlAsync(ScrapeUrl.Trim(), _scrapeCts.Token);
            if (result.IsSuccess)
            {
                ScrapeTitle = result.Title;
                ScrapeContent = result.CleanedContent;
                // A null separator array splits on any whitespace, and empty entries are dropped,
                // so "a  b\nc" counts as 3 words.
                var wc = result.CleanedContent.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
                ScrapeWordCount = $"{wc:N0} words";
                ScrapeStatusText = "Done";
            }
            else
            {
                ScrapeStatusText = "Failed to extract content";
            }
        }
        catch (OperationCanceledException)
        {
            ScrapeStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            ScrapeStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsScraping = false;
            _scrapeCts?.Dispose();
            _scrapeCts = null;
        }
    }

    [RelayCommand]
    private void InsertScrapedAtCursor()
    {
        if (!string.IsNullOrEmpty(ScrapeContent))
        {
            // A non-blank title becomes a level-1 Markdown heading followed by a blank line, which
            // ParseHeadings will then list in the outline.
            var text = string.IsNullOrWhiteSpace(ScrapeTitle)
                ? ScrapeContent
                : $"# {ScrapeTitle}\n\n{ScrapeContent}";
            InsertAtCaret?.Invoke(text);
            ScrapeStatusText = "Inserted at cursor";
        }
    }

    [RelayCommand]
    private void ReplaceDocumentWithScraped()
    {
        if (!string.IsNullOrEmpty(ScrapeContent))
        {
            var text = string.IsNullOrWhiteSpace(ScrapeTitle)
                ? ScrapeContent
                : $"# {ScrapeTitle}\n\n{ScrapeContent}";
            SetEditorText?.Invoke(text);
            ScrapeStatusText = "Replaced document";
        }
    }

    [RelayCommand]
    private async Task ShowTemplates()
    {
        Mode = SidePanelMode.Templates;
        IsVisible = true;
        TemplateStatusText = string.Empty;
        TemplateItems.Clear();

        // Built-in templates are listed first, then custom ones from the repository. A custom
        // template without a category is shown under "Custom".
        if (_templateService is not null)
        {
            var builtIn = _templateService.GetBuiltInTemplates();
            foreach (var (cat, name, content) in builtIn)
                TemplateItems.Add(new SidePanelTemplateItem(name, cat.ToString(), content, true));
        }

        if (_templateRepository is not null)
        {
            var custom = await _templateRepository.GetAllCustomAsync();
            foreach (var t in custom)
                TemplateItems.Add(new SidePanelTemplateItem(t.Name, t.Category ?? "Custom", t.Content, false));
        }

        TemplateStatusText = $"{TemplateItems.Count} templates";
    }

    [RelayCommand]
    private void SelectTemplate(SidePanelTemplateItem? item)
    {
        SelectedTemplateItem = item;
        if (item is not null)
        {
            // The preview is the first three lines split on '\n'. In CRLF content, a '\r' stays at
            // the end of each line.
            var lines = item.Content.Split('\n');
            TemplatePreviewText = string.Join('\n', lines.Take(3));
        }
        else
        {
            TemplatePreviewText = string.Empty;
        }
    }

    [RelayCommand]
    private void InsertTemplate()
    {
        // Inserts at the caret. ReplaceDocumentWithTemplate below overwrites the whole text
        // instead.
        if (SelectedTemplateItem is null) return;
        InsertAtCaret?.Invoke(SelectedTemplateItem.Content);
        TemplateStatusText = $"Inserted \"{SelectedTemplateItem.Name}\"";
    }

    [RelayCommand]
    private void ReplaceDocumentWithTemplate()
    {
        if (SelectedTemplateItem is null) return;
        SetEditorText?.Invoke(SelectedTemplateItem.Content);
        TemplateStatusText = $"Document replaced with \"{SelectedTemplateItem.Name}\"";
    }

    [RelayCommand]
    private void ShowEmail()
    {
        Mode = SidePanelMode.Email;
        IsVisible = true;
        // A non-blank selection is preferred. Otherwise the whole document becomes the body
        // preview.
        var selection = GetSelectedText?.Invoke();
        EmailBodyPreview = !string.IsNullOrWhiteSpace(selection)
            ? selection
            : GetEditorText?.Invoke() ?? string.Empty;
        EmailStatusText = string.Empty;
    }

    [RelayCommand]
    private void CopyEmailToClipboard()
    {
        // The clipboard text is a "Subject:" line, a blank line, then the body, always with '\n'
        // separators.
        var text = $"Subject: {EmailSubject}\n\n{EmailBodyPreview}";
        System.Windows.Clipboard.SetText(text);
        EmailStatusText = "Copied to clipboard";
    }

    public event EventHandler<(string Subject, string Body)>? OpenEmailTabRequested;

    [RelayCommand]
    private void SendToEmailTab()
    {
        OpenEmailTabRequested?.Invoke(this, (EmailSubject, EmailBodyPreview));
        EmailStatusText = "Sent to Email tab";
    }

    [RelayCommand]
    private void ShowChat()
    {
        Mode = SidePanelMode.Chat;
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SendChatMessage()
    {
        // Nothing happens for blank input or while a reply is streaming. With no active service,
        // only the status is set and the input is kept.
        var input = ChatInputText?.Trim();
        if (string.IsNullOrEmpty(input) || IsChatGenerating) return;

        var service = ActiveAiService;
        if (service is null)
        {
            ChatStatusText = "No AI model loaded";
            return;
        }

        // The first message of a conversation creates its database record, titled with the input
        // cut to 50 characters plus "..." when longer. A 60-character message yields its first 50
        // characters followed by "...".
        if (ChatConversationId is null && _chatRepository is not null)
        {
            var title = input.Length > 50 ? input[..50] + "..." : input;
            ChatConversationId = await _chatRepository.CreateConversationAsync(title);
        }

        var userMsg = new AiMessage { Role = "user", Content = input };
        ChatMessages.Add(userMsg);

        if (_chatRepository is not null && ChatConversationId is not null)
            await _chatRepository.AddMessageAsync(ChatConversationId.Value, "user", input);

        ChatInputText = string.Empty;
        IsChatGenerating = true;
        ChatStatusText = "Generating...";

        // The empty assistant placeholder is added before the prompt is built. BuildChatPrompt
        // skips assistant messages with empty content, so the placeholder stays out of the prompt
        // while streaming fills its Content.
        var assistantMsg = new AiMessage { Role = "assistant", Content = string.Empty };
        ChatMessages.Add(assistantMsg);

        _chatCts = new CancellationTokenSource();
        try
        {
            var prompt = BuildChatPrompt();
            var progress = new Progress<string>(t => assistantMsg.Content = t);

            var fullResponse = await Task.Run(async () =>
            {
                var sb = new StringBuilder();
                var lastFlush = Environment.TickCount64;

                await foreach (var token in service.GenerateStreamingAsync(prompt, _chatCts.Token))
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

            // Only the complete reply is saved. On cancellation or error, the assistant message
            // keeps the last reported text and nothing is stored for it.
            assistantMsg.Content = fullResponse;

            if (_chatRepository is not null && ChatConversationId is not null)
                await _chatRepository.AddMessageAsync(ChatConversationId.Value, "assistant", fullResponse);

            ChatStatusText = string.Empty;
        }
        catch (OperationCanceledException)
        {
            ChatStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            ChatStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsChatGenerating = false;
            _chatCts?.Dispose();
            _chatCts = null;
        }
    }

    [RelayCommand]
    private void CancelChat()
    {
        _chatCts?.Cancel();
    }

    [RelayCommand]
    private void NewChat()
    {
        // Clears only in-memory state. No repository call is made, so the previous conversation's
        // stored messages are not deleted here.
        ChatMessages.Clear();
        ChatConversationId = null;
        ChatInputText = string.Empty;
        ChatStatusText = string.Empty;
    }

    [RelayCommand]
    private void InsertChatMessage(string? content)
    {
        if (!string.IsNullOrEmpty(content))
            InsertAtCaret?.Invoke(content);
    }

    [RelayCommand]
    private void SendEditorTextToChat()
    {
        // Uses the selection when it is non-empty, otherwise the full document. The text replaces
        // the chat input rather than being appended, and nothing is sent until SendChatMessage
        // runs.
        var selection = GetSelectedText?.Invoke();
        if (string.IsNullOrEmpty(selection))
            selection = GetEditorText?.Invoke();
        if (!string.IsNullOrEmpty(selection))
        {
            ChatInputText = selection;
        }
    }

    /// <summary>
    /// Flattens the in-memory history into one plain-text prompt: a system line, then "User:" and
    /// "Assistant:" turns, each preceded by a blank line, ending with an open "Assistant:" for the
    /// model to continue. Every message is included, so the prompt grows with the length of the
    /// conversation.
    /// </summary>
    private string BuildChatPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a helpful writing assistant. Be concise and direct.");
        foreach (var msg in ChatMessages)
        {
            if (msg.Role == "user")
                sb.AppendLine($"\nUser: {msg.Content}");
            else if (msg.Role == "assistant" && !string.IsNullOrEmpty(msg.Content))
                sb.AppendLine($"\nAssistant: {msg.Content}");
        }
        sb.AppendLine("\nAssistant:");
        return sb.ToString();
    }

    [RelayCommand]
    private void ShowThesaurus()
    {
        Mode = SidePanelMode.Thesaurus;
        IsVisible = true;
        // Looks up the word under the caret only if one is returned. Otherwise the panel opens
        // showing its previous results.
        var word = GetWordAtCaret?.Invoke();
        if (!string.IsNullOrEmpty(word))
            LookupWord(word);
    }

    [RelayCommand]
    private void ShowAnnotations()
    {
        Mode = SidePanelMode.Annotations;
        IsVisible = true;
    }

    /// <summary>
    /// Hides the panel and cancels AI, scrape, publish and chat work. The WordNet download keeps
    /// running, and results already shown are kept.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        IsVisible = false;
        _aiCts?.Cancel();
        _scrapeCts?.Cancel();
        _publishCts?.Cancel();
        _chatCts?.Cancel();
    }
}
