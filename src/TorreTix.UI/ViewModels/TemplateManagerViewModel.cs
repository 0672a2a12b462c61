/*
 * Fills two lists for a template manager screen: built-in templates from a static list, and custom
 * templates read from the repository and converted into list items. One set of Edit fields, keyed
 * by EditingId, is shared by create, edit, duplicate and save, and each of those commands
 * overwrites it. Save and delete go through the repository, and a successful save reloads both
 * lists. UseTemplate hands the selected template to subscribers as a DocumentTemplate.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// ViewModel backing the Template Manager page.
/// Provides built-in + custom template browsing and CRUD.
/// </summary>
public partial class TemplateManagerViewModel : ObservableObject
{
    /// <summary>
    /// Stays null when the parameterless constructor is used. Loading then shows built-ins only,
    /// and save and delete return without doing anything.
    /// </summary>
    private readonly DocumentTemplateRepository? _repository;

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Passed as the entity Id on save. It is 0 for a new template or a duplicated built-in, and
    /// the item's Id when editing an existing custom template.
    /// </summary>
    [ObservableProperty]
    private int _editingId;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editDescription = string.Empty;

    [ObservableProperty]
    private string _editContent = string.Empty;

    [ObservableProperty]
    private DocumentType _editDocumentType = DocumentType.Custom;

    /// <summary>
    /// Holds either a DocumentTemplate or a TemplateListItem. UseTemplate ignores any other value.
    /// </summary>
    [ObservableProperty]
    private object? _selectedItem;

    public ObservableCollection<DocumentTemplate> BuiltInTemplates { get; } = new();
    public ObservableCollection<TemplateListItem> CustomTemplates { get; } = new();

    public TemplateManagerViewModel(DocumentTemplateRepository repository)
    {
        _repository = repository;
    }

    public TemplateManagerViewModel()
    {
        _repository = null;
    }

    [RelayCommand]
    private async Task LoadTemplates()
    {
        // The list is cleared before refilling so repeated loads do not add duplicate entries.
        BuiltInTemplates.Clear();
        foreach (var t in TorreTix.Core.Models.BuiltInTemplates.All)
        {
            BuiltInTemplates.Add(t);
        }

        if (_repository is not null)
        {
            try
            {
                IsBusy = true;
                // There is no catch here, so an exception from the repository propagates. The
                // finally block still resets IsBusy.
                var entities = await _repository.GetAllCustomAsync();

                CustomTemplates.Clear();
                foreach (var e in entities)
                {
                    // DocumentType is stored as a string. A value that matches no DocumentType
                    // name falls back to Custom.
                    CustomTemplates.Add(new TemplateListItem
                    {
                        Id = e.Id,
                        Name = e.Name,
                        Description = e.Description,
                        Content = e.Content,
                        DocumentType = Enum.TryParse<DocumentType>(e.DocumentType, out var dt) ? dt : DocumentType.Custom,
                        CreatedAt = e.CreatedAt
                    });
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        // Without a repository the custom count stays 0, for example "5 built-in, 0 custom".
        StatusText = $"{BuiltInTemplates.Count} built-in, {CustomTemplates.Count} custom";
    }

    [RelayCommand]
    private void CreateNewTemplate()
    {
        IsEditing = true;
        EditingId = 0;
        EditName = "New Template";
        EditDescription = string.Empty;
        EditContent = string.Empty;
        EditDocumentType = DocumentType.Custom;
        StatusText = "Creating new template...";
    }

    [RelayCommand]
    private async Task SaveTemplate()
    {
        // A blank or whitespace-only name returns silently and leaves the status text unchanged.
        if (_repository is null || string.IsNullOrWhiteSpace(EditName)) return;

        IsBusy = true;
        try
        {
            // Name and description are trimmed, but content is kept exactly as entered. Category
            // and IsBuiltIn are fixed values, so every save is stored as a custom template.
            var entity = new DocumentTemplateEntity
            {
                Id = EditingId,
                Name = EditName.Trim(),
                Description = EditDescription.Trim(),
                Content = EditContent,
                Category = "Custom",
                DocumentType = EditDocumentType.ToString(),
                IsBuiltIn = false
            };

            await _repository.SaveAsync(entity);
            IsEditing = false;
            StatusText = $"Saved: {entity.Name}";
            // Reloading rebuilds CustomTemplates from the repository. LoadTemplates clears IsBusy
            // in its own finally before this method's finally runs.
            await LoadTemplates();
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
    private async Task DeleteTemplate(TemplateListItem? item)
    {
        if (_repository is null || item is null) return;

        IsBusy = true;
        try
        {
            // The local item is removed only after the repository delete returns. If the deleted
            // template is open in the editor, editing ends.
            await _repository.DeleteAsync(item.Id);
            CustomTemplates.Remove(item);
            if (EditingId == item.Id) IsEditing = false;
            StatusText = $"Deleted: {item.Name}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void EditCustomTemplate(TemplateListItem? item)
    {
        if (item is null) return;

        IsEditing = true;
        EditingId = item.Id;
        EditName = item.Name;
        EditDescription = item.Description;
        EditContent = item.Content;
        EditDocumentType = item.DocumentType;
        StatusText = $"Editing: {item.Name}";
    }

    [RelayCommand]
    private void DuplicateBuiltIn(DocumentTemplate? template)
    {
        if (template is null) return;

        IsEditing = true;
        EditingId = 0;
        // EditingId is 0, so saving creates a new custom template and leaves the built-in
        // unchanged.
        EditName = $"{template.Name} (Copy)";
        EditDescription = template.Description;
        EditContent = template.Content;
        EditDocumentType = template.DocumentType;
        StatusText = "Duplicating built-in template...";
    }

    [RelayCommand]
    private void UseTemplate()
    {
        if (SelectedItem is DocumentTemplate builtIn)
        {
            UseTemplateRequested?.Invoke(this, builtIn);
            return;
        }

        if (SelectedItem is TemplateListItem custom)
        {
            // A custom item is converted so the event always carries a DocumentTemplate. Id and
            // CreatedAt are not copied.
            var doc = new DocumentTemplate
            {
                Name = custom.Name,
                Description = custom.Description,
                Content = custom.Content,
                DocumentType = custom.DocumentType
            };
            UseTemplateRequested?.Invoke(this, doc);
        }
    }

    public event EventHandler<DocumentTemplate>? UseTemplateRequested;

    [RelayCommand]
    private void CancelEdit()
    {
        // The Edit fields keep their values. The next create, edit or duplicate overwrites them.
        IsEditing = false;
        StatusText = "Ready";
    }

    /// <summary>
    /// Contains every DocumentType value, in enum order, for choosing a type while editing.
    /// </summary>
    public IReadOnlyList<DocumentType> AvailableDocumentTypes { get; } = Enum.GetValues<DocumentType>();
}

/// <summary>
/// UI-facing item for displaying a custom template in the manager list.
/// </summary>
public class TemplateListItem
{
    /// <summary>
    /// Matches the entity Id. It is used for delete and copied into EditingId when editing.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DocumentType DocumentType { get; set; }
    public DateTime CreatedAt { get; set; }
}
