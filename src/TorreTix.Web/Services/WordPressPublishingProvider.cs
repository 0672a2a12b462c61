using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Web.Services;

/// <summary>
/// <see cref="IPublishingProvider"/> for one saved WordPress site, over <see cref="WordPressApiService"/>.
/// Tag names are matched to the site's tags, and missing ones are created.
/// </summary>
public class WordPressPublishingProvider : IPublishingProvider
{
    private readonly WordPressSite _site;
    private readonly WordPressApiService _api;

    public WordPressPublishingProvider(WordPressSite site, WordPressApiService api)
    {
        _site = site;
        _api = api;
    }

    public string ProviderId => $"wordpress:{_site.Id}";
    public string DisplayName => $"WordPress — {_site.Name}";

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_site.SiteUrl)
                                && !string.IsNullOrWhiteSpace(_site.Username)
                                && !string.IsNullOrWhiteSpace(_site.ApplicationPassword);

    public string AccountLabel => Uri.TryCreate(_site.SiteUrl, UriKind.Absolute, out var uri)
        ? $"{_site.Username}@{uri.Host}"
        : _site.Username;

    public async Task<PublishingResult> PublishPostAsync(PublishingPostRequest request, CancellationToken ct)
    {
        var post = new WordPressPost
        {
            Title = request.Title,
            Content = request.HtmlBody,
            Excerpt = request.Excerpt,
            Status = Enum.TryParse<WordPressPostStatus>(request.Status, true, out var status) ? status : WordPressPostStatus.Draft,
            TagIds = await ResolveTagIdsAsync(request.Tags ?? [], ct),
            OgImageUrl = request.FeaturedImageUrl,
        };

        var result = await _api.CreatePostAsync(_site, post, ct);
        return new PublishingResult(result.Success, result.PostUrl, result.PostId?.ToString(), result.ErrorMessage);
    }

    public async Task<PublishingResult> UploadFeaturedImageAsync(byte[] imageBytes, string fileName, CancellationToken ct = default)
    {
        var media = await _api.UploadMediaAsync(_site, imageBytes, fileName, ct);
        return media is null
            ? new PublishingResult(false, null, null, $"Upload to {_site.Name} failed.")
            : new PublishingResult(true, media.SourceUrl, media.Id.ToString(), null);
    }

    private async Task<List<int>> ResolveTagIdsAsync(IReadOnlyList<string> names, CancellationToken ct)
    {
        if (names.Count == 0) return [];
        var existing = await _api.GetTagsAsync(_site, ct);
        var ids = new List<int>();
        foreach (var name in names)
        {
            var tag = existing.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                      ?? await _api.CreateTagAsync(_site, name, ct);
            if (tag is not null) ids.Add(tag.Id);
        }
        return ids;
    }
}
