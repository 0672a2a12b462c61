using System.Collections.ObjectModel;
using System.IO;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Interfaces;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// BibliographyManagerViewModel — ビブリオグラフィ管理 ViewModel
/// 記事をまたぐグローバル文献DB
/// </summary>
public partial class BibliographyManagerViewModel : ObservableObject
{
    private readonly BibliographyRepository? _repository;
    private readonly IFileDialogService? _fileDialogService;

    public BibliographyManagerViewModel(
        BibliographyRepository? repository = null,
        IFileDialogService? fileDialogService = null)
    {
        _repository = repository;
        _fileDialogService = fileDialogService;
    }

    public BibliographyManagerViewModel() : this(null) { }

    // ===== Observable Properties =====

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private BibliographyEntryEntity? _selectedEntry;
    [ObservableProperty] private int? _documentScopeId;

    /// <summary>全エントリ</summary>
    public ObservableCollection<BibliographyEntryEntity> Entries { get; } = new();

    /// <summary>フィルタ済みエントリ (検索結果)</summary>
    public ObservableCollection<BibliographyEntryEntity> FilteredEntries { get; } = new();

    /// <summary>検索テキスト</summary>
    [ObservableProperty]
    private string _filterText = string.Empty;

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    /// <summary>挿入要求</summary>
    public event EventHandler<BibliographyEntryEntity>? EntryInsertRequested;

    public event EventHandler? EntriesChanged;

    // ===== Commands =====

    [RelayCommand]
    public async Task LoadEntries()
    {
        // Without a repository (the parameterless constructor) every data command returns at once
        // and the view stays empty.
        if (_repository is null) return;
        IsBusy = true;
        try
        {
            // A null DocumentScopeId means the global library shared across documents; a value
            // loads only that document's entries.
            var list = DocumentScopeId.HasValue
                ? await _repository.GetForDocumentAsync(DocumentScopeId.Value)
                : await _repository.GetGlobalAsync();
            // Entries is rebuilt in full, so unsaved rows added by NewEntry are dropped on reload.
            Entries.Clear();
            foreach (var e in list) Entries.Add(e);
            ApplyFilter();
            StatusText = $"{Entries.Count} entries loaded";
        }
        catch (Exception ex)
        {
            StatusText = "Load failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        FilteredEntries.Clear();
        // A null, empty or whitespace-only filter shows every entry. A null field never matches,
        // so an entry with no title can still match on its cite key.
        var q = (FilterText ?? string.Empty).Trim();
        IEnumerable<BibliographyEntryEntity> src = Entries;
        if (q.Length > 0)
        {
            src = Entries.Where(e =>
                (e.CiteKey?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Authors?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        foreach (var e in src) FilteredEntries.Add(e);
    }

    [RelayCommand]
    private void NewEntry()
    {
        var entry = new BibliographyEntryEntity
        {
            DocumentRefId = DocumentScopeId,
            EntryType = "article",
            CiteKey = GenerateUniqueKey("untitled"),
            Title = string.Empty,
            Authors = string.Empty,
            CreatedAt = DateTime.UtcNow,
            ModifiedAt = DateTime.UtcNow
        };
        // The entry exists only in memory until SaveSelected stores it. ApplyFilter runs next so
        // it shows even when a filter is active, or is hidden if it does not match.
        Entries.Add(entry);
        ApplyFilter();
        SelectedEntry = entry;
        StatusText = "New entry — fill in fields and click Save";
    }

    private string GenerateUniqueKey(string prefix)
    {
        // Keys are compared ignoring case, so "Untitled" blocks "untitled". With "untitled" and
        // "untitled2" taken, this returns "untitled3". Numbering starts at 2.
        var existing = new HashSet<string>(Entries.Select(e => e.CiteKey), StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(prefix)) return prefix;
        for (var n = 2; ; n++)
        {
            var candidate = $"{prefix}{n}";
            if (!existing.Contains(candidate)) return candidate;
        }
    }

    [RelayCommand]
    public async Task SaveSelected()
    {
        if (_repository is null || SelectedEntry is null) return;
        if (string.IsNullOrWhiteSpace(SelectedEntry.CiteKey))
        {
            StatusText = "Cite key is required";
            return;
        }
        IsBusy = true;
        try
        {
            // Saving stamps the entry with the current scope, so an entry saved while another
            // document is scoped moves to that scope.
            SelectedEntry.DocumentRefId = DocumentScopeId;
            await _repository.SaveAsync(SelectedEntry);
            StatusText = "Saved: " + SelectedEntry.CiteKey;
            // Listeners are told only after a successful save; a failure leaves them untouched.
            EntriesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task DeleteSelected()
    {
        if (_repository is null || SelectedEntry is null) return;
        // Key and Id are captured before SelectedEntry is cleared, so the status message can still
        // name the entry.
        var key = SelectedEntry.CiteKey;
        var id = SelectedEntry.Id;
        IsBusy = true;
        try
        {
            // An Id of zero or less is treated as never stored, so only the in-memory row is
            // removed and no repository call is made.
            if (id > 0) await _repository.DeleteAsync(id);
            Entries.Remove(SelectedEntry);
            SelectedEntry = null;
            ApplyFilter();
            StatusText = "Deleted: " + key;
            EntriesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = "Delete failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ImportBibTex()
    {
        if (_repository is null || _fileDialogService is null) return;
        var path = _fileDialogService.ShowOpenFileDialog("BibTeX (*.bib)|*.bib|All Files (*.*)|*.*");
        if (string.IsNullOrEmpty(path)) return;

        IsBusy = true;
        try
        {
            var bibTex = await File.ReadAllTextAsync(path);
            var count = await _repository.ImportBibTexAsync(bibTex, DocumentScopeId);
            // LoadEntries writes its own StatusText and clears IsBusy, so the import count is set
            // after it returns to be the message left showing.
            await LoadEntries();
            StatusText = $"Imported {count} entries";
            EntriesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = "Import failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ExportBibTex()
    {
        if (_repository is null || _fileDialogService is null) return;
        var path = _fileDialogService.ShowSaveFileDialog(
            "BibTeX (*.bib)|*.bib|All Files (*.*)|*.*", "library.bib");
        if (string.IsNullOrEmpty(path)) return;

        IsBusy = true;
        try
        {
            // Export uses the same scope rule as loading: null exports the global library.
            var bibTex = await _repository.ExportBibTexAsync(DocumentScopeId);
            await File.WriteAllTextAsync(path, bibTex);
            StatusText = "Exported to " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            StatusText = "Export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>選択エントリの挿入を要求する</summary>
    [RelayCommand]
    private void InsertSelected()
    {
        if (SelectedEntry is null) return;
        EntryInsertRequested?.Invoke(this, SelectedEntry);
    }
}
