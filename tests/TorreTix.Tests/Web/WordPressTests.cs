/*
 * Tests WordPressApiService and WordPressPublishingProvider against a FakeServer whose Answer acts
 * as a WordPress REST API behind Application Passwords. Answer rejects any request without the
 * exact Basic header and routes on the URL after the API prefix, query included, so each test also
 * fixes the exact routes and query strings the service must send. The tag list is shared and
 * changes when a tag is created, and Field and LastBody read the JSON body of the most recent
 * recorded request.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Tests.CoreAi;
using TorreTix.Web.Services;

namespace TorreTix.Tests.Web;

public class WordPressTests
{
    private const string Api = "https://blog.example/wp-json/wp/v2/";
    /// <summary>
    /// The Basic header encodes "user:password" with the password's spaces kept; Answer compares
    /// the whole header string.
    /// </summary>
    private static readonly string GoodAuth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ana:abcd efgh ijkl"));

    private readonly WordPressSite _site = new()
    {
        Id = 3, Name = "Blog", SiteUrl = "https://blog.example", Username = "ana", ApplicationPassword = "abcd efgh ijkl",
    };

    /// <summary>
    /// A POST to tags appends here, so a later tag listing includes the new tag.
    /// </summary>
    private readonly List<(int Id, string Name)> _tags = [(7, "csharp")];
    private readonly FakeServer _server;
    private readonly WordPressApiService _api;

    public WordPressTests()
    {
        _server = new FakeServer(Answer);
        _api = new WordPressApiService(_server);
    }

    /// <summary>Answers as a WordPress site with Application Passwords does.</summary>
    private HttpResponseMessage Answer(HttpRequestMessage request)
    {
        // Any other header, or none, gets 401 with a WordPress error body whose message the
        // service is expected to pass on.
        if (request.Headers.Authorization?.ToString() != GoodAuth)
            return FakeServer.Text("""{"code":"incorrect_password","message":"The provided password is an invalid application password."}""",
                status: HttpStatusCode.Unauthorized);

        // The route keeps its query string, so page size, page number and context have to match a
        // case exactly.
        var route = request.RequestUri!.ToString()[Api.Length..];
        var post = request.Method == HttpMethod.Post;
        // Parses the body of the last entry in _server.Requests and reads one string property.
        string Field(string name) => JsonDocument.Parse(_server.Requests[^1].Body).RootElement.GetProperty(name).GetString()!;
        switch (route)
        {
            case "users/me?context=edit":
                return FakeServer.Text("""{"id":1,"name":"ana"}""");
            case "categories?per_page=100&page=1":
                // Page 1 reports two pages in X-WP-TotalPages, so the service must go on to page
                // 2.
                var page1 = FakeServer.Text("""[{"id":1,"name":"News"}]""");
                page1.Headers.Add("X-WP-TotalPages", "2");
                return page1;
            case "categories?per_page=100&page=2":
                // The name comes HTML-encoded, and the test expects "Tips & Tricks" after
                // decoding.
                return FakeServer.Text("""[{"id":2,"name":"Tips &amp; Tricks"}]""");
            case "categories" when post:
                // Echoes the posted name with id 5.
                return FakeServer.Text($$"""{"id":5,"name":"{{Field("name")}}"}""", status: HttpStatusCode.Created);
            case "tags?per_page=100&page=1":
                return FakeServer.Text(JsonSerializer.Serialize(_tags.Select(t => new { id = t.Id, name = t.Name })));
            case "tags" when post:
                _tags.Add((8, Field("name")));
                return FakeServer.Text($$"""{"id":8,"name":"{{Field("name")}}"}""", status: HttpStatusCode.Created);
            case "media" when post:
                // Takes the file name from the multipart Content-Disposition, without quotes, and
                // builds the upload URL from it.
                var file = request.Content!.Headers.ContentDisposition!.FileName!.Trim('"');
                return FakeServer.Text($$"""{"id":42,"source_url":"https://blog.example/wp-content/uploads/{{file}}"}""", status: HttpStatusCode.Created);
            case "posts" when post:
                // An empty title gets a 400 with the site's message; a default WordPressPost has
                // an empty title.
                return Field("title").Length == 0
                    ? FakeServer.Text("""{"code":"empty_content","message":"Content, title, and excerpt are empty."}""", status: HttpStatusCode.BadRequest)
                    : FakeServer.Text("""{"id":99,"link":"https://blog.example/hello/"}""", status: HttpStatusCode.Created);
            case "posts?context=edit&status=any&page=1&per_page=20":
                // Carries raw and rendered forms, and the test expects the raw title "Hello &
                // welcome".
                return FakeServer.Text("""[{"id":99,"title":{"raw":"Hello & welcome","rendered":"Hello &amp; welcome"},"content":{"raw":"<p>Hi</p>","rendered":"<p>Hi</p>"},"excerpt":{"rendered":"<p>Hi</p>"},"slug":"hello","status":"draft","format":"aside","categories":[1],"tags":[7],"featured_media":42}]""");
            default:
                return FakeServer.Text("""{"code":"rest_no_route","message":"No route was found."}""", status: HttpStatusCode.NotFound);
        }
    }

    /// <summary>
    /// Reads the most recent request body, so it must be read before the next call.
    /// </summary>
    private JsonElement LastBody => JsonDocument.Parse(_server.Requests[^1].Body!).RootElement;

    [Fact]
    public async Task Connecting_checks_the_application_password()
    {
        // The trailing slash in the site URL must not change the route, or the good connection
        // would fall to the 404 case.
        var good = await _api.TestConnectionAsync("https://blog.example/", "ana", "abcd efgh ijkl");
        var bad = await _api.TestConnectionAsync("https://blog.example", "ana", "wrong");

        Assert.Equal((true, null), (good.Success, good.ErrorMessage));
        Assert.Equal((false, "The provided password is an invalid application password."), (bad.Success, bad.ErrorMessage));
    }

    [Fact]
    public async Task Terms_are_listed_over_all_pages_and_created()
    {
        var categories = await _api.GetCategoriesAsync(_site);
        var created = await _api.CreateCategoryAsync(_site, "Guides");
        var tag = await _api.CreateTagAsync(_site, "wpf");

        Assert.Equal(["News", "Tips & Tricks"], categories.Select(c => c.Name));
        Assert.Equal((5, "Guides"), (created!.Id, created.Name));
        Assert.Equal(8, tag!.Id);
        Assert.Equal(["csharp", "wpf"], (await _api.GetTagsAsync(_site)).Select(t => t.Name));
        // A site without an application password is refused with 401, and the call is expected to
        // return an empty list.
        Assert.Empty(await _api.GetTagsAsync(new WordPressSite { SiteUrl = _site.SiteUrl, Username = "ana" }));
    }

    [Fact]
    public async Task Media_upload_sends_the_file_and_gives_its_id_and_url()
    {
        var path = Path.Combine(Path.GetTempPath(), $"card-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(path, [137, 80, 78, 71]);
        try
        {
            var media = await _api.UploadMediaAsync(_site, path);

            Assert.Equal(42, media!.Id);
            Assert.Equal($"https://blog.example/wp-content/uploads/{Path.GetFileName(path)}", media.SourceUrl);
            // Requests[0] is the upload, as it is the only request; its media type goes with the
            // .png file name.
            Assert.Equal("image/png", _server.Requests[0].Request.Content!.Headers.ContentType!.MediaType);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Publishing_sends_the_post_and_reports_its_url_or_the_sites_error()
    {
        var post = new WordPressPost
        {
            Title = "Hello", Content = "<p>Hi</p>", Slug = "hello", Status = WordPressPostStatus.Publish,
            CategoryIds = [1], TagIds = [7], FeaturedMediaId = 42, OgTitle = "Hello, card", OgDescription = "Hi", OgImageUrl = "https://img.example/c.png",
        };

        var result = await _api.CreatePostAsync(_site, post);
        // Taken before the failing call, which would become the last request.
        var sent = LastBody;
        var failed = await _api.CreatePostAsync(_site, new WordPressPost());

        Assert.Equal((true, "https://blog.example/hello/", 99), (result.Success, result.PostUrl, result.PostId));
        // Status is sent in lowercase and the format defaults to "standard".
        Assert.Equal(("publish", "standard", "hello", 42), (sent.GetProperty("status").GetString(), sent.GetProperty("format").GetString(),
            sent.GetProperty("slug").GetString(), sent.GetProperty("featured_media").GetInt32()));
        // GetRawText compares the exact JSON, so the meta keys must come in this order.
        Assert.Equal("""{"og_title":"Hello, card","og_description":"Hi","og_image_url":"https://img.example/c.png"}""", sent.GetProperty("meta").GetRawText());
        Assert.Equal((false, "Content, title, and excerpt are empty."), (failed.Success, failed.ErrorMessage));
    }

    [Fact]
    public async Task Listing_posts_reads_their_fields()
    {
        var post = Assert.Single(await _api.GetPostsAsync(_site, 1, 20));

        Assert.Equal(("Hello & welcome", "<p>Hi</p>", WordPressPostStatus.Draft, WordPressPostFormat.Aside, 42),
            (post.Title, post.Content, post.Status, post.Format, post.FeaturedMediaId));
        Assert.Equal([1], post.CategoryIds);
        Assert.Equal([7], post.TagIds);
    }

    [Fact]
    public async Task The_publishing_provider_creates_missing_tags_and_publishes()
    {
        IPublishingProvider provider = new WordPressPublishingProvider(_site, _api);
        // "CSharp" matches the existing "csharp" tag (id 7) despite the case, and "new tag" has no
        // match, so it is created as id 8.
        var request = new PublishingPostRequest("Hello", "<p>Hi</p>", "Short", ["CSharp", "new tag"], "publish",
            "https://img.example/card.png", "", []);

        var result = await provider.PublishPostAsync(request, CancellationToken.None);
        var upload = await provider.UploadFeaturedImageAsync([1, 2, 3], "social-card.png", CancellationToken.None);

        Assert.True(provider.IsConfigured);
        // The label is expected to join the username with the site's host.
        Assert.Equal("ana@blog.example", provider.AccountLabel);
        Assert.Equal((true, "https://blog.example/hello/", "99"), (result.Success, result.PublishedUrl, result.RemoteId));
        // Single also asserts that exactly one request went to /posts; its tags are [7,8].
        Assert.Equal("[7,8]", _server.Requests.Single(r => r.Request.RequestUri!.AbsolutePath.EndsWith("/posts")).Body is { } b
            ? JsonDocument.Parse(b).RootElement.GetProperty("tags").GetRawText() : null);
        // The media id 42 comes back as the string RemoteId.
        Assert.Equal((true, "https://blog.example/wp-content/uploads/social-card.png", "42"), (upload.Success, upload.PublishedUrl, upload.RemoteId));
    }
}
