/*
 * Backs a WordPress publishing screen: it keeps a saved list of sites, composes a post with SEO
 * fields, categories, tags and a featured image, and publishes it through the API service. Site,
 * taxonomy, publish and post-list commands all take their token from one shared
 * RestartableCancellation, so CancelOperation reaches whichever of them is running. AI drafting
 * runs on a separate cancellation, so it can be stopped on its own. Each command first checks its
 * services and SelectedSite for null and returns early, so a design-time instance with no services
 * does nothing. Property-change callbacks keep the slug and the SEO length counters in step with
 * their fields.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Core.Utilities;
using TorreTix.Data.Services;
using TorreTix.Web.Services;

namespace TorreTix.UI.ViewModels;

public partial class WordPressViewModel : ObservableObject
{
    /// <summary>
    /// Service fields are nullable because the parameterless design-time constructor leaves them
    /// unset.
    /// </summary>
    private readonly WordPressSiteRepository? _repository;
    private readonly WordPressApiService? _apiService;
    private readonly IFileDialogService? _fileDialogService;

    private readonly ILlmService? _builtInLlm;
    private readonly ILlmService? _ollamaLlm;
    /// <summary>
    /// Evaluated on every read; RunAiAsync reads it once into a local so one generation uses a
    /// single service.
    /// </summary>
    private ILlmService? ActiveLlmService => LlmPromptBuilder.SelectActive(_builtInLlm, _ollamaLlm);

    /// <summary>
    /// Shared by the connection test, site add, taxonomy, publish and post-list calls, each of
    /// which takes its token from Restart(); CancelOperation cancels this object only.
    /// </summary>
    private readonly RestartableCancellation _cancellation = new();
    /// <summary>
    /// Kept apart from _cancellation so CancelAi and CancelOperation each stop only their own kind
    /// of work.
    /// </summary>
    private readonly RestartableCancellation _aiCancellation = new();

    [ObservableProperty]
    private WordPressTab _activeTab = WordPressTab.Main;

    // Sites tab
    public ObservableCollection<WordPressSite> Sites { get; } = new();

    [ObservableProperty]
    private WordPressSite? _selectedSite;

    [ObservableProperty]
    private string _newSiteName = string.Empty;

    [ObservableProperty]
    private string _newSiteUrl = string.Empty;

    [ObservableProperty]
    private string _newSiteUsername = string.Empty;

    [ObservableProperty]
    private string _newSitePassword = string.Empty;

    [ObservableProperty]
    private bool _isTestingConnection;

    [ObservableProperty]
    private string _connectionTestResult = string.Empty;

    // Compose tab
    [ObservableProperty]
    private string _postTitle = string.Empty;

    [ObservableProperty]
    private string _postContent = string.Empty;

    [ObservableProperty]
    private string _postExcerpt = string.Empty;

    [ObservableProperty]
    private WordPressPostStatus _postStatus = WordPressPostStatus.Draft;

    [ObservableProperty]
    private WordPressPostFormat _postFormat = WordPressPostFormat.Standard;

    // SEO fields
    [ObservableProperty]
    private string _seoTitleTag = string.Empty;

    [ObservableProperty]
    private string _seoMetaDescription = string.Empty;

    [ObservableProperty]
    private string _seoSlug = string.Empty;

    [ObservableProperty]
    private string _seoFocusKeyword = string.Empty;

    /// <summary>
    /// Updated only by OnSeoTitleTagChanged, so it always equals SeoTitleTag.Length.
    /// </summary>
    [ObservableProperty]
    private int _titleTagLength;

    [ObservableProperty]
    private int _metaDescriptionLength;

    // Categories and tags
    public ObservableCollection<WordPressCategory> Categories { get; } = new();
    public ObservableCollection<WordPressTag> Tags { get; } = new();
    /// <summary>
    /// Holds ids, not objects; PublishPostAsync copies this list into the post at the moment of
    /// publishing.
    /// </summary>
    public ObservableCollection<int> SelectedCategoryIds { get; } = new();
    public ObservableCollection<int> SelectedTagIds { get; } = new();

    [ObservableProperty]
    private string _newCategoryName = string.Empty;

    [ObservableProperty]
    private string _newTagName = string.Empty;

    // Featured image
    [ObservableProperty]
    private string _featuredImagePath = string.Empty;

    [ObservableProperty]
    private bool _isPublishing;

    [ObservableProperty]
    private string _publishResultMessage = string.Empty;

    [ObservableProperty]
    private bool _publishSuccess;

    // Posts tab
    public ObservableCollection<WordPressPost> RemotePosts { get; } = new();

    [ObservableProperty]
    private bool _isLoadingPosts;

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _aiStatusText = string.Empty;

    [ObservableProperty]
    private string _aiResultText = string.Empty;

    [ObservableProperty]
    private bool _isAiGenerating;

    public string PendingImportText { get; set; } = string.Empty;

    public WordPressViewModel(WordPressSiteRepository repository, WordPressApiService apiService,
        IFileDialogService fileDialogService, LlamaSharpLlmService builtInLlm, OllamaLlmService ollamaLlm)
    {
        _repository = repository;
        _apiService = apiService;
        _fileDialogService = fileDialogService;
        _builtInLlm = builtInLlm;
        _ollamaLlm = ollamaLlm;
    }

    /// <summary>Parameterless constructor for XAML design-time instantiation.</summary>
    public WordPressViewModel() { }

    public void NavigateToTab(WordPressTab tab)
    {
        ActiveTab = tab;
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (_apiService == null) return;
        if (string.IsNullOrWhiteSpace(NewSiteUrl) || string.IsNullOrWhiteSpace(NewSiteUsername))
        {
            ConnectionTestResult = "Please fill in URL and username";
            return;
        }

        IsTestingConnection = true;
        ConnectionTestResult = "Testing connection...";

        try
        {
            // Uses the unsaved form fields, not a stored site, so a connection can be checked
            // before AddSiteAsync saves anything.
            var result = await _apiService.TestConnectionAsync(NewSiteUrl, NewSiteUsername, NewSitePassword, _cancellation.Restart());
            ConnectionTestResult = result.Success
                ? "Connection successful!"
                : $"Failed: {result.ErrorMessage}";
        }
        catch (OperationCanceledException)
        {
            ConnectionTestResult = "Connection test cancelled";
        }
        finally
        {
            IsTestingConnection = false;
        }
    }

    [RelayCommand]
    private async Task AddSiteAsync()
    {
        if (_repository == null || _apiService == null) return;
        if (string.IsNullOrWhiteSpace(NewSiteName) || string.IsNullOrWhiteSpace(NewSiteUrl))
        {
            StatusText = "Please provide a name and URL";
            return;
        }

        IsBusy = true;
        try
        {
            var site = new WordPressSite
            {
                Name = NewSiteName.Trim(),
                SiteUrl = NewSiteUrl.Trim().TrimEnd('/'),
                Username = NewSiteUsername.Trim(),
                ApplicationPassword = NewSitePassword.Trim()
            };

            // Test connection first
            var testResult = await _apiService.TestConnectionAsync(site.SiteUrl, site.Username, site.ApplicationPassword, _cancellation.Restart());
            // The site is saved and listed whether or not the test succeeds; IsConnected records
            // the outcome.
            site.IsConnected = testResult.Success;

            // Saved to the repository before being added to Sites, and the form is cleared only
            // after both steps.
            await _repository.SaveAsync(site);
            Sites.Add(site);

            // Clear add form
            NewSiteName = string.Empty;
            NewSiteUrl = string.Empty;
            NewSiteUsername = string.Empty;
            NewSitePassword = string.Empty;
            ConnectionTestResult = string.Empty;

            StatusText = testResult.Success
                ? $"Site '{site.Name}' added and connected"
                : $"Site '{site.Name}' added (connection failed: {testResult.ErrorMessage})";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveSiteAsync()
    {
        if (_repository == null || SelectedSite == null) return;
        // Deleted from storage first, then from the bound list, then the selection is reset so no
        // command keeps using the removed site.
        await _repository.DeleteAsync(SelectedSite.Id);
        Sites.Remove(SelectedSite);
        SelectedSite = null;
        StatusText = "Site removed";
    }

    [RelayCommand]
    private void SelectSite(WordPressSite? site)
    {
        SelectedSite = site;
        if (site != null)
            StatusText = $"Selected: {site.Name}";
    }

    [RelayCommand]
    private void ClearCompose()
    {
        // Clearing PostTitle runs OnPostTitleChanged while SeoSlug may still hold text, and
        // SeoSlug is cleared two lines later, so both end up empty.
        PostTitle = string.Empty;
        PostContent = string.Empty;
        PostExcerpt = string.Empty;
        PostStatus = WordPressPostStatus.Draft;
        PostFormat = WordPressPostFormat.Standard;
        SeoTitleTag = string.Empty;
        SeoMetaDescription = string.Empty;
        SeoSlug = string.Empty;
        SeoFocusKeyword = string.Empty;
        // Only the selections are cleared; the loaded Categories and Tags stay available for the
        // next post.
        SelectedCategoryIds.Clear();
        SelectedTagIds.Clear();
        FeaturedImagePath = string.Empty;
        PublishResultMessage = string.Empty;
        PublishSuccess = false;
        StatusText = "Compose cleared";
    }

    [RelayCommand]
    private async Task LoadCategoriesAsync()
    {
        if (_apiService == null || SelectedSite == null) return;
        IsBusy = true;
        try
        {
            // The list is replaced only after the call returns, so a failed call leaves the
            // earlier categories in place.
            var cats = await _apiService.GetCategoriesAsync(SelectedSite, _cancellation.Restart());
            Categories.Clear();
            foreach (var c in cats) Categories.Add(c);
            StatusText = $"Loaded {cats.Count} categories";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadTagsAsync()
    {
        if (_apiService == null || SelectedSite == null) return;
        IsBusy = true;
        try
        {
            var tags = await _apiService.GetTagsAsync(SelectedSite, _cancellation.Restart());
            Tags.Clear();
            foreach (var t in tags) Tags.Add(t);
            StatusText = $"Loaded {tags.Count} tags";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateCategoryAsync()
    {
        if (_apiService == null || SelectedSite == null) return;
        if (string.IsNullOrWhiteSpace(NewCategoryName)) return;

        IsBusy = true;
        try
        {
            // A null result means failure; on success the new category is appended locally instead
            // of reloading the whole list.
            var cat = await _apiService.CreateCategoryAsync(SelectedSite, NewCategoryName.Trim(), ct: _cancellation.Restart());
            if (cat != null)
            {
                Categories.Add(cat);
                NewCategoryName = string.Empty;
                StatusText = $"Category '{cat.Name}' created";
            }
            else
            {
                StatusText = "Failed to create category";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateTagAsync()
    {
        if (_apiService == null || SelectedSite == null) return;
        if (string.IsNullOrWhiteSpace(NewTagName)) return;

        IsBusy = true;
        try
        {
            // Same pattern as categories: a null result means failure, and a success is appended
            // without a reload.
            var tag = await _apiService.CreateTagAsync(SelectedSite, NewTagName.Trim(), _cancellation.Restart());
            if (tag != null)
            {
                Tags.Add(tag);
                NewTagName = string.Empty;
                StatusText = $"Tag '{tag.Name}' created";
            }
            else
            {
                StatusText = "Failed to create tag";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BrowseFeaturedImage()
    {
        // With no dialog service the null-conditional yields null, so the current image path is
        // left unchanged.
        var path = _fileDialogService?.ShowOpenFileDialog(
            "Images|*.jpg;*.jpeg;*.png;*.gif;*.webp|All Files|*.*");
        if (path != null)
        {
            FeaturedImagePath = path;
            StatusText = $"Featured image: {System.IO.Path.GetFileName(path)}";
        }
    }

    [RelayCommand]
    private async Task PublishPostAsync()
    {
        if (_apiService == null || SelectedSite == null)
        {
            StatusText = "Please select a site first";
            return;
        }
        if (string.IsNullOrWhiteSpace(PostTitle))
        {
            StatusText = "Post title is required";
            return;
        }

        IsPublishing = true;
        PublishResultMessage = string.Empty;
        PublishSuccess = false;

        try
        {
            // One token covers both the media upload and the post creation, so a cancel stops
            // whichever step is running.
            var ct = _cancellation.Restart();
            int featuredMediaId = 0;
            string? featuredImageUrl = null;

            // Upload featured image if selected
            if (!string.IsNullOrWhiteSpace(FeaturedImagePath) && System.IO.File.Exists(FeaturedImagePath))
            {
                StatusText = "Uploading featured image...";
                var mediaResult = await _apiService.UploadMediaAsync(SelectedSite, FeaturedImagePath, ct);
                // A null upload result does not stop publishing; the post is still sent without a
                // featured image.
                if (mediaResult != null)
                {
                    featuredMediaId = mediaResult.Id;
                    featuredImageUrl = mediaResult.SourceUrl;
                }
            }

            // OgTitle falls back to PostTitle and OgDescription to PostExcerpt when the SEO fields
            // are blank, e.g. an empty SeoTitleTag with title "Spring" gives OgTitle "Spring".
            var post = new WordPressPost
            {
                Title = PostTitle,
                Content = PostContent,
                Excerpt = PostExcerpt,
                Slug = SeoSlug,
                Status = PostStatus,
                Format = PostFormat,
                CategoryIds = SelectedCategoryIds.ToList(),
                TagIds = SelectedTagIds.ToList(),
                FeaturedMediaId = featuredMediaId,
                OgImageUrl = featuredImageUrl,
                OgTitle = string.IsNullOrWhiteSpace(SeoTitleTag) ? PostTitle : SeoTitleTag,
                OgDescription = string.IsNullOrWhiteSpace(SeoMetaDescription) ? PostExcerpt : SeoMetaDescription
            };

            StatusText = "Publishing...";
            var result = await _apiService.CreatePostAsync(SelectedSite, post, ct);

            PublishSuccess = result.Success;
            PublishResultMessage = result.Success
                ? $"Published! URL: {result.PostUrl}"
                : $"Failed: {result.ErrorMessage}";
            StatusText = result.Success ? "Post published successfully" : "Publish failed";
        }
        catch (OperationCanceledException)
        {
            PublishResultMessage = "Publishing cancelled";
            StatusText = "Publishing cancelled";
        }
        finally
        {
            IsPublishing = false;
        }
    }

    [RelayCommand]
    private async Task LoadRemotePostsAsync()
    {
        if (_apiService == null || SelectedSite == null) return;
        IsLoadingPosts = true;
        try
        {
            // Replaces RemotePosts with the result of a call made with the fixed arguments 1 and
            // 20.
            var posts = await _apiService.GetPostsAsync(SelectedSite, 1, 20, _cancellation.Restart());
            RemotePosts.Clear();
            foreach (var p in posts) RemotePosts.Add(p);
            StatusText = $"Loaded {posts.Count} posts";
        }
        finally
        {
            IsLoadingPosts = false;
        }
    }

    [RelayCommand]
    private void CancelOperation()
    {
        // Cancels only the shared site/publish token; a running AI generation continues.
        _cancellation.Cancel();
        StatusText = "Operation cancelled";
    }

    /// <summary>
    /// Public and not a command, so the caller decides when the saved sites are loaded; any failure
    /// is shown in StatusText instead of being thrown.
    /// </summary>
    public async Task LoadSitesAsync()
    {
        if (_repository == null) return;
        try
        {
            var sites = await _repository.GetAllAsync();
            Sites.Clear();
            foreach (var s in sites) Sites.Add(s);
        }
        catch (Exception ex) { StatusText = $"Failed to load sites: {ex.Message}"; }
    }

    // ── SEO field change callbacks ──

    partial void OnPostTitleChanged(string value)
    {
        // The slug is filled from the title only while it is empty, so once it holds text, later
        // title changes leave it as it is; pasting "Hello World" into an empty form gives
        // "hello-world".
        if (string.IsNullOrWhiteSpace(SeoSlug))
            SeoSlug = GenerateSlug(value);
    }

    partial void OnSeoTitleTagChanged(string value)
    {
        TitleTagLength = value.Length;
    }

    partial void OnSeoMetaDescriptionChanged(string value)
    {
        MetaDescriptionLength = value.Length;
    }

    /// <summary>
    /// Example: "  Hello, World -- C# Tips! " is lowercased and trimmed, loses the comma, '#' and
    /// '!' to give "hello, world -- c tips" without punctuation, has each whitespace run turned
    /// into '-' giving "hello-world----c-tips", then has repeated dashes collapsed into
    /// "hello-world-c-tips".
    /// </summary>
    private static string GenerateSlug(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return string.Empty;
        // Only ASCII a-z, digits, whitespace and '-' survive, so accented or non-Latin letters are
        // dropped rather than transliterated.
        var slug = System.Text.RegularExpressions.Regex.Replace(title.ToLowerInvariant().Trim(), @"[^a-z0-9\s-]", "");
        slug = System.Text.RegularExpressions.Regex.Replace(slug, @"\s+", "-");
        slug = System.Text.RegularExpressions.Regex.Replace(slug, @"-+", "-");
        // Trims dashes left at the ends, e.g. from a title that began or ended with a dash or with
        // removed punctuation.
        return slug.Trim('-');
    }

    // ── AI Content Generation ──

    [RelayCommand]
    private async Task AiGeneratePostAsync()
    {
        // Use the existing Title as topic. Users can type a topic into Title and click Generate to draft content.
        if (string.IsNullOrWhiteSpace(PostTitle))
        {
            AiStatusText = "Enter a post title first";
            return;
        }
        // RunAiAsync sets AiResultText to empty on cancellation, error or missing model, so the
        // check below leaves existing content untouched in those cases.
        await RunAiAsync(PostTitle, LlmTask.WordPressPost);
        if (!string.IsNullOrWhiteSpace(AiResultText))
            PostContent = AiResultText.TrimStart();
    }

    [RelayCommand]
    private async Task AiGenerateSeoAsync()
    {
        // With content present the input becomes "Title: X", a blank line, then the content;
        // otherwise the title alone is used.
        var source = !string.IsNullOrWhiteSpace(PostContent) ? $"Title: {PostTitle}\n\n{PostContent}" : PostTitle;
        if (string.IsNullOrWhiteSpace(source))
        {
            AiStatusText = "Enter post content first";
            return;
        }
        await RunAiAsync(source, LlmTask.WordPressSeo);
        if (!string.IsNullOrWhiteSpace(AiResultText))
            SeoMetaDescription = AiResultText.TrimStart();
    }

    [RelayCommand]
    private void CancelAi()
    {
        _aiCancellation.Cancel();
    }

    private async Task RunAiAsync(string inputText, LlmTask task)
    {
        var llm = ActiveLlmService;
        if (llm is null)
        {
            AiResultText = string.Empty;
            AiStatusText = "No AI model loaded";
            return;
        }

        // The token is taken before any UI state changes, so a cancel issued during generation
        // applies to this run.
        var ct = _aiCancellation.Restart();
        IsAiGenerating = true;
        AiStatusText = "Generating...";
        AiResultText = string.Empty;

        try
        {
            var prompt = LlmPromptBuilder.Build(task, inputText, null, null);
            // Progress<T> captures the synchronization context it is created on, so these
            // callbacks set AiResultText on the calling thread even though tokens are read inside
            // Task.Run.
            var progress = new Progress<string>(text =>
            {
                AiResultText = text;
            });
            // Task.Run moves the streaming loop off the calling thread; only the throttled
            // progress reports and the final assignment touch bound properties.
            var result = await Task.Run(async () =>
            {
                var sb = new StringBuilder();
                long lastFlush = Environment.TickCount64;
                await foreach (var token in llm.GenerateStreamingAsync(prompt, ct))
                {
                    sb.Append(token);
                    var now = Environment.TickCount64;
                    // Throttles updates to at most one per 80 ms of Environment.TickCount64; each
                    // report sends the whole text so far, not just the new tokens.
                    if (now - lastFlush >= 80)
                    {
                        ((IProgress<string>)progress).Report(sb.ToString());
                        lastFlush = now;
                    }
                }
                return sb.ToString();
            });
            // Tokens that arrived after the last throttled report appear only through this final
            // assignment of the full text.
            AiResultText = result;
            AiStatusText = string.IsNullOrWhiteSpace(AiResultText) ? "No output" : "Done";
        }
        catch (OperationCanceledException)
        {
            AiResultText = string.Empty;
            AiStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            AiResultText = string.Empty;
            AiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsAiGenerating = false;
        }
    }
}
