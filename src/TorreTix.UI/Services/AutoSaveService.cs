using System.IO;
using System.Windows.Threading;
using TorreTix.Core.Constants;
using TorreTix.Core.Logging;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Services;

/// <summary>
/// Each tick writes every dirty tab's text to its own file under AppData\TorreTix\autosave and
/// records it in the repository for later recovery. A tab that turns clean or is closed loses both
/// its file and its entry.
/// </summary>
public class AutoSaveService : IDisposable
{
    private readonly AutoSaveRepository _repository;
    private readonly EditorViewModel _editorVm;
    private readonly DispatcherTimer _timer;
    private readonly string _autoSaveDir;
    /// <summary>
    /// Tracks whether an OnTick invocation is currently writing files. The
    /// timer uses &quot;async void OnTick&quot;; without a reentrancy guard a
    /// slow AutoSave (large docs, slow disk) could overlap with the next
    /// tick and corrupt the per-tab state. Skip the overlapping tick rather
    /// than queue — the next interval will pick up the latest content.
    /// </summary>
    private bool _tickInProgress;
    /// <summary>
    /// Per-tab auto-save state. Keyed by tab reference via
    /// ConditionalWeakTable so a closed tab is GC'd together with its
    /// state — no manual cull, no leak.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DocumentTabViewModel, TabAutoSaveState> _state = new();

    /// <summary>
    /// FilePath and EntryId are set on the first write and reused after that, so a tab keeps one
    /// file and one entry until it is discarded.
    /// </summary>
    private sealed class TabAutoSaveState
    {
        public string? FilePath;
        public int? EntryId;
        public string LastSavedContent = string.Empty;
    }

    public AutoSaveService(AutoSaveRepository repository, EditorViewModel editorVm)
    {
        _repository = repository;
        _editorVm = editorVm;

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _autoSaveDir = Path.Combine(appData, "TorreTix", "autosave");
        // No error when the folder already exists.
        Directory.CreateDirectory(_autoSaveDir);

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(AppConstants.DefaultAutoSaveIntervalSeconds)
        };
        _timer.Tick += OnTick;

