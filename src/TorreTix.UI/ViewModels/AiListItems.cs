/*
 * View-model types for the AI screens: a plain conversation row, a catalog row that passes through
 * its entry's display fields and adds a bindable downloaded flag, and a chat message whose role
 * and content raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorreTix.Core.Models;

namespace TorreTix.UI.ViewModels;

public class ConversationListItem
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

public partial class ModelCatalogItemViewModel : ObservableObject
{
    public ModelCatalogEntry Entry { get; }

    [ObservableProperty]
    private bool _isDownloaded;

    public string DisplayName   => Entry.DisplayName;
    public string Description   => Entry.Description;
    public string SizeLabel     => Entry.SizeLabel;
    public int    RecommendedRamGb => Entry.RecommendedRamGb;

    public ModelCatalogItemViewModel(ModelCatalogEntry entry, bool isDownloaded)
    {
        Entry        = entry;
        // Assigns the backing field directly, so building the row raises no property-changed
        // notification.
        _isDownloaded = isDownloaded;
    }
}

public partial class AiMessage : ObservableObject
{
    [ObservableProperty]
    private string _role    = string.Empty;

    [ObservableProperty]
    private string _content = string.Empty;
}
