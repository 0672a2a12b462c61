/*
 * Drives a tabbed browser pane: commands validate and normalise addresses, keep tab and bookmark
 * collections, and raise events for a view that owns the real web control. The view runs each
 * requested action and reports back through OnNavigationCompleted and OnNavigationStateChanged,
 * which update the address bar and tab and queue a history write. Bookmarks and history are kept
 * through short-lived database contexts from the factory, one per operation. Reader mode runs in
 * two steps: the toggle raises ReaderModeRequested, and the view then passes the page HTML to
 * ProcessReaderMode. Archive lookups ask the Wayback Machine for the newest capture and navigate
 * to it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TorreTix.Core.Logging;
using TorreTix.Data;
using TorreTix.Data.Entities;
using TorreTix.Licensing;
using System.Net.Http;
using TorreTix.Web.Services;

namespace TorreTix.UI.ViewModels;

public partial class BrowserViewModel : ObservableObject
{
    private readonly ContentExtractionService _contentExtractor;
    private readonly IDbContextFactory<TorreTixDbContext> _factory;
    private readonly IHttpClientFactory? _httpClientFactory;
    /// <summary>
    /// Asks the factory for a fresh named client on each access; the static client with a 15-second
    /// timeout is used only when no factory was injected.
    /// </summary>
    private HttpClient? HttpClientForArchive => _httpClientFactory?.CreateClient("default") ?? _fallbackClient;
    private static readonly HttpClient _fallbackClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    [ObservableProperty]
    private BrowserTabViewModel? _selectedTab;

    [ObservableProperty]
    private string _addressBarText = string.Empty;

    [ObservableProperty]
    private bool _canGoBack;

    [ObservableProperty]
    private bool _canGoForward;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isReaderMode;

    [ObservableProperty]
    private string _readerTitle = string.Empty;

    [ObservableProperty]
    private string _readerByline = string.Empty;

    [ObservableProperty]
    private string _readerContent = string.Empty;

    [ObservableProperty]
    private string _readerTimeToRead = string.Empty;

    public string? PendingNavigationUrl { get; set; }

    [ObservableProperty]
    private bool _enableRefererSpoof;
    /// <summary>
    /// Static, so every instance shares one navigation count for deciding when history is trimmed.
    /// </summary>
    private static int _navCounter;

    public event EventHandler<string>? SendToEditorRequested;
    public event EventHandler<string>? NavigateRequested;
    public event EventHandler? GoBackRequested;
    public event EventHandler? GoForwardRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? NewTabRequested;
    public event EventHandler? CleanPageRequested;
    public event EventHandler? ReaderModeRequested;

    public ObservableCollection<BrowserTabViewModel> Tabs { get; } = [];

    public ObservableCollection<BookmarkViewModel> Bookmarks { get; } = [];

    // Design-time constructor — no DI dependencies (never calls LoadBookmarks)
    internal BrowserViewModel() { }

    /// <summary>
    /// Starts with one blank tab selected, so SelectedTab is set before any command runs, and then
    /// loads bookmarks synchronously.
    /// </summary>
    public BrowserViewModel(ContentExtractionService contentExtractor, IDbContextFactory<TorreTixDbContext> factory, IHttpClientFactory? httpClientFactory = null)
    {
        _contentExtractor = contentExtractor;
        _factory = factory;
        _httpClientFactory = httpClientFactory;

        // Create initial tab
        var initialTab = new BrowserTabViewModel { Title = "New Tab", Url = "about:blank" };
        Tabs.Add(initialTab);
        SelectedTab = initialTab;

        LoadBookmarks();
    }

    /// <summary>
    /// The null check on the factory covers the parameterless instance. Bookmarks are listed newest
    /// first, and the collection is cleared and rebuilt, so calling this again replaces the list
    /// rather than appending.
    /// </summary>
    private void LoadBookmarks()
    {
        if (_factory is null) return;
        using var db = _factory.CreateDbContext();
        var bookmarks = db.Bookmarks
            .OrderByDescending(b => b.CreatedAt)
            .ToList();

        Bookmarks.Clear();
        foreach (var bookmark in bookmarks)
        {
            Bookmarks.Add(new BookmarkViewModel(bookmark));
        }
    }

    [RelayCommand]
    private void Navigate(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        url = url.Trim();

        // Block dangerous URL schemes (file://, javascript:, data:, vbscript:, etc.)
        var colonIdx = url.IndexOf(':');
        var isHostAndPort = System.Text.RegularExpressions.Regex.IsMatch(url, @"^[\w.-]+:\d+(/|$)");
        if (colonIdx > 0 && colonIdx <= 12 && !isHostAndPort)
        {
            var scheme = url[..colonIdx];
            if (scheme.Length > 0 && scheme.All(char.IsLetter))
            {
                var lowerScheme = scheme.ToLowerInvariant();
                // Only allow http, https, and about: — block everything else
                if (lowerScheme != "http" && lowerScheme != "https" && lowerScheme != "about")
                {
                    StatusText = $"Blocked URL scheme: {lowerScheme}:";
                    return;
                }
            }
        }

        // Add https:// if no scheme, or treat as search if no dot
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
        {
            if (isHostAndPort)
            {
                url = $"http://{url}";
            }
            else if (url.Contains('.'))
            {
                url = $"https://{url}";
            }
            else
            {
                // Search query
                url = $"https://www.google.com/search?q={Uri.EscapeDataString(url)}";
            }
        }

        AddressBarText = url;
        // The tab is marked loading here, and OnNavigationCompleted clears that flag once the view
        // reports back.
        if (SelectedTab != null)
        {
            SelectedTab.Url = url;
            SelectedTab.IsLoading = true;
        }

        PendingNavigationUrl = url;
        NavigateRequested?.Invoke(this, url);
    }

    [RelayCommand]
    private void GoBack()
    {
        GoBackRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void GoForward()
    {
        GoForwardRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Refresh()
    {
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Stop()
    {
        StopRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void NewTab()
    {
        var newTab = new BrowserTabViewModel { Title = "New Tab", Url = "about:blank" };
        Tabs.Add(newTab);
        SelectedTab = newTab;
        AddressBarText = string.Empty;
        NewTabRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CloseTab(BrowserTabViewModel? tab)
    {
        // The last remaining tab can't be closed, so Tabs never becomes empty.
        if (tab is null || Tabs.Count <= 1) return;

        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);

        if (SelectedTab == tab)
        {
            // Picks the tab that took the closed one's slot, or the new last tab. For example,
            // closing the third of three tabs (index 2) leaves two, so Min(2, 1) selects index 1;
            // closing index 0 selects the tab that moved into index 0.
            SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
        }
    }

    [RelayCommand]
    private void AddBookmark()
    {
        if (_factory is null || SelectedTab is null || string.IsNullOrEmpty(SelectedTab.Url)) return;

        using var db = _factory.CreateDbContext();

        // Check if already bookmarked
        if (db.Bookmarks.Any(b => b.Url == SelectedTab.Url))
        {
            StatusText = "Already bookmarked";
            return;
        }

        var entity = new BookmarkEntity
        {
            Title = SelectedTab.Title,
            Url = SelectedTab.Url,
            FolderName = "Unsorted",
            CreatedAt = DateTime.UtcNow
        };

        db.Bookmarks.Add(entity);
        db.SaveChanges();

        // Inserted at position 0 to keep the newest-first order that LoadBookmarks produces.
        Bookmarks.Insert(0, new BookmarkViewModel(entity));
        StatusText = "Bookmarked";
    }

    [RelayCommand]
    private void RemoveBookmark(BookmarkViewModel? bookmark)
    {
        if (_factory is null || bookmark is null) return;

        using var db = _factory.CreateDbContext();
        // The in-memory entry is removed even when no database row with that Id is found.
        var entity = db.Bookmarks.Find(bookmark.Id);
        if (entity is not null)
        {
            db.Bookmarks.Remove(entity);
            db.SaveChanges();
        }

        Bookmarks.Remove(bookmark);
    }

    [RelayCommand]
    private void OpenBookmark(BookmarkViewModel? bookmark)
    {
        if (bookmark is null) return;
        Navigate(bookmark.Url);
    }

    [RelayCommand]
    private async Task SendToEditor()
    {
        // The extractor fetches the URL itself rather than using the page already shown. On
        // success the text is sent as a Markdown heading followed by the body.
        if (_contentExtractor is null || SelectedTab is null || string.IsNullOrEmpty(SelectedTab.Url)) return;

        StatusText = "Extracting content...";

        var article = await _contentExtractor.ExtractArticleAsync(SelectedTab.Url);

        if (article.IsSuccess)
        {
            var content = $"# {article.Title}\n\n{article.TextContent}";
            SendToEditorRequested?.Invoke(this, content);
            StatusText = "Sent to editor";
        }
        else
        {
            StatusText = "Failed to extract content";
        }
    }

    [RelayCommand]
    private void CleanPage()
    {
        CleanPageRequested?.Invoke(this, EventArgs.Empty);
        StatusText = "Page cleaned";
    }

    [RelayCommand]
    private void ToggleReaderMode()
    {
        // Only turning reader mode off happens here. Turning it on waits for the view to call
        // ProcessReaderMode, which sets IsReaderMode only if the page is readable.
        if (IsReaderMode)
        {
            IsReaderMode = false;
        }
        else
        {
            ReaderModeRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ProcessReaderMode(string html, string url)
    {
        try
        {
            var article = new SmartReader.Reader(url, html).GetArticle();
            if (article.IsReadable)
            {
                ReaderTitle = article.Title ?? string.Empty;
                // Falls back from byline to author to empty, so the bound properties never receive
                // null.
                ReaderByline = article.Byline ?? article.Author ?? string.Empty;
                ReaderContent = article.TextContent ?? string.Empty;
                // Minutes are truncated, so 4.7 minutes shows "4 min read"; a non-zero time under
                // one minute shows "0 min read".
                ReaderTimeToRead = article.TimeToRead != TimeSpan.Zero
                    ? $"{(int)article.TimeToRead.TotalMinutes} min read"
                    : string.Empty;
                IsReaderMode = true;
                StatusText = "Reader mode";
            }
            else
            {
                StatusText = "Could not extract article content";
            }
        }
        catch (Exception ex)
        {
            // Any parsing failure becomes a status message, so a bad page never throws back into
            // the view.
            StatusText = $"Reader mode failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ArchiveLookup()
    {
        var url = SelectedTab?.Url;
        if (string.IsNullOrEmpty(url) || url.StartsWith("about:")) return;

        StatusText = "Searching Wayback Machine...";
        try
        {
            var encodedUrl = Uri.EscapeDataString(url);
            var api = $"https://web.archive.org/cdx/search/cdx?url={encodedUrl}&output=json&fl=timestamp&limit=1&sort=reverse&filter=statuscode:200";
            var response = await HttpClientForArchive.GetStringAsync(api);
            var result = System.Text.Json.JsonSerializer.Deserialize<string[][]>(response);
            // The CDX JSON output starts with a header row, so a capture exists only when a second
            // row is present; its first field is the timestamp requested through fl=timestamp.
            if (result is { Length: > 1 })
            {
                var timestamp = result[1][0];
                var archiveUrl = $"https://web.archive.org/web/{timestamp}/{url}";
                Navigate(archiveUrl);
                // The 14-digit CDX timestamp begins with a four-digit year, two-digit month and
                // two-digit day, and these are sliced out for display.
                StatusText = $"Loaded archived version from {timestamp[..4]}-{timestamp[4..6]}-{timestamp[6..8]}";
            }
            else
            {
                StatusText = "No archived version found";
            }
        }
        catch
        {
            StatusText = "Wayback Machine lookup failed";
        }
    }

    [RelayCommand]
    private void SendReaderToEditor()
    {
        if (string.IsNullOrWhiteSpace(ReaderContent)) return;
        // Without a title the body is sent alone, avoiding an empty "# " heading.
        var content = string.IsNullOrWhiteSpace(ReaderTitle) ? ReaderContent : $"# {ReaderTitle}\n\n{ReaderContent}";
        SendToEditorRequested?.Invoke(this, content);
        StatusText = "Reader content sent to editor";
    }

    public void OpenUrl(string url)
    {
        Navigate(url);
    }

    public void OnNavigationCompleted(string url, string title)
    {
        AddressBarText = url;
        if (SelectedTab != null)
        {
            SelectedTab.Url = url;
            SelectedTab.Title = title;
            SelectedTab.IsLoading = false;
        }
        IsLoading = false;
        // Fire-and-forget: AddToHistoryAsync catches and logs its own exceptions, so navigation
        // handling never waits on or fails because of the history write.
        _ = AddToHistoryAsync(url, title);
    }

    public void OnNavigationStateChanged(bool canGoBack, bool canGoForward)
    {
        CanGoBack = canGoBack;
        CanGoForward = canGoForward;
    }

    private async Task AddToHistoryAsync(string url, string title)
    {
        // about: pages and empty URLs are never recorded.
        if (_factory is null || string.IsNullOrEmpty(url) || url.StartsWith("about:")) return;

        try
        {
            using var db = _factory.CreateDbContext();
            db.BrowsingHistory.Add(new BrowsingHistoryEntity
            {
                Title = title,
                Url = url,
                VisitedAt = DateTime.UtcNow
            });

            // Cleanup old history every 100 navigations (not every page)
            if (Interlocked.Increment(ref _navCounter) % 100 == 0)
            {
                // The new visit is still pending at this point, so the count covers only saved
                // rows.
                var count = await db.BrowsingHistory.CountAsync();
                if (count > 1000)
                {
                    var toRemove = await db.BrowsingHistory
                        .OrderBy(h => h.VisitedAt)
                        .Take(count - 1000)
                        .ToListAsync();
                    db.BrowsingHistory.RemoveRange(toRemove);
                }
            }

            // A single save commits both the new visit and any trimming together.
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "BrowserViewModel.AddToHistoryAsync");
        }
    }
}
