/*
 * Talks to a WordPress site's REST API to check credentials, list and create categories and tags,
 * upload media, create posts and list existing posts. Every request goes through SendAsync, which
 * builds the endpoint URL from the site address and adds Basic authentication from the stored
 * username and application password; JSON replies are read with ReadJsonAsync and the Text,
 * Rendered and Ids helpers. Non-success replies are turned into messages by ErrorAsync, and most
 * methods log failures and return null, an empty list or a failed result record instead of
 * throwing HttpRequestException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using TorreTix.Core.Enums;
using TorreTix.Core.Logging;
using TorreTix.Core.Models;

namespace TorreTix.Web.Services;

public record WordPressConnectionResult(bool Success, string? ErrorMessage);

public record WordPressMediaResult(int Id, string? SourceUrl);

/// <summary>
/// PostId is set only when a post was created; PostUrl comes from the reply's link field.
/// </summary>
public record WordPressPublishResult(bool Success, string? PostUrl, string? ErrorMessage, int? PostId = null);

/// <summary>
/// Client for the WordPress REST API (<c>{site}/wp-json/wp/v2/…</c>), signed in with the user's
/// Application Password over HTTP Basic authentication.
/// </summary>
public class WordPressApiService
{
    private readonly IHttpClientFactory _httpFactory;

    public WordPressApiService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public async Task<WordPressConnectionResult> TestConnectionAsync(
        string url, string user, string appPassword, CancellationToken ct = default)
    {
        // Inputs are trimmed first, so stray spaces pasted with the credentials do not cause a
        // failed sign-in.
        var site = new WordPressSite { SiteUrl = url.Trim(), Username = user.Trim(), ApplicationPassword = appPassword.Trim() };
        try
        {
            // The edit context of the current-user endpoint needs an authenticated user, so a
            // success status means the credentials were accepted.
            using var response = await SendAsync(site, HttpMethod.Get, "users/me?context=edit", null, ct);
            return response.IsSuccessStatusCode
                ? new WordPressConnectionResult(true, null)
                : new WordPressConnectionResult(false, await ErrorAsync(response, ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            // Covers network failures and the exceptions a malformed or relative site URL raises;
            // other exception types, including cancellation, propagate.
            return new WordPressConnectionResult(false, ex.Message);
        }
    }

    public Task<IReadOnlyList<WordPressCategory>> GetCategoriesAsync(WordPressSite site, CancellationToken ct = default)
        => GetTermsAsync(site, "categories", (id, name) => new WordPressCategory { Id = id, Name = name }, ct);

    public Task<IReadOnlyList<WordPressTag>> GetTagsAsync(WordPressSite site, CancellationToken ct = default)
        => GetTermsAsync(site, "tags", (id, name) => new WordPressTag { Id = id, Name = name }, ct);

    public async Task<WordPressCategory?> CreateCategoryAsync(WordPressSite site, string name, CancellationToken ct = default)
    {
        // Returns null when creation fails; the returned name is the site's HTML-decoded version,
        // which may differ from the one sent.
        var term = await CreateTermAsync(site, "categories", new Dictionary<string, object> { ["name"] = name }, ct);
        return term is null ? null : new WordPressCategory { Id = term.Value.Id, Name = term.Value.Name };
    }

    public async Task<WordPressTag?> CreateTagAsync(WordPressSite site, string name, CancellationToken ct = default)
    {
        var term = await CreateTermAsync(site, "tags", new Dictionary<string, object> { ["name"] = name }, ct);
        return term is null ? null : new WordPressTag { Id = term.Value.Id, Name = term.Value.Name };
    }

    /// <summary>
    /// Reads the whole file into memory and uploads it under its file name without the directory.
    /// </summary>
    public async Task<WordPressMediaResult?> UploadMediaAsync(WordPressSite site, string filePath, CancellationToken ct = default)
        => await UploadMediaAsync(site, await File.ReadAllBytesAsync(filePath, ct), Path.GetFileName(filePath), ct);

    public async Task<WordPressMediaResult?> UploadMediaAsync(
        WordPressSite site, byte[] content, string fileName, CancellationToken ct = default)
    {
        var media = new ByteArrayContent(content);
        // The content type comes from the file extension, e.g. "photo.JPG" is sent as image/jpeg.
        media.Headers.ContentType = new MediaTypeHeaderValue(MediaType(fileName));
        media.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = $"\"{fileName}\"" };
        try
        {
            using var response = await SendAsync(site, HttpMethod.Post, "media", media, ct);
            // A rejected upload is logged with the server's message and gives null.
            if (!response.IsSuccessStatusCode)
            {
                FileLogger.LogWarning($"Media upload failed: {await ErrorAsync(response, ct)}", "WordPressApiService");
                return null;
            }
            using var doc = await ReadJsonAsync(response, ct);
            // The new attachment's id is required; its public URL may be null.
            return new WordPressMediaResult(doc.RootElement.GetProperty("id").GetInt32(), Text(doc.RootElement, "source_url"));
        }
        catch (HttpRequestException ex)
        {
            FileLogger.LogError(ex, "WordPressApiService.UploadMedia");
            return null;
        }
    }

    public async Task<WordPressPublishResult> CreatePostAsync(WordPressSite site, WordPressPost post, CancellationToken ct = default)
    {
        // Status and format enum names are lower-cased, e.g. Draft is sent as "draft"; a null
        // excerpt is sent as an empty string, and the three og_ values go in the post's meta.
        var body = new Dictionary<string, object?>
        {
            ["title"] = post.Title,
            ["content"] = post.Content,
            ["excerpt"] = post.Excerpt ?? string.Empty,
            ["status"] = post.Status.ToString().ToLowerInvariant(),
            ["format"] = post.Format.ToString().ToLowerInvariant(),
            ["categories"] = post.CategoryIds,
            ["tags"] = post.TagIds,
            ["meta"] = new Dictionary<string, string?> { ["og_title"] = post.OgTitle, ["og_description"] = post.OgDescription, ["og_image_url"] = post.OgImageUrl },
        };
        // Slug and featured image are sent only when set, so a blank slug or a non-positive media
        // id leaves those fields out of the request.
        if (!string.IsNullOrWhiteSpace(post.Slug)) body["slug"] = post.Slug;
        if (post.FeaturedMediaId > 0) body["featured_media"] = post.FeaturedMediaId;

        try
        {
            using var response = await SendAsync(site, HttpMethod.Post, "posts", JsonContent.Create(body), ct);
            if (!response.IsSuccessStatusCode)
                return new WordPressPublishResult(false, null, await ErrorAsync(response, ct));

            using var doc = await ReadJsonAsync(response, ct);
            // Success carries the new post's link and id.
            return new WordPressPublishResult(true, Text(doc.RootElement, "link"), null, doc.RootElement.GetProperty("id").GetInt32());
        }
        catch (HttpRequestException ex)
        {
            return new WordPressPublishResult(false, null, ex.Message);
        }
    }

    public async Task<IReadOnlyList<WordPressPost>> GetPostsAsync(
        WordPressSite site, int page, int perPage, CancellationToken ct = default)
    {
        try
        {
            // The edit context returns raw fields and status=any includes drafts and other
            // unpublished posts; both need an authenticated user.
            using var response = await SendAsync(site, HttpMethod.Get,
                $"posts?context=edit&status=any&page={page}&per_page={perPage}", null, ct);
            if (!response.IsSuccessStatusCode)
            {
                FileLogger.LogWarning($"Listing posts failed: {await ErrorAsync(response, ct)}", "WordPressApiService");
                return [];
            }

            using var doc = await ReadJsonAsync(response, ct);
            // Unknown status or format strings fall back to Draft and Standard; a missing
            // featured_media reads as 0.
            return doc.RootElement.EnumerateArray().Select(p => new WordPressPost
            {
                Title = Rendered(p, "title"),
                Content = Rendered(p, "content"),
                Excerpt = Rendered(p, "excerpt"),
                Slug = Text(p, "slug"),
                Status = Enum.TryParse<WordPressPostStatus>(Text(p, "status"), true, out var status) ? status : WordPressPostStatus.Draft,
                Format = Enum.TryParse<WordPressPostFormat>(Text(p, "format"), true, out var format) ? format : WordPressPostFormat.Standard,
                CategoryIds = Ids(p, "categories"),
                TagIds = Ids(p, "tags"),
                FeaturedMediaId = p.TryGetProperty("featured_media", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : 0,
            }).ToList();
        }
        catch (HttpRequestException ex)
        {
            FileLogger.LogError(ex, "WordPressApiService.GetPosts");
            return [];
        }
    }

    // --- helpers ---

    private async Task<IReadOnlyList<T>> GetTermsAsync<T>(WordPressSite site, string taxonomy,
        Func<int, string, T> create, CancellationToken ct)
    {
        var terms = new List<T>();
        try
        {
            // pages starts at 1 and is replaced by the X-WP-TotalPages header, e.g. 250 tags at
            // 100 per page report 3, so pages 1 to 3 are fetched.
            for (int page = 1, pages = 1; page <= pages; page++)
            {
                using var response = await SendAsync(site, HttpMethod.Get, $"{taxonomy}?per_page=100&page={page}", null, ct);
                if (!response.IsSuccessStatusCode)
                {
                    FileLogger.LogWarning($"Loading {taxonomy} failed: {await ErrorAsync(response, ct)}", "WordPressApiService");
                    // A failed page stops paging but keeps the terms already loaded.
                    break;
                }
                if (response.Headers.TryGetValues("X-WP-TotalPages", out var total) && int.TryParse(total.FirstOrDefault(), out var n))
                    pages = n;

                using var doc = await ReadJsonAsync(response, ct);
                terms.AddRange(doc.RootElement.EnumerateArray()
                    .Select(t => create(t.GetProperty("id").GetInt32(), WebUtility.HtmlDecode(Text(t, "name") ?? string.Empty))));
            }
        }
        catch (HttpRequestException ex)
        {
            // Network errors are logged and the terms gathered so far are still returned.
            FileLogger.LogError(ex, $"WordPressApiService.Get({taxonomy})");
        }
        return terms;
    }

    private async Task<(int Id, string Name)?> CreateTermAsync(WordPressSite site, string taxonomy,
        Dictionary<string, object> body, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync(site, HttpMethod.Post, taxonomy, JsonContent.Create(body), ct);
            if (!response.IsSuccessStatusCode)
            {
                FileLogger.LogWarning($"Creating {taxonomy} failed: {await ErrorAsync(response, ct)}", "WordPressApiService");
                return null;
            }
            using var doc = await ReadJsonAsync(response, ct);
            // Returns the new term's id and decoded name, or null when the site refuses it.
            return (doc.RootElement.GetProperty("id").GetInt32(), WebUtility.HtmlDecode(Text(doc.RootElement, "name") ?? string.Empty));
        }
        catch (HttpRequestException ex)
        {
            FileLogger.LogError(ex, $"WordPressApiService.Create({taxonomy})");
            return null;
        }
    }

    private Task<HttpResponseMessage> SendAsync(WordPressSite site, HttpMethod method, string path,
        HttpContent? content, CancellationToken ct)
    {
        // A trailing slash on the site address is removed so it is not doubled, e.g. "site/" and
        // "site" both lead to site/wp-json/wp/v2/posts.
        var request = new HttpRequestMessage(method, $"{site.SiteUrl.TrimEnd('/')}/wp-json/wp/v2/{path}") { Content = content };
        // Basic authentication sends the UTF-8 bytes of "username:password" in Base64.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{site.Username}:{site.ApplicationPassword}")));
        request.Headers.UserAgent.ParseAdd("TorreTix/1.0");
        return _httpFactory.CreateClient("default").SendAsync(request, ct);
    }

    /// <summary>
    /// Parses the response body as JSON; a non-JSON body throws JsonException.
    /// </summary>
    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
        => await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);

    /// <summary>WordPress answers errors as {"code","message"}; fall back to the HTTP status.</summary>
    private static async Task<string> ErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var doc = await ReadJsonAsync(response, ct);
            if (Text(doc.RootElement, "message") is { Length: > 0 } message) return WebUtility.HtmlDecode(message);
        }
        catch (JsonException) { }
        // Used when the body is not JSON or has no non-empty message, e.g. "HTTP 401
        // Unauthorized".
        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
    }

    /// <summary>
    /// The object check lets it be called on values that may not be objects, such as a field sent
    /// as a plain string, returning null instead of throwing.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Prefers the raw value the edit context provides and otherwise uses the HTML-decoded rendered
    /// value; a missing field gives an empty string.
    /// </summary>
    private static string Rendered(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? Text(v, "raw") ?? WebUtility.HtmlDecode(Text(v, "rendered") ?? string.Empty) : string.Empty;

    /// <summary>
    /// A missing or non-array field gives an empty list.
    /// </summary>
    private static List<int> Ids(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetInt32()).ToList() : [];

    /// <summary>
    /// Extensions are compared lower-cased; any type not listed is sent as
    /// application/octet-stream.
    /// </summary>
    private static string MediaType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };
}
