/*
 * Wraps either a stored feed item or a core ContentItem in a bindable view model. The text fields
 * are fixed once the object is built. Only the read and starred flags raise change notifications.
 * Optional text that is null becomes an empty string, and TimeAgo is recomputed from PublishedAt
 * on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorreTix.Core.Models;
using TorreTix.Data.Entities;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Wrapper for RssFeedItemEntity with UI-friendly properties and formatted display.
/// </summary>
public partial class ContentItemViewModel : ObservableObject
{
    public int Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string Link { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public DateTime? PublishedAt { get; init; }

    /// <summary>
    /// The toolkit source generator turns this field into an IsRead property that raises
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isRead;

    [ObservableProperty]
    private bool _isStarred;

    public string TimeAgo
    {
        get
        {
            if (PublishedAt == null)
                return "";

            // The label matches real elapsed time only when PublishedAt holds UTC; for example, 90
            // minutes ago gives TotalHours 1.5, which shows as "1h ago".
            var diff = DateTime.UtcNow - PublishedAt.Value;
            if (diff.TotalMinutes < 60)
                return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24)
                return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7)
                return $"{(int)diff.TotalDays}d ago";
            // Items a week old or older show the month and day, such as "Mar 05", formatted with
            // the current culture.
            return PublishedAt.Value.ToString("MMM dd");
        }
    }

    public ContentItemViewModel() { }

    public ContentItemViewModel(RssFeedItemEntity entity)
    {
        Id = entity.Id;
        Title = entity.Title;
        Description = entity.Description ?? string.Empty;
        Content = entity.Content ?? string.Empty;
        Link = entity.Link;
        // The feed title is empty when the related Feed navigation is null.
        Source = entity.Feed?.Title ?? string.Empty;
        Author = entity.Author ?? string.Empty;
        PublishedAt = entity.PublishedAt;
        IsRead = entity.IsRead;
        IsStarred = entity.IsStarred;
    }

    /// <summary>
    /// Id stays 0 and Content stays empty because ContentItem supplies neither, and both flags
    /// start false.
    /// </summary>
    public static ContentItemViewModel FromContentItem(ContentItem item)
    {
        return new ContentItemViewModel
        {
            Title = item.Title,
            Description = item.Description ?? "",
            Link = item.Url,
            Source = item.SourceName,
            Author = item.Author ?? "",
            PublishedAt = item.PublishedAt,
            IsRead = false,
            IsStarred = false
        };
    }
}
