/*
 * Entity Framework Core row for one article fetched from a feed and owned by it through FeedId.
 * The (FeedId, Link) index serves lookups of an item by link within one feed, and the PublishedAt
 * index serves date-ordered lists.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(FeedId), nameof(Link))]
[Index(nameof(PublishedAt))]
public class RssFeedItemEntity
{
    [Key]
    public int Id { get; set; }

    public int FeedId { get; set; }

    /// <summary>The feed this item came from; its items are deleted with it.</summary>
    public RssFeedEntity Feed { get; set; } = null!;

    [MaxLength(1024)]
    public string Title { get; set; } = string.Empty;

    [MaxLength(2048)]
    public string Link { get; set; } = string.Empty;

    public string? Description { get; set; }
    public string? Content { get; set; }

    [MaxLength(256)]
    public string? Author { get; set; }

    /// <summary>
    /// PublishedAt has no default and stays DateTime.MinValue unless set, while FetchedAt defaults
    /// to the UTC time of creation.
    /// </summary>
    public DateTime PublishedAt { get; set; }
    public bool IsRead { get; set; }
    public bool IsStarred { get; set; }
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;
}
