/*
 * View model for a scraping screen with three scrape modes, all run through WebScrapingService:
 * one URL, a newline-separated batch of URLs, and CSS selectors applied to one URL. The three
 * scrape commands share the IsScraping guard and the _cancellation object, so a second scrape is
 * ignored while one is running, and Cancel reaches whichever scrape is in flight. Results go into
 * bindable properties and collections, and SendToEditor gathers them into one text for another
 * tab. Templates and schedules store their URLs and selectors as JSON string arrays, and each
 * change reloads the full list from its repository.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using TorreTix.Core.Utilities;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using TorreTix.Web.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// ViewModel for the Web Scraping Lab. Manages single/batch URL scraping and CSS selector extraction.
/// </summary>
public partial class ScraperViewModel : ObservableObject
{
    /// <summary>
    /// The four dependencies are nullable because the parameterless constructor leaves them unset;
    /// every command that needs one checks for null and returns silently.
    /// </summary>
    private readonly WebScrapingService? _scrapingService;
    private readonly ScrapingTemplateRepository? _templateRepository;
    private readonly ScrapingScheduleRepository? _scheduleRepository;
    private readonly ContentSnapshotRepository? _snapshotRepository;

    [ObservableProperty]
    private string _singleUrl = string.Empty;

    [ObservableProperty]
    private string _scrapedTitle = string.Empty;

    [ObservableProperty]
    private string _scrapedContent = string.Empty;

    [ObservableProperty]
    private bool _isScraping;

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private string _batchUrlsText = string.Empty;

    [ObservableProperty]
    private int _batchProgress;

    [ObservableProperty]
    private int _batchTotal;

    /// <summary>
    /// Filled only after the whole batch returns, not once per URL, so it stays empty if the batch
    /// is cancelled or fails.
    /// </summary>
    public ObservableCollection<ScrapedContent> BatchResults { get; } = [];

    [ObservableProperty]
    private string _selectorUrl = string.Empty;

    [ObservableProperty]
    private string _cssSelectorsText = string.Empty;

    public ObservableCollection<string> SelectorResults { get; } = [];

    [ObservableProperty]
    private int _activeTabIndex;

    private readonly RestartableCancellation _cancellation = new();

    /// <summary>
    /// snapshotRepository is optional; without it, ViewSnapshots and LoadSnapshotsAsync do nothing.
    /// </summary>
    public ScraperViewModel(
        WebScrapingService scrapingService,
        ScrapingTemplateRepository templateRepository,
        ScrapingScheduleRepository scheduleRepository,
        ContentSnapshotRepository? snapshotRepository = null)
    {
        _scrapingService = scrapingService;
        _templateRepository = templateRepository;
        _scheduleRepository = scheduleRepository;
        _snapshotRepository = snapshotRepository;
    }

    /// <summary>
    /// With no services set, every scrape, template, schedule and snapshot command returns early.
    /// </summary>
    public ScraperViewModel()
    {
    }

    [RelayCommand]
    private async Task ScrapeUrl()
    {
        // The shared IsScraping flag stops a second scrape of any mode from starting while one is
        // running.
        if (IsScraping)
            return;
        if (_scrapingService == null || string.IsNullOrWhiteSpace(SingleUrl))
            return;

        var ct = _cancellation.Restart();
        IsScraping = true;
        // Error-recovery state is reset here so that a previous failure does not stay visible
        // during the new attempt.
        LastScrapeFailed = false;
        LastScrapeError = string.Empty;
        StatusText = "Scraping...";
        ScrapedTitle = string.Empty;
        ScrapedContent = string.Empty;

        try
        {
            var result = await _scrapingService.ScrapeUrlAsync(SingleUrl, ct);
            ScrapedTitle = result.Title;
            ScrapedContent = result.CleanedContent;
            // A result with IsSuccess false is not an exception: its title and content are still
            // shown, and LastScrapeError copies the "Failed: ..." status text.
            LastScrapeFailed = !result.IsSuccess;
            StatusText = result.IsSuccess
                ? $"Scraped: {result.Title} ({result.CleanedContent.Length} chars)"
                : $"Failed: {result.ErrorMessage}";
            if (!result.IsSuccess)
            {
                LastScrapeError = StatusText;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not counted as a failure, so LastScrapeFailed stays false.
            StatusText = "Scraping cancelled";
        }
        catch (Exception ex)
        {
            LastScrapeFailed = true;
            StatusText = $"Error: {ex.Message}";
            LastScrapeError = StatusText;
        }
        finally
        {
            // Runs on every path, including cancellation and errors, so the guard never stays
            // stuck at true.
            IsScraping = false;
        }
    }

    [RelayCommand]
    private async Task ScrapeBatch()
    {
        if (IsScraping)
            return;
        if (_scrapingService == null || string.IsNullOrWhiteSpace(BatchUrlsText))
            return;

        // The text is split on '\n' only; Trim then removes the '\r' left by CRLF line endings,
        // and the Where drops lines that were only whitespace. Example: "a\r\n\r\nb" splits to
        // "a\r", "\r", "b", which becomes "a", "", "b" after trimming and then a and b.
        var urls = BatchUrlsText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(u => u.Trim()).Where(u => u.Length > 0).ToList();

        // Reached when every line was whitespace.
        if (urls.Count == 0)
            return;

        var ct = _cancellation.Restart();
        IsScraping = true;
        BatchResults.Clear();
        BatchTotal = urls.Count;
        BatchProgress = 0;
        StatusText = $"Scraping 0/{urls.Count}...";

        try
        {
            // Progress<T> posts its callback to the synchronization context it was created on, so
            // the service can report from any thread and the bound properties are still updated
            // where this command started.
            var progress = new Progress<int>(p =>
            {
                BatchProgress = p;
                StatusText = $"Scraping {p}/{urls.Count}...";
            });

            var results = await _scrapingService.ScrapeBatchAsync(urls, progress, ct);
            foreach (var result in results)
            {
                BatchResults.Add(result);
            }

            var successCount = results.Count(r => r.IsSuccess);
            // The denominator is results.Count rather than urls.Count, so the message reflects
            // what the service returned.
            StatusText = $"Batch complete: {successCount}/{results.Count} succeeded";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Batch cancelled";
        }
        catch (Exception ex)
        {
            StatusText = $"Batch error: {ex.Message}";
        }
        finally
        {
            IsScraping = false;
        }
    }

    [RelayCommand]
    private async Task ScrapeWithSelectors()
    {
        if (IsScraping)
            return;
        if (_scrapingService == null || string.IsNullOrWhiteSpace(SelectorUrl) || string.IsNullOrWhiteSpace(CssSelectorsText))
            return;

        // Selector lines are parsed the same way as batch URLs.
        var selectors = CssSelectorsText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        if (selectors.Count == 0)
            return;

        var ct = _cancellation.Restart();
        IsScraping = true;
        SelectorResults.Clear();
        StatusText = "Extracting with selectors...";

        try
        {
            var results = await _scrapingService.ScrapeWithSelectorsAsync(SelectorUrl, selectors, ct);
            foreach (var result in results)
            {
                SelectorResults.Add(result);
            }
            // The two counts are reported separately because the number of results is not tied to
            // the number of selectors.
            StatusText = $"Extracted {results.Count} results from {selectors.Count} selectors";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Extraction cancelled";
        }
        catch (Exception ex)
        {
            StatusText = $"Extraction error: {ex.Message}";
        }
        finally
        {
            IsScraping = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only signals the token. The running command's catch block sets the status, and its
        // finally clears IsScraping.
        _cancellation.Cancel();
    }

    /// <summary>
    /// Raised when content should be sent to the editor tab.
    /// </summary>
    public event EventHandler<string>? SendToEditorRequested;

    [RelayCommand]
    private void SendToEditor()
    {
        // Sources are checked in priority order: single-URL content first, then successful batch
        // results, then selector lines. Example: successful batch pages titled A and B give "#
        // A\n<body A>\n\n---\n\n# B\n<body B>". If the batch has results but none succeeded, the
        // text is empty and selector results are not considered.
        var content = !string.IsNullOrEmpty(ScrapedContent)
            ? ScrapedContent
            : BatchResults.Count > 0
                ? string.Join("\n\n---\n\n", BatchResults
                    .Where(r => r.IsSuccess)
                    .Select(r => $"# {r.Title}\n{r.CleanedContent}"))
                : SelectorResults.Count > 0
                    ? string.Join("\n", SelectorResults)
                    : string.Empty;

        // An empty string never raises the event, so an empty editor tab is never produced from
        // here.
        if (!string.IsNullOrEmpty(content))
        {
            SendToEditorRequested?.Invoke(this, content);
        }
    }

    [RelayCommand]
    private void ClearResults()
    {
        // Resets the results of all three modes and the template name, but leaves the input URLs
        // and selectors as they are.
        ScrapedTitle = string.Empty;
        ScrapedContent = string.Empty;
        LastScrapeFailed = false;
        LastScrapeError = string.Empty;
        BatchResults.Clear();
        SelectorResults.Clear();
        BatchProgress = 0;
        TemplateName = string.Empty;
        StatusText = "Ready";
    }

    // --- Template Management ---

    [ObservableProperty]
    private string _templateName = string.Empty;

    public ObservableCollection<ScrapingTemplateEntity> Templates { get; } = [];

    [RelayCommand]
    private async Task LoadTemplates()
    {
        if (_templateRepository == null) return;
        // The list is cleared before the await, so it shows empty while loading. An exception from
        // the repository is not caught here.
        Templates.Clear();
        var templates = await _templateRepository.GetAllAsync();
        foreach (var t in templates) Templates.Add(t);
    }

    [RelayCommand]
    private async Task SaveTemplate()
    {
        if (_templateRepository == null || string.IsNullOrWhiteSpace(TemplateName)) return;
        // Selectors always come from CssSelectorsText. The URL depends on the tab: index 2 uses
        // SelectorUrl and any other index uses SingleUrl. With no selector lines, "[]" is stored.
        var selectors = CssSelectorsText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var template = new Data.Entities.ScrapingTemplateEntity
        {
            Name = TemplateName,
            Url = ActiveTabIndex == 2 ? SelectorUrl : SingleUrl,
            CssSelectors = JsonSerializer.Serialize(selectors),
        };
        await _templateRepository.SaveAsync(template);
        StatusText = $"Template '{TemplateName}' saved";
        // A reload follows the save so that the list shows what the repository now holds.
        await LoadTemplates();
    }

    [ObservableProperty]
    private ScrapingTemplateEntity? _selectedTemplate;

    [RelayCommand]
    private void LoadSelectedTemplate()
    {
        if (SelectedTemplate == null) return;
        // The template's URL is copied into both URL fields, so it applies whichever tab is used
        // next.
        SingleUrl = SelectedTemplate.Url;
        SelectorUrl = SelectedTemplate.Url;
        try
        {
            // Deserialize returns null for the JSON literal null, and malformed JSON throws into
            // the catch, which clears the selectors instead of failing the command.
            var selectors = JsonSerializer.Deserialize<List<string>>(SelectedTemplate.CssSelectors);
            CssSelectorsText = selectors != null ? string.Join("\n", selectors) : string.Empty;
        }
        catch
        {
            CssSelectorsText = string.Empty;
        }
        TemplateName = SelectedTemplate.Name;
        StatusText = $"Template '{SelectedTemplate.Name}' loaded";
    }

    [RelayCommand]
    private async Task DeleteTemplate()
    {
        if (_templateRepository == null || SelectedTemplate == null) return;
        // The name is captured before the selection is cleared, so the status message can still
        // use it.
        var name = SelectedTemplate.Name;
        await _templateRepository.DeleteAsync(SelectedTemplate.Id);
        SelectedTemplate = null;
        StatusText = $"Template '{name}' deleted";
        await LoadTemplates();
    }

    // --- Scheduled Scraping Management ---

    [ObservableProperty]
    private string _scheduleName = string.Empty;

    /// <summary>
    /// A new schedule defaults to a 60-minute interval and a 5 percent alert threshold.
    /// </summary>
    [ObservableProperty]
    private int _scheduleIntervalMinutes = 60;

    public ObservableCollection<ScrapingScheduleEntity> Schedules { get; } = [];

    [ObservableProperty]
    private ScrapingScheduleEntity? _selectedSchedule;

    [ObservableProperty]
    private string _scheduleAlertEmail = string.Empty;

    [ObservableProperty]
    private double _scheduleAlertThresholdPercent = 5;

    [ObservableProperty]
    private bool _scheduleAlertsEnabled;

    // --- Diff Viewer ---

    [ObservableProperty]
    private ContentSnapshotEntity? _selectedSnapshot;

    public ObservableCollection<ContentSnapshotEntity> ScheduleSnapshots { get; } = [];

    [ObservableProperty]
    private bool _isSnapshotsPopupOpen;

    [ObservableProperty]
    private string _snapshotsPopupTitle = string.Empty;

    /// <summary>
    /// These two record which schedule and URL the snapshot list currently shows.
    /// LoadSnapshotsAsync sets them, and CloseSnapshotsPopup resets them.
    /// </summary>
    public string ActiveSnapshotsUrl { get; private set; } = string.Empty;

    public int? ActiveSnapshotsScheduleId { get; private set; }

    [RelayCommand]
    private async Task LoadSchedules()
    {
        if (_scheduleRepository == null) return;
        Schedules.Clear();
        var schedules = await _scheduleRepository.GetAllAsync();
        foreach (var s in schedules) Schedules.Add(s);
    }

    [RelayCommand]
    private async Task SaveSchedule()
    {
        if (_scheduleRepository == null || string.IsNullOrWhiteSpace(ScheduleName)) return;
        // A schedule takes its URLs from the batch text box, so it cannot be saved while that box
        // is blank. New schedules always start enabled.
        if (string.IsNullOrWhiteSpace(BatchUrlsText)) return;
        var urls = BatchUrlsText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(u => u.Trim()).Where(u => u.Length > 0).ToList();
        var schedule = new Data.Entities.ScrapingScheduleEntity
        {
            Name = ScheduleName,
            Urls = JsonSerializer.Serialize(urls),
            IntervalMinutes = ScheduleIntervalMinutes,
            IsEnabled = true,
            AlertEmail = ScheduleAlertEmail ?? string.Empty,
            AlertChangedThresholdPercent = ScheduleAlertThresholdPercent,
            AlertsEnabled = ScheduleAlertsEnabled,
        };
        await _scheduleRepository.SaveAsync(schedule);
        StatusText = $"Schedule '{ScheduleName}' saved";
        await LoadSchedules();
    }

    [RelayCommand]
    private async Task ToggleSchedule()
    {
        if (_scheduleRepository == null || SelectedSchedule == null) return;
        // The selected entity is changed in place and saved. The status is read from it before the
        // reload replaces the list's objects.
        SelectedSchedule.IsEnabled = !SelectedSchedule.IsEnabled;
        await _scheduleRepository.SaveAsync(SelectedSchedule);
        StatusText = SelectedSchedule.IsEnabled
            ? $"Schedule '{SelectedSchedule.Name}' enabled"
            : $"Schedule '{SelectedSchedule.Name}' disabled";
        await LoadSchedules();
    }

    [RelayCommand]
    private async Task DeleteSchedule()
    {
        if (_scheduleRepository == null || SelectedSchedule == null) return;
        var name = SelectedSchedule.Name;
        // As with templates, the name is kept before the selection is cleared.
        await _scheduleRepository.DeleteAsync(SelectedSchedule.Id);
        SelectedSchedule = null;
        StatusText = $"Schedule '{name}' deleted";
        await LoadSchedules();
    }

    [RelayCommand]
    private async Task ViewSnapshots()
    {
        if (_snapshotRepository == null || SelectedSchedule == null) return;

        // A blank or unreadable Urls value gives an empty list, and then the popup does not open.
        var urls = ParseScheduleUrls(SelectedSchedule.Urls);
        if (urls.Count == 0) return;

        // Load snapshots for the first URL in this schedule
        await LoadSnapshotsAsync(SelectedSchedule.Id, urls[0]);
        SnapshotsPopupTitle = $"Snapshots: {SelectedSchedule.Name}";
        IsSnapshotsPopupOpen = true;
    }

    [RelayCommand]
    private void CloseSnapshotsPopup()
    {
        IsSnapshotsPopupOpen = false;
        ScheduleSnapshots.Clear();
        SelectedSnapshot = null;
        ActiveSnapshotsScheduleId = null;
        ActiveSnapshotsUrl = string.Empty;
    }

    public async Task LoadSnapshotsAsync(int scheduleId, string url)
    {
        if (_snapshotRepository == null) return;

        // At most 30 snapshots are requested. The old list stays visible until the new history
        // arrives, because the clear happens after the await.
        var snapshots = await _snapshotRepository.GetHistoryAsync(scheduleId, url, 30);
        ScheduleSnapshots.Clear();
        foreach (var s in snapshots)
            ScheduleSnapshots.Add(s);

        ActiveSnapshotsScheduleId = scheduleId;
        ActiveSnapshotsUrl = url;
        // Selects the first snapshot, or null when the history is empty.
        SelectedSnapshot = ScheduleSnapshots.FirstOrDefault();
    }

    /// <summary>
    /// Returns an empty list for blank input, the JSON literal null or malformed JSON, so callers
    /// only need to check Count.
    /// </summary>
    private static List<string> ParseScheduleUrls(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    // --- Error Recovery ---

    [ObservableProperty]
    private bool _lastScrapeFailed;

    [ObservableProperty]
    private string _lastScrapeError = string.Empty;
}
