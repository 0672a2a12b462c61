/*
 * Backs a snippet editor: it loads snippets from a repository into an observable list and copies
 * the selected one into separate edit fields. The trigger is validated on every edit. Save builds
 * a new entity from the edit fields instead of changing the selected one, and save and delete both
 * reload the full list afterwards. Without a repository, load, save and delete return at once,
 * while NewSnippet still fills the edit fields.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.UI.ViewModels;

public partial class SnippetManagerViewModel : ObservableObject
{
    /// <summary>
    /// Null when the parameterless constructor is used, which turns the repository-backed commands
    /// into no-ops.
    /// </summary>
    private readonly SnippetRepository? _repository;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private SnippetEntity? _selectedSnippet;

    [ObservableProperty]
    private string _statusText = "Ready";

    /// <summary>
    /// Zero means the snippet has not been saved yet. The duplicate check uses this value to skip
    /// the snippet's own list entry.
    /// </summary>
    [ObservableProperty]
    private int _editingId;

    [ObservableProperty]
    private string _editTrigger = string.Empty;

    [ObservableProperty]
    private string _editBody = string.Empty;

    [ObservableProperty]
    private string _editCategory = "General";

    [ObservableProperty]
    private bool _isEditingBuiltIn;

    [ObservableProperty]
    private string _triggerValidationMessage = string.Empty;

    public ObservableCollection<SnippetEntity> Snippets { get; } = [];

    public IReadOnlyList<string> AvailableCategories { get; } =
    [
        "General", "Email", "Markdown", "Date/Time", "Filler", "Code", "Custom"
    ];

    public SnippetManagerViewModel(SnippetRepository? repository = null)
    {
        _repository = repository;
    }

    public SnippetManagerViewModel() : this(null)
    {
    }

    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for CommunityToolkit source generator")]
    [RelayCommand]
    public async Task LoadSnippets()
    {
        if (_repository is null) return;

        IsBusy = true;
        try
        {
            // The new list is fetched before the current one is cleared, so if GetAllAsync throws,
            // the old list stays on screen.
            var loaded = await _repository.GetAllAsync();
            Snippets.Clear();
            foreach (var snippet in loaded) Snippets.Add(snippet);
            // After a save or delete, this message replaces their own "Saved" or "Deleted" status.
            StatusText = $"{Snippets.Count} snippets loaded";
        }
        catch (Exception ex)
        {
            StatusText = $"Load failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Setting EditTrigger below runs ValidateTrigger. That is why the validation message is
    /// cleared last; otherwise an empty trigger would leave "Trigger is required" showing after a
    /// reset.
    /// </summary>
    partial void OnSelectedSnippetChanged(SnippetEntity? value)
    {
        if (value is null)
        {
            EditingId = 0;
            IsEditingBuiltIn = false;
            EditTrigger = string.Empty;
            EditBody = string.Empty;
            EditCategory = "General";
            TriggerValidationMessage = string.Empty;
            return;
        }

        EditingId = value.Id;
        IsEditingBuiltIn = value.IsBuiltIn;
        EditTrigger = value.Trigger;
        EditBody = value.Body;
        // A null or empty category is shown as "General" rather than left blank.
        EditCategory = string.IsNullOrEmpty(value.Category) ? "General" : value.Category;
        TriggerValidationMessage = string.Empty;
    }

    partial void OnEditTriggerChanged(string value)
    {
        ValidateTrigger();
    }

    private void ValidateTrigger()
    {
        // Checks run in order and the first failure wins. For example, "a b" gives the whitespace
        // message and is never checked for duplicates.
        if (string.IsNullOrWhiteSpace(EditTrigger))
        {
            TriggerValidationMessage = "Trigger is required";
            return;
        }

        if (EditTrigger.Any(char.IsWhiteSpace))
        {
            TriggerValidationMessage = "Trigger cannot contain whitespace";
            return;
        }

        // Comparison ignores case. If EditingId is 3 and the snippet with Id 5 has trigger "sig",
        // typing "SIG" reports "Trigger already used by 'sig'".
        var duplicate = Snippets.FirstOrDefault(s =>
            s.Id != EditingId && string.Equals(s.Trigger, EditTrigger, StringComparison.OrdinalIgnoreCase));

        if (duplicate is not null)
        {
            TriggerValidationMessage = $"Trigger already used by '{duplicate.Trigger}'";
            return;
        }

        TriggerValidationMessage = string.Empty;
    }

    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for CommunityToolkit source generator")]
    [RelayCommand]
    private void NewSnippet()
    {
        // Clearing the selection first runs the reset hook, and the lines below then replace those
        // defaults with new-snippet values.
        SelectedSnippet = null;
        EditingId = 0;
        IsEditingBuiltIn = false;
        EditTrigger = "@@new";
        EditBody = string.Empty;
        EditCategory = "Custom";
        TriggerValidationMessage = string.Empty;
        StatusText = "Creating new snippet...";
    }

    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for CommunityToolkit source generator")]
    [RelayCommand]
    public async Task SaveSnippet()
    {
        if (_repository is null) return;

        if (string.IsNullOrWhiteSpace(EditTrigger))
        {
            StatusText = "Trigger is required";
            return;
        }

        if (EditTrigger.Any(char.IsWhiteSpace))
        {
            StatusText = "Trigger cannot contain whitespace";
            return;
        }

        IsBusy = true;
        try
        {
            var entity = new SnippetEntity
            {
                Id = EditingId,
                Trigger = SelectedSnippet?.IsBuiltIn == true ? SelectedSnippet.Trigger : EditTrigger.Trim(),
                Body = EditBody ?? string.Empty,
                Category = EditCategory ?? "General",
                IsBuiltIn = SelectedSnippet?.IsBuiltIn ?? false
            };

            await _repository.SaveAsync(entity);
            // The Id is read back from the entity after SaveAsync, so an Id set on it during the
            // save becomes the one being edited.
            EditingId = entity.Id;
            StatusText = $"Saved: {entity.Trigger}";
            await LoadSnippets();
        }
        catch (InvalidOperationException ex)
        {
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Required for CommunityToolkit source generator")]
    [RelayCommand]
    public async Task DeleteSnippet()
    {
        if (_repository is null || SelectedSnippet is null) return;

        if (SelectedSnippet.IsBuiltIn)
        {
            StatusText = "Built-in snippets cannot be deleted";
            return;
        }

        // The values are copied here because the selection is cleared later, after the delete has
        // been awaited.
        var id = SelectedSnippet.Id;
        var trigger = SelectedSnippet.Trigger;

        IsBusy = true;
        try
        {
            await _repository.DeleteAsync(id);
            StatusText = $"Deleted: {trigger}";
            // Clearing the selection also resets all edit fields through OnSelectedSnippetChanged.
            SelectedSnippet = null;
            await LoadSnippets();
        }
        catch (Exception ex)
        {
            StatusText = $"Delete failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
