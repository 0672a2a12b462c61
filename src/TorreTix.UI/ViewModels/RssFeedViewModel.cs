/*
 * Wraps a feed entity for display, with identity fields as read-only snapshots. Health and item
 * count are observable so bound views update. The constructor never sets ItemCount, so it starts
 * at 0 until assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorreTix.Data.Entities;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Wrapper for RssFeedEntity with UI-friendly properties.
/// </summary>
public partial class RssFeedViewModel : ObservableObject
{
    public int Id { get; }
    public string Title { get; }
    public string Url { get; }
    public string FolderName { get; }

    [ObservableProperty]
    private bool _isHealthy;

    [ObservableProperty]
    private int _itemCount;

    public RssFeedViewModel(RssFeedEntity entity)
    {
        Id = entity.Id;
        Title = entity.Title;
        Url = entity.Url;
        FolderName = entity.FolderName;
        IsHealthy = entity.IsHealthy;
    }
}
