/*
 * Backs a panel that lists LLM personas from a repository and edits one persona at a time through
 * the Edit* properties. Selecting a persona copies its values into those properties through the
 * generated change hook, and NewPersona clears the selection and then fills in defaults. Save and
 * delete check their inputs, call the repository, reload Personas and then raise PersonasChanged.
 * Without a repository, as with the parameterless constructor, load, save and delete return at
 * once and change nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// ViewModel for the Persona Manager panel — CRUD management of LLM personas.
/// </summary>
public partial class PersonaManagerViewModel : ObservableObject
{
    /// <summary>
    /// Null when no repository is passed in. Each command that needs it checks for null first.
    /// </summary>
    private readonly LlmPersonaRepository? _repository;

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>The persona currently selected in the list and being viewed/edited.</summary>
    [ObservableProperty]
    private LlmPersonaEntity? _selectedPersona;

    /// <summary>Editing fields — populated when a persona is selected, empty for "New".</summary>
    [ObservableProperty]
    private int _editingId;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editSystemPrompt = string.Empty;

    [ObservableProperty]
    private string _editDefaultTaskName = "Custom";

    [ObservableProperty]
    private string _editPreferredProvider = string.Empty;

    [ObservableProperty]
    private string _editPreferredModel = string.Empty;

    [ObservableProperty]
    private bool _isEditingBuiltIn;

    /// <summary>Raised after a persona is created, updated, or deleted so the list can refresh.</summary>
    public event EventHandler? PersonasChanged;

    public ObservableCollection<LlmPersonaEntity> Personas { get; } = new();

    /// <summary>
    /// The names of the LlmTask enum members, offered as the choices for EditDefaultTaskName.
    /// </summary>
    public IReadOnlyList<string> AvailableTaskNames { get; } = Enum.GetNames<LlmTask>();

    public PersonaManagerViewModel(LlmPersonaRepository? repository = null)
    {
        _repository = repository;
    }

    /// <summary>Parameterless ctor for XAML design-time instantiation.</summary>
    public PersonaManagerViewModel() : this(repository: null) { }

    [RelayCommand]
    public async Task LoadPersonas()
    {
        // With no repository, the list stays as it is and IsBusy is never set.
        if (_repository == null) return;
        IsBusy = true;
        try
        {
            var list = await _repository.GetAllAsync();
            // Clearing and re-adding keeps the same collection instance, so views bound to
            // Personas update in place.
            Personas.Clear();
            foreach (var p in list)
                Personas.Add(p);
            StatusText = $"{Personas.Count} personas loaded";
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
    /// Starts creating a brand-new persona — clears the editing fields and selection.
    /// </summary>
    [RelayCommand]
    private void NewPersona()
    {
        // Setting the selection to null runs OnSelectedPersonaChanged, which blanks the fields.
        // The assignments below must come after it, or EditName would end up empty instead of "New
        // Persona".
        SelectedPersona = null;
        EditingId = 0;
        IsEditingBuiltIn = false;
        EditName = "New Persona";
        EditSystemPrompt = string.Empty;
        EditDefaultTaskName = "Custom";
        EditPreferredProvider = string.Empty;
        EditPreferredModel = string.Empty;
        StatusText = "Creating new persona...";
    }

    [RelayCommand]
    public async Task SavePersona()
    {
        if (_repository == null) return;

        // This flag comes from the selected entity, so a built-in persona can be viewed but never
        // saved.
        if (IsEditingBuiltIn)
        {
            StatusText = "Built-in personas are read-only";
            return;
        }

        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusText = "Name is required";
            return;
        }

        if (string.IsNullOrWhiteSpace(EditSystemPrompt))
        {
            StatusText = "System prompt is required";
            return;
        }

        IsBusy = true;
        try
        {
            // Id is EditingId: 0 after NewPersona or a cleared selection, otherwise the selected
            // persona's Id. Name, prompt, provider and model are trimmed, but the task name is
            // not. IsBuiltIn is always false here.
            var entity = new LlmPersonaEntity
            {
                Id = EditingId,
                Name = EditName.Trim(),
                SystemPrompt = EditSystemPrompt.Trim(),
                DefaultTaskName = EditDefaultTaskName,
                PreferredProvider = EditPreferredProvider?.Trim() ?? string.Empty,
                PreferredModel = EditPreferredModel?.Trim() ?? string.Empty,
                IsBuiltIn = false
            };
            await _repository.SaveAsync(entity);
            StatusText = $"Saved: {entity.Name}";
            // The list is reloaded before PersonasChanged is raised, so listeners already see the
            // refreshed collection.
            await LoadPersonas();
            PersonasChanged?.Invoke(this, EventArgs.Empty);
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

    [RelayCommand]
    public async Task DeletePersona()
    {
        if (_repository == null || SelectedPersona == null) return;

        if (SelectedPersona.IsBuiltIn)
        {
            StatusText = "Built-in personas cannot be deleted";
            return;
        }

        // Id and name are read first because clearing SelectedPersona below resets the edit
        // fields, and the status message still needs the name.
        var id = SelectedPersona.Id;
        var name = SelectedPersona.Name;
        IsBusy = true;
        try
        {
            await _repository.DeleteAsync(id);
            StatusText = $"Deleted: {name}";
            SelectedPersona = null;
            await LoadPersonas();
            PersonasChanged?.Invoke(this, EventArgs.Empty);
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

    /// <summary>
    /// Populates the editing fields when a persona is selected.
    /// </summary>
    partial void OnSelectedPersonaChanged(LlmPersonaEntity? value)
    {
        // A null selection resets to a blank form with the "Custom" task. Unlike NewPersona, the
        // name is left empty.
        if (value == null)
        {
            EditingId = 0;
            IsEditingBuiltIn = false;
            EditName = string.Empty;
            EditSystemPrompt = string.Empty;
            EditDefaultTaskName = "Custom";
            EditPreferredProvider = string.Empty;
            EditPreferredModel = string.Empty;
            return;
        }

        EditingId = value.Id;
        IsEditingBuiltIn = value.IsBuiltIn;
        EditName = value.Name;
        EditSystemPrompt = value.SystemPrompt;
        // A null or empty task name becomes "Custom", the same default the other reset paths use.
        EditDefaultTaskName = string.IsNullOrEmpty(value.DefaultTaskName) ? "Custom" : value.DefaultTaskName;
        EditPreferredProvider = value.PreferredProvider;
        EditPreferredModel = value.PreferredModel;
    }
}
