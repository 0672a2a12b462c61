/*
 * Backs a search screen over folders indexed as workspaces. Choosing a folder saves or refreshes
 * its workspace record, reloads the list, selects it and starts indexing with progress reporting.
 * Query edits and workspace switches go through a 300 ms debounce timer before a search runs on a
 * worker thread. Indexing and search each restart their own cancellation source, so a newer run
 * cancels an older one and stale results are thrown away. Opening a result raises an event with
 * the full path and leaves the actual opening to a subscriber.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.UI.ViewModels;

public partial class GlobalSearchViewModel : ObservableObject, IDisposable
{
    private readonly WorkspaceRepository _workspaceRepo;
    private readonly DocumentIndexRepository _indexRepo;
    private readonly DocumentIndexerService _indexer;
    private readonly IFileDialogService _fileDialog;
    /// <summary>
    /// Restarted by each search, so only the newest search's token is live.
    /// </summary>
    private readonly TorreTix.Core.Utilities.RestartableCancellation _searchCts = new();
    private readonly TorreTix.Core.Utilities.RestartableCancellation _indexCts = new();
    private readonly DispatcherTimer _searchDebounce;
    private bool _disposed;

    public ObservableCollection<WorkspaceEntity> Workspaces { get; } = new();
    public ObservableCollection<SearchResult> Results { get; } = new();

    [ObservableProperty] private WorkspaceEntity? _currentWorkspace;
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _isIndexing;
    [ObservableProperty] private int _indexProgressProcessed;
    [ObservableProperty] private int _indexProgressTotal;
    [ObservableProperty] private string _statusText = string.Empty;

    public event EventHandler<string>? OpenFileRequested;

    public GlobalSearchViewModel(
        WorkspaceRepository workspaceRepo,
        DocumentIndexRepository indexRepo,
        DocumentIndexerService indexer,
        IFileDialogService fileDialog)
    {
        _workspaceRepo = workspaceRepo;
        _indexRepo = indexRepo;
        _indexer = indexer;
        _fileDialog = fileDialog;

        // Each change stops and restarts this timer, so a search runs only once edits pause for
        // 300 ms.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause rather than every 300 ms.
            _searchDebounce.Stop();
            _ = SearchAsync();
        };
    }

    public async Task LoadWorkspacesAsync()
    {
        var list = await _workspaceRepo.GetAllAsync();
        Workspaces.Clear();
        foreach (var w in list) Workspaces.Add(w);
        // Keeps an existing selection across reloads and only falls back to the first workspace
        // when nothing is selected.
        if (CurrentWorkspace == null && Workspaces.Count > 0)
            CurrentWorkspace = Workspaces[0];
    }

    [RelayCommand]
    private async Task OpenWorkspaceAsync()
    {
        var path = _fileDialog.ShowFolderDialog("Select a folder to index");
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;

        var existing = await _workspaceRepo.GetByRootPathAsync(path);
        WorkspaceEntity ws;
        if (existing != null)
        {
            ws = existing;
            ws.LastOpenedAt = DateTime.UtcNow;
            await _workspaceRepo.SaveAsync(ws);
        }
        else
        {
            // The name is the last folder segment once trailing slashes are trimmed, so
            // "D:\Projects\Site\" gives "Site"; an empty segment falls back to the whole path.
            ws = await _workspaceRepo.SaveAsync(new WorkspaceEntity
            {
                Name = Path.GetFileName(path.TrimEnd('/', '\\')) is { Length: > 0 } n ? n : path,
                RootPath = path,
                CreatedAt = DateTime.UtcNow,
                LastOpenedAt = DateTime.UtcNow,
            });
        }

        await LoadWorkspacesAsync();
        // Selects the instance held in the refreshed list, matched by Id, so the selection and the
        // list share one object; the saved entity is used if it is missing.
        CurrentWorkspace = Workspaces.FirstOrDefault(w => w.Id == ws.Id) ?? ws;
        await IndexNowAsync();
    }

    [RelayCommand]
    private async Task IndexNowAsync()
    {
        var ws = CurrentWorkspace;
        if (ws == null || string.IsNullOrWhiteSpace(ws.RootPath)) return;

        IsIndexing = true;
        IndexProgressProcessed = 0;
        IndexProgressTotal = 0;
        StatusText = $"Indexing {ws.Name}...";
        var ct = _indexCts.Restart();

        // Progress<T> captures the context current when it is built, so these updates are posted
        // back to that context rather than to the indexer's thread.
        var progress = new Progress<(int processed, int total)>(p =>
        {
            IndexProgressProcessed = p.processed;
            IndexProgressTotal = p.total;
        });

        try
        {
            var indexed = await _indexer.IndexWorkspaceAsync(ws.Id, ws.RootPath, progress, ct);
            await _workspaceRepo.UpdateIndexStatsAsync(ws.Id, indexed);
            // Updates the in-memory entity directly so the UI shows the new count without a
            // reload.
            ws.FileCount = indexed;
            ws.LastIndexedAt = DateTime.UtcNow;
            // Pluralises by count, for example "Indexed 1 file." versus "Indexed 3 files.".
            StatusText = $"Indexed {indexed} file{(indexed == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException)
        {
            // A run cancelled by a newer one leaves the status and busy flag to it.
            if (!ct.IsCancellationRequested) StatusText = "Indexing cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = $"Indexing failed: {ex.Message}";
        }
        finally
        {
            if (!ct.IsCancellationRequested) IsIndexing = false;
        }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        var query = (Query ?? string.Empty).Trim();
        if (query.Length == 0)
        {
            Results.Clear();
            StatusText = string.Empty;
            return;
        }

        IsSearching = true;
        var ct = _searchCts.Restart();
        try
        {
            int? scope = CurrentWorkspace?.Id;
            // The repository query runs off the UI thread; a null scope is passed when no
            // workspace is selected, and at most 100 results are requested.
            var results = await Task.Run(() => _indexRepo.SearchAsync(scope, query, 100), ct);
            // A newer search may have restarted the source while this one awaited; throwing here
            // drops these stale results before they reach the collection.
            ct.ThrowIfCancellationRequested();

            Results.Clear();
            foreach (var r in results) Results.Add(r);

            var totalHits = Results.Sum(r => r.Hits.Count);
            // Three hits across two files gives "3 matches in 2 files.".
            StatusText = Results.Count == 0
                ? "No matches."
                : $"{totalHits} match{(totalHits == 1 ? "" : "es")} in {Results.Count} file{(Results.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText = $"Search failed: {ex.Message}";
        }
        finally
        {
            IsSearching = false;
        }
    }

    [RelayCommand]
    private void OpenResult(SearchResult? result)
    {
        if (result == null) return;
        var ws = Workspaces.FirstOrDefault(w => w.Id == result.WorkspaceId);
        if (ws == null) return;

        // Stored paths use '/', so they are converted to the platform separator; "src/a.cs" under
        // "D:\Proj" becomes "D:\Proj\src\a.cs" on Windows.
        var combined = Path.Combine(ws.RootPath, result.FilePath.Replace('/', Path.DirectorySeparatorChar));
        OpenFileRequested?.Invoke(this, combined);
    }

    partial void OnCurrentWorkspaceChanged(WorkspaceEntity? value)
    {
        // Reruns the current query against the new workspace, through the debounce so rapid
        // switching triggers one search.
        if (!string.IsNullOrWhiteSpace(Query))
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        if (value != null)
            _ = _workspaceRepo.MarkOpenedAsync(value.Id);
    }

    partial void OnQueryChanged(string value)
    {
        _searchDebounce.Stop();
        if (string.IsNullOrWhiteSpace(value))
        {
            // Cancels any search still in flight so its results cannot repopulate the list after
            // it is cleared.
            _searchCts.Cancel();
            Results.Clear();
            StatusText = string.Empty;
            return;
        }
        _searchDebounce.Start();
    }

    public void Dispose()
    {
        // Repeated calls return early, so the cancellation sources are disposed only once.
        if (_disposed) return;
        _disposed = true;
        _searchDebounce.Stop();
        _searchCts.Dispose();
        _indexCts.Dispose();
    }
}
