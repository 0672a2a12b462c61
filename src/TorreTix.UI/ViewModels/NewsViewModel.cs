/*
 * Drives a news reader screen. It loads subscribed feeds and their folder names from the database,
 * then queries stored feed items into Articles using the selected feed or folder, the read/starred
 * filter and the search text. Commands add, remove and refresh feeds, persist read and star
 * toggles, import and export OPML, and swap in external aggregated lists. It also streams an AI
 * summary of the open article. The selection fields are shared state read by LoadArticlesAsync, so
 * each command sets them before reloading. Methods that touch the database create a context from
 * the factory and dispose it within the same call.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Services;
using TorreTix.Data;
using TorreTix.Data.Entities;
using TorreTix.Web.Services;

namespace TorreTix.UI.ViewModels;

public partial class NewsViewModel : ObservableObject
{
    private readonly FeedReaderService _feedReader;
    private readonly FeedRefreshService _feedRefresh;
    private readonly ContentExtractionService _contentExtractor;
    private readonly OpmlService _opmlService;
    private readonly ContentAggregationService _aggregation;
    private readonly IDbContextFactory<TorreTixDbContext> _factory;
    private readonly IFileDialogService _fileDialog;
    private readonly ILlmService _builtInLlm;
    private readonly ILlmService _ollamaLlm;
    /// <summary>
    /// Cancels the summary run in progress and also identifies it: each run compares this field
    /// with its own source, so a run that a newer one has replaced stops writing to the summary
    /// properties.
    /// </summary>
    private CancellationTokenSource? _aiCts;

    public ObservableCollection<RssFeedViewModel> Feeds { get; } = new();
    /// <summary>
    /// The whole collection is replaced on each load instead of being cleared and refilled, and
    /// SetProperty raises the change so bindings pick up the new instance.
    /// </summary>
    private ObservableCollection<ContentItemViewModel> _articles = new();
    public ObservableCollection<ContentItemViewModel> Articles
    {
        get => _articles;
        private set => SetProperty(ref _articles, value);
    }
    public ObservableCollection<string> Folders { get; } = new();

    [ObservableProperty] private ContentItemViewModel? _selectedArticle;
    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _selectedFolder = "All";
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private int _unreadCount;
    [ObservableProperty] private string _articleContent = string.Empty;
    [ObservableProperty] private string _articleTitle = string.Empty;
    [ObservableProperty] private string _articleMeta = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    /// <summary>
    /// LoadArticlesAsync compares these exact strings, so any other value applies no read or
    /// starred filter.
    /// </summary>
    [ObservableProperty] private string _filterMode = "All"; // All, Unread, Starred
    [ObservableProperty] private bool _isAiGenerating;
    [ObservableProperty] private string _aiStatusText = string.Empty;
    [ObservableProperty] private string _aiSummaryText = string.Empty;
    /// <summary>
    /// Computed rather than stored; the change hooks for IsAiGenerating and AiSummaryText raise its
    /// notification.
    /// </summary>
    public bool IsAiSummaryVisible => IsAiGenerating || !string.IsNullOrEmpty(AiSummaryText);

    /// <summary>
    /// The two services are passed with the built-in one first, and the choice is made by
    /// SelectActive; a null result means no model is usable, which AiSummarizeArticleAsync reports.
    /// </summary>
    private ILlmService? ActiveLlmService => LlmPromptBuilder.SelectActive([_builtInLlm, _ollamaLlm]);

    public event EventHandler<string>? SendToEditorRequested;
    public event EventHandler<string>? OpenInBrowserRequested;

    /// <summary>Parameterless constructor without injected services.</summary>
    internal NewsViewModel()
    {
        _feedReader = null!;
        _feedRefresh = null!;
        _contentExtractor = null!;
        _opmlService = null!;
        _aggregation = null!;
        _factory = null!;
        _fileDialog = null!;
    }

    public NewsViewModel(
        FeedReaderService feedReader,
        FeedRefreshService feedRefresh,
        ContentExtractionService contentExtractor,
        OpmlService opmlService,
        ContentAggregationService aggregation,
        IDbContextFactory<TorreTixDbContext> factory,
        IFileDialogService fileDialog,
        LlamaSharpLlmService builtInLlm,
        OllamaLlmService ollamaLlm)
    {
        _feedReader = feedReader;
        _feedRefresh = feedRefresh;
        _contentExtractor = contentExtractor;
        _opmlService = opmlService;
        _aggregation = aggregation;
        _factory = factory;
        _fileDialog = fileDialog;
        _builtInLlm = builtInLlm;
        _ollamaLlm = ollamaLlm;

        // A refresh that finds nothing leaves the current status text unchanged.
        _feedRefresh.RefreshCompleted += (_, count) =>
        {
            if (count > 0) StatusText = $"{count} new articles";
        };

        // The task is discarded, but LoadFeedsAsync catches every exception in its own body and
        // reports it through StatusText.
        _ = LoadFeedsAsync();
    }

    private async Task LoadFeedsAsync()
    {
        try
        {
            await using var db = _factory.CreateDbContext();
            // This ordering becomes the order of Feeds, grouped by folder and then by title.
            var feeds = await db.RssFeeds.OrderBy(f => f.FolderName).ThenBy(f => f.Title).ToListAsync();

            Feeds.Clear();
            // The set drops duplicate folder names, and the "All" seed keeps that entry present
            // even when no feed has a folder.
            var folders = new HashSet<string> { "All" };

            foreach (var f in feeds)
            {
                Feeds.Add(new RssFeedViewModel(f));
                if (!string.IsNullOrEmpty(f.FolderName)) folders.Add(f.FolderName);
            }

            Folders.Clear();
            // "All" maps to the empty string so it sorts first; for example, {Tech, All, News}
            // becomes All, News, Tech.
            foreach (var f in folders.OrderBy(f => f == "All" ? "" : f))
                Folders.Add(f);

            // Articles depend on the current filters, and the unread count is recomputed against
            // the freshly loaded data.
            await LoadArticlesAsync();
            UpdateUnreadCount();
        }
        catch
        {
            StatusText = "Failed to load feeds";
        }
    }

    private async Task LoadArticlesAsync()
    {
        await using var db = _factory.CreateDbContext();
        var query = db.RssFeedItems.Include(i => i.Feed).AsQueryable();

        // A selected feed takes precedence over the folder, and the folder "All" means no folder
        // filter.
        if (_selectedFeedId != null)
            query = query.Where(i => i.FeedId == _selectedFeedId);
        else if (SelectedFolder != "All")
            query = query.Where(i => i.Feed.FolderName == SelectedFolder);

        if (FilterMode == "Unread") query = query.Where(i => !i.IsRead);
        else if (FilterMode == "Starred") query = query.Where(i => i.IsStarred);

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // Both sides are lowercased so the match ignores case, and a null Description is
            // checked before use.
            var q = SearchQuery.ToLowerInvariant();
            query = query.Where(i => i.Title.ToLower().Contains(q) || (i.Description != null && i.Description.ToLower().Contains(q)));
        }

        // The newest items come first and at most 200 are loaded, so the status count never
        // exceeds 200.
        var items = await query.OrderByDescending(i => i.PublishedAt).Take(200).ToListAsync();
        Articles = new ObservableCollection<ContentItemViewModel>(items.Select(i => new ContentItemViewModel(i)));
        StatusText = $"{Articles.Count} articles";
    }

    private void UpdateUnreadCount()
    {
        using var db = _factory.CreateDbContext();
        // Counts unread items across all feeds, whatever the current filter or selection.
        UnreadCount = db.RssFeedItems.Count(i => !i.IsRead);
    }

    partial void OnSelectedArticleChanged(ContentItemViewModel? value)
    {
        // Clearing the selection blanks the reading pane.
        if (value == null)
        {
            ArticleTitle = string.Empty;
            ArticleContent = string.Empty;
            ArticleMeta = string.Empty;
            return;
        }

        ArticleTitle = value.Title;
        ArticleMeta = $"{value.Source} • {value.TimeAgo}";
        // Falls back to the feed Description when the item has no full content.
        ArticleContent = !string.IsNullOrEmpty(value.Content) ? value.Content : value.Description;

        if (!value.IsRead)
        {
            // The view model flag is set before the database update, so the row shows as read even
            // if the item is not found; the unread count is only refreshed when the save happens.
            value.IsRead = true;
            using var db = _factory.CreateDbContext();
            var item = db.RssFeedItems.Find(value.Id);
            if (item != null)
            {
                item.IsRead = true;
                db.SaveChanges();
                UpdateUnreadCount();
            }
        }
    }

    partial void OnIsAiGeneratingChanged(bool value) => OnPropertyChanged(nameof(IsAiSummaryVisible));

    partial void OnAiSummaryTextChanged(string value) => OnPropertyChanged(nameof(IsAiSummaryVisible));

    [RelayCommand]
    private async Task AddFeed(string? url)
    {
        // A blank URL is ignored and the status is left unchanged.
        if (string.IsNullOrWhiteSpace(url)) return;
        StatusText = "Adding feed...";

        RssFeedEntity? feed;
        await using (var db = _factory.CreateDbContext())
        {
            // The context lives only for the add; a null result means the feed could not be added.
            feed = await _feedReader.AddFeedAsync(url.Trim(), null, db);
        }

        if (feed != null)
        {
            Feeds.Add(new RssFeedViewModel(feed));
            // A new folder is appended at the end, without the sorting that LoadFeedsAsync
            // applies.
            if (!string.IsNullOrEmpty(feed.FolderName) && !Folders.Contains(feed.FolderName)) Folders.Add(feed.FolderName);
            StatusText = $"Added: {feed.Title}";
            await LoadArticlesAsync();
            UpdateUnreadCount();
        }
        else
        {
            StatusText = "Failed to add feed — check the URL";
        }
    }

    [RelayCommand]
    private async Task RemoveFeed(RssFeedViewModel? feed)
    {
        if (feed == null) return;
        await using (var db = _factory.CreateDbContext())
        {
            var entity = await db.RssFeeds.FindAsync(feed.Id);
            if (entity != null)
            {
                // The feed's items are removed in the same SaveChanges as the feed itself.
                var items = db.RssFeedItems.Where(i => i.FeedId == entity.Id);
                db.RssFeedItems.RemoveRange(items);
                db.RssFeeds.Remove(entity);
                await db.SaveChangesAsync();
            }
        }

        // The feed leaves the list even when no matching row was found.
        Feeds.Remove(feed);
        // Clears the selection if the removed feed was selected, so the reload does not filter on
        // a feed that no longer exists.
        if (_selectedFeedId == feed.Id) _selectedFeedId = null;
        await LoadArticlesAsync();
        StatusText = "Feed removed";
    }

    [RelayCommand]
    private async Task RefreshAll()
    {
        // The finally block resets this flag whether the refresh succeeds or throws.
        IsRefreshing = true;
        StatusText = "Refreshing feeds...";

        try
        {
            var count = await _feedRefresh.RefreshAllAsync();
            StatusText = count > 0 ? $"{count} new articles" : "All feeds up to date";
            await LoadArticlesAsync();
            UpdateUnreadCount();
        }
        catch
        {
            StatusText = "Refresh failed";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task RefreshFeed(RssFeedViewModel? feed)
    {
        if (feed == null) return;
        StatusText = $"Refreshing {feed.Title}...";
        // Unlike RefreshAll, this method does not catch exceptions from the refresh.
        var count = await _feedRefresh.RefreshFeedAsync(feed.Id);
        StatusText = count > 0 ? $"{count} new articles from {feed.Title}" : $"{feed.Title} — up to date";
        await LoadArticlesAsync();
        UpdateUnreadCount();
    }

    [RelayCommand]
    private void ToggleRead(ContentItemViewModel? article)
    {
        if (article == null) return;
        // Flips the flag on the view model first and then copies that value to the database row;
        // the unread count is refreshed after the save.
        article.IsRead = !article.IsRead;
        using var db = _factory.CreateDbContext();
        var item = db.RssFeedItems.Find(article.Id);
        if (item != null)
        {
            item.IsRead = article.IsRead;
            db.SaveChanges();
            UpdateUnreadCount();
        }
    }

    [RelayCommand]
    private void ToggleStar(ContentItemViewModel? article)
    {
        if (article == null) return;
        // Starring does not affect the unread count, so no recount follows.
        article.IsStarred = !article.IsStarred;
        using var db = _factory.CreateDbContext();
        var item = db.RssFeedItems.Find(article.Id);
        if (item != null)
        {
            item.IsStarred = article.IsStarred;
            db.SaveChanges();
        }
    }

    [RelayCommand]
    private async Task SendToEditor()
    {
        if (SelectedArticle == null) return;
        // Starts with the content shown in the pane, which is what is sent if extraction is
        // skipped or fails.
        var content = ArticleContent;

        if (!string.IsNullOrEmpty(SelectedArticle.Link))
        {
            StatusText = "Extracting content...";
            try
            {
                // Extraction is limited to 10 seconds; a timeout, like any other exception, keeps
                // the feed content.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var extracted = await _contentExtractor.ExtractArticleAsync(SelectedArticle.Link, cts.Token);
                // On success the content becomes a heading plus text; for a title "X" it starts
                // with "# X" followed by a blank line.
                if (extracted.IsSuccess)
                    content = $"# {extracted.Title}\n\n{extracted.TextContent}";
            }
            catch { /* fall back to RSS content */ }
        }

        if (!string.IsNullOrEmpty(content))
        {
            SendToEditorRequested?.Invoke(this, content);
            StatusText = "Sent to editor";
        }
        else
        {
            StatusText = "No content to send";
        }
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        // Only raises the event; the subscriber opens the link.
        if (SelectedArticle?.Link != null)
            OpenInBrowserRequested?.Invoke(this, SelectedArticle.Link);
    }

    [RelayCommand]
    private async Task ImportOpml()
    {
        var file = _fileDialog.ShowOpenFileDialog(
            filter: "OPML files (*.opml;*.xml)|*.opml;*.xml|All files (*.*)|*.*");
        // A null path means the dialog was cancelled.
        if (file == null) return;

        try
        {
            var xml = await File.ReadAllTextAsync(file);
            var entries = _opmlService.ImportOpml(xml);
            StatusText = $"Importing {entries.Count} feeds...";

            int added = 0;
            // One context is shared by every AddFeedAsync call in the import, and only non-null
            // results count as added.
            await using (var db = _factory.CreateDbContext())
            {
                foreach (var entry in entries)
                {
                    var feed = await _feedReader.AddFeedAsync(entry.XmlUrl, entry.Folder, db);
                    if (feed != null) added++;
                }
            }

            StatusText = $"Imported {added} feeds";
            // A full reload rebuilds Feeds, Folders and Articles so the imported feeds appear with
            // sorted folders.
            await LoadFeedsAsync();
        }
        catch
        {
            StatusText = "Failed to import OPML";
        }
    }

    [RelayCommand]
    private async Task ExportOpml()
    {
        var file = _fileDialog.ShowSaveFileDialog(
            filter: "OPML files (*.opml)|*.opml",
            defaultName: "TorreTix_Feeds.opml");
        if (file == null) return;

        List<RssFeedEntity> feeds;
        await using (var db = _factory.CreateDbContext())
        {
            feeds = await db.RssFeeds.ToListAsync();
        }
        // Each entry carries the feed title, URL and folder, and its third value is null.
        var entries = feeds.Select(f => new OpmlExportEntry(f.Title, f.Url, null, f.FolderName)).ToList();

        var xml = _opmlService.ExportOpml(entries, "TorreTix Feed Subscriptions");
        // Only the file write is guarded; the database read and the OPML build above are not
        // inside the try block.
        try
        {
            await File.WriteAllTextAsync(file, xml);
            StatusText = $"Exported {entries.Count} feeds";
        }
        catch
        {
            StatusText = "Failed to export OPML";
        }
    }

    /// <summary>
    /// Re-runs the query with the current SearchQuery and filters.
    /// </summary>
    [RelayCommand] private async Task Search() => await LoadArticlesAsync();
    [RelayCommand]
    private async Task SetFilterMode(string? mode)
    {
        // A null mode resets the filter to "All".
        FilterMode = mode ?? "All";
        await LoadArticlesAsync();
    }

    private int? _selectedFeedId;

    [RelayCommand]
    private async Task SelectFeed(RssFeedViewModel? feed)
    {
        // A null feed clears the feed filter, so the query falls back to the selected folder.
        _selectedFeedId = feed?.Id;
        await LoadArticlesAsync();
    }

    [RelayCommand]
    private async Task SelectFolder(string? folder)
    {
        // Clears the feed selection so that the folder filter applies.
        _selectedFeedId = null;
        SelectedFolder = folder ?? "All";
        await LoadArticlesAsync();
    }

    /// <summary>
    /// The Browse commands replace Articles with aggregated items that do not come from the
    /// database, and the next LoadArticlesAsync, for example after a search or filter change,
    /// replaces them again.
    /// </summary>
    [RelayCommand] private async Task BrowseTrending()
    {
        StatusText = "Loading trending content...";
        try
        {
            var items = await _aggregation.GetTrendingAsync();
            Articles = new ObservableCollection<ContentItemViewModel>(items.Select(ContentItemViewModel.FromContentItem));
            StatusText = $"{items.Count} trending items";
        }
        catch { StatusText = "Failed to load trending content"; }
    }

    [RelayCommand] private async Task BrowseGoogleNews()
    {
        StatusText = "Loading Google News...";
        try
        {
            var items = await _aggregation.GetGoogleNewsHeadlinesAsync();
            Articles = new ObservableCollection<ContentItemViewModel>(items.Select(ContentItemViewModel.FromContentItem));
            StatusText = $"{items.Count} headlines";
        }
        catch { StatusText = "Failed to load Google News"; }
    }

    [RelayCommand] private async Task BrowseHackerNews()
    {
        StatusText = "Loading Hacker News...";
        try
        {
            var items = await _aggregation.GetHackerNewsTopAsync();
            Articles = new ObservableCollection<ContentItemViewModel>(items.Select(ContentItemViewModel.FromContentItem));
            StatusText = $"{items.Count} stories";
        }
        catch { StatusText = "Failed to load Hacker News"; }
    }

    [RelayCommand] private async Task BrowseReddit()
    {
        StatusText = "Loading Reddit...";
        try
        {
            var items = await _aggregation.GetRedditHotAsync();
            Articles = new ObservableCollection<ContentItemViewModel>(items.Select(ContentItemViewModel.FromContentItem));
            StatusText = $"{items.Count} posts";
        }
        catch { StatusText = "Failed to load Reddit"; }
    }

    [RelayCommand]
    private async Task AiSummarizeArticleAsync()
    {
        // The summary works on the content shown in the pane, so an article with no displayed text
        // cannot be summarized.
        if (string.IsNullOrWhiteSpace(ArticleContent))
        {
            AiStatusText = "Select an article first";
            return;
        }

        var llm = ActiveLlmService;
        if (llm == null)
        {
            AiStatusText = "No AI model loaded";
            return;
        }

        // The earlier run is cancelled and replaced here, so its callbacks and its finally block
        // no longer match _aiCts and leave the new run's state alone.
        var cts = new CancellationTokenSource();
        _aiCts?.Cancel();
        _aiCts = cts;
        IsAiGenerating = true;
        AiStatusText = "Summarizing...";
        AiSummaryText = string.Empty;

        try
        {
            var prompt = LlmPromptBuilder.Build(TorreTix.Core.Enums.LlmTask.Summarize, ArticleContent, null, null);
            // Progress<T> captures the current synchronization context when it is created, so
            // these updates are posted back to that context; the guard drops reports from a run
            // that has been replaced.
            var progress = new Progress<string>(text => { if (_aiCts == cts) AiSummaryText = text; });
            // Streaming runs on the thread pool so that reading chunks does not block the UI.
            var result = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                long lastFlush = Environment.TickCount64;
                await foreach (var chunk in llm.GenerateStreamingAsync(prompt, cts.Token))
                {
                    sb.Append(chunk);
                    var now = Environment.TickCount64;
                    // Throttles updates to one every 80 ms or more, sending the whole accumulated
                    // text each time; with chunks at 30 ms and 90 ms after start, only the 90 ms
                    // chunk triggers a report.
                    if (now - lastFlush >= 80) { ((IProgress<string>)progress).Report(sb.ToString()); lastFlush = now; }
                }
                return sb.ToString();
            });
            if (_aiCts == cts)
            {
                // Text that arrived after the last throttled report becomes visible here.
                AiSummaryText = result;
                AiStatusText = string.IsNullOrWhiteSpace(AiSummaryText) ? "No output" : "Done";
            }
        }
        catch (OperationCanceledException)
        {
            if (_aiCts == cts) AiStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            if (_aiCts == cts) AiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // Only the current run clears _aiCts and the generating flag, while every run disposes
            // its own source.
            if (_aiCts == cts)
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
        // The running summary then raises OperationCanceledException, and its catch and finally
        // blocks set the status and clear the generating state.
        _aiCts?.Cancel();
    }
}