        // A closed tab's text was saved or discarded: it is no longer offered for recovery.
        _editorVm.Tabs.CollectionChanged += (_, e) =>
        {
            // The discard is not awaited; DiscardStateAsync logs its own repository failures and
            // ignores file-delete failures.
            foreach (var tab in e.OldItems?.OfType<DocumentTabViewModel>() ?? [])
                _ = DiscardStateAsync(tab);
        };
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    public void SetInterval(int seconds)
    {
        _timer.Interval = TimeSpan.FromSeconds(seconds);
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        if (_tickInProgress)
            return;
        _tickInProgress = true;
        try
        {
            await AutoSaveAllDirtyTabsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "AutoSaveService.OnTick");
        }
        finally
        {
            _tickInProgress = false;
        }
    }

    private async Task AutoSaveAllDirtyTabsAsync()
    {
        // Iterate a copy: the awaits below let tabs open or close, which would break an enumerator
        // over the live collection.
        var tabs = _editorVm.Tabs.ToList();
        foreach (var tab in tabs)
        {
            try
            {
                // Skip tabs that are not dirty — and clear their state so a
                // subsequent re-edit starts fresh.
                if (!tab.IsDirty)
                {
                    await DiscardStateAsync(tab);
                    continue;
                }

                // Snapshot the buffer NOW before any awaits. If we read
                // tab.Content more than once (e.g. once for state recording and
                // once for the disk write) a concurrent edit could land between
                // the reads and the recovered snapshot would be a mishmash.
                // Reading once into a local guarantees every stored artefact
                // (snapshot file, LastSavedContent, recovery row) reflects the
                // same buffer state.
                var snapshot = tab.Content;
                // State is created empty on the first dirty tick. FilePath is still null then, so
                // the first write happens even when the content matches the empty
                // LastSavedContent.
                var state = _state.GetOrCreateValue(tab);

                if (state.FilePath != null && state.LastSavedContent == snapshot)
                    continue; // no changes — snapshot is identical to last save

                // The GUID prefix keeps two tabs with the same file name from sharing a snapshot
                // file. The name is then reused on every later tick.
                state.FilePath ??= Path.Combine(_autoSaveDir,
                    $"{Guid.NewGuid():N}_{SanitizeFileName(tab.Document.FileName)}");

                // If this write throws, no entry is created, and the next tick retries with the
                // same path.
                await File.WriteAllTextAsync(state.FilePath, snapshot);

                // Create or update DB entry.
                if (state.EntryId == null)
                {
                    // A document never saved to disk has no path and is stored with an empty one.
                    var entry = await _repository.CreateEntryAsync(
                        tab.Document.FilePath ?? string.Empty,
                        state.FilePath,
                        tab.Document.FileName);
                    state.EntryId = entry.Id;
                }
                else
                {
                    await _repository.TouchEntryAsync(state.EntryId.Value);
                }

                // The tab was closed while this tick wrote it: its discard has already run without
                // this file and entry, so drop them now.
                if (!_editorVm.Tabs.Contains(tab))
                {
                    // The earlier discard already removed this tab's state from the table. Putting
                    // it back lets DiscardStateAsync find the new file and entry and delete them.
                    _state.AddOrUpdate(tab, state);
                    await DiscardStateAsync(tab);
                    continue;
                }

                // CRITICAL: LastSavedContent must reflect exactly what we
                // wrote to disk, not whatever tab.Content happens to be now.
                // Between the File.WriteAllTextAsync and this assignment any
                // number of keystrokes could have mutated tab.Content; if we
                // captured post-await content here, the next tick would see
                // LastSavedContent == tab.Content and skip writing — silently
                // treating un-saved-to-disk text as recovered.
                state.LastSavedContent = snapshot;
            }
            catch (Exception ex)
            {
                FileLogger.LogError(ex, "AutoSaveService.AutoSaveAllDirtyTabs");
            }
        }
    }

    private async Task DiscardStateAsync(DocumentTabViewModel tab)
    {
        // Tabs that were never written have no state, so there is nothing to remove.
        if (!_state.TryGetValue(tab, out var state))
            return;

        // Removed before any await, so another discard of the same tab finds nothing, and a later
        // edit starts over with a new file and entry.
        _state.Remove(tab);

        if (state.EntryId is { } entryId)
        {
            try
            {
                // The rest of this method may continue off the UI thread; it only deletes a file.
                await _repository.RemoveEntryAsync(entryId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FileLogger.LogError(ex, "AutoSaveService.DiscardState");
            }
        }

        if (state.FilePath is { } p)
        {
            // A failed delete is ignored; the entry removal above is not undone.
            try { if (File.Exists(p)) File.Delete(p); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Drops auto-save bookkeeping for tabs that are now clean — call after a
    /// successful save-all so no recovery entry outlives the document it tracks.
    /// Entries that still exist (dirty tabs) are left untouched.
    /// </summary>
    public async Task DiscardCleanTabsAsync()
    {
        // Snapshot the clean tabs through the editor VM.
        foreach (var tab in _editorVm.Tabs.Where(t => !t.IsDirty).ToList())
            await DiscardStateAsync(tab).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: "a:b?.md" becomes "a_b_.md", giving a file name of 32 hex digits, an underscore,
    /// then "a_b_.md". Blank names become "Untitled".
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "Untitled";
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Cut at 80 characters, so a long name can lose its extension.
        return sanitized.Length > 80 ? sanitized[..80] : sanitized;
    }

    public Task CleanupAsync(TimeSpan olderThan)
        => _repository.CleanupOldEntriesAsync(olderThan);

    public Task<List<AutoSaveEntry>> GetRecoverableEntriesAsync()
        => _repository.GetUnrecoveredEntriesAsync();

    public Task MarkRecoveredAsync(int id)
        => _repository.MarkRecoveredAsync(id);

    /// <summary>
    /// Only stops the ticks; files and entries already written stay for recovery.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
