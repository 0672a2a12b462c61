/*
 * Data classes for publishing to WordPress. They hold saved site credentials, a post to send with
 * its status, format, category and tag ids and Og fields, and the id and name pairs of categories
 * and tags.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

public class WordPressSite
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string SiteUrl { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string ApplicationPassword { get; set; } = string.Empty;

    public bool IsConnected { get; set; }
}

public class WordPressPost
{
    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string? Excerpt { get; set; }

    public string? Slug { get; set; }

    public WordPressPostStatus Status { get; set; }

    public WordPressPostFormat Format { get; set; }

    /// <summary>
    /// Ids only; WordPressCategory and WordPressTag pair such ids with names.
    /// </summary>
    public List<int> CategoryIds { get; set; } = [];

    public List<int> TagIds { get; set; } = [];

    /// <summary>
    /// Stays 0 when no featured media is set, since it is a plain int with no initializer.
    /// </summary>
    public int FeaturedMediaId { get; set; }

    public string? OgImageUrl { get; set; }

    public string? OgTitle { get; set; }

    public string? OgDescription { get; set; }
}

public class WordPressCategory
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

public class WordPressTag
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
