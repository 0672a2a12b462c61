namespace TorreTix.Core.Interfaces;

/// <summary>A post to publish. <see cref="ProviderSpecific"/> carries per-platform settings that a provider
/// may apply.</summary>
public sealed record PublishingPostRequest(
    string Title,
    string HtmlBody,
    string? Excerpt,
    System.Collections.Generic.IReadOnlyList<string>? Tags,
    string Status,
    string? FeaturedImageUrl,
    string? CanonicalUrl = null,
    System.Collections.Generic.Dictionary<string, string>? ProviderSpecific = null);

/// <summary>Outcome of a publish/upload call. When <see cref="Success"/> is <c>false</c>,
/// <see cref="ErrorMessage"/> carries a human-readable reason.</summary>
public sealed record PublishingResult(
    bool Success,
    string? PublishedUrl,
    string? RemoteId,
    string? ErrorMessage);
