/*
 * Builds one row per provider at construction, ticking and enabling only the providers that report
 * being configured. Publishing checks the title and the selection, builds a single request from
 * the form fields, then awaits each chosen provider one after another. Each outcome or exception
 * is written onto its own row, while IsPublishing and StatusText describe the run as a whole.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Drives the cross-publish dialog. Lists every registered <see cref="IPublishingProvider"/>
/// as a row, lets the user fill in a post once, and dispatches the same request to
/// each selected provider in sequence. Each row reports its own status so partial
/// failures (e.g. one provider auth-fail) don't mask successes from others.
/// </summary>
public partial class CrossPublishViewModel : ObservableObject
{
    private readonly IEnumerable<IPublishingProvider> _providers;

    public ObservableCollection<CrossPublishProviderRow> Providers { get; } = new();

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _htmlBody = string.Empty;

    [ObservableProperty]
    private string _excerpt = string.Empty;

    [ObservableProperty]
    private string _tagsCsv = string.Empty;

    [ObservableProperty]
    private string _status = "draft";

    [ObservableProperty]
    private string? _featuredImageUrl;

    [ObservableProperty]
    private bool _isPublishing;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public CrossPublishViewModel(IEnumerable<IPublishingProvider> providers)
    {
        _providers = providers;
        // Unconfigured providers start unticked and disabled; configured ones start ticked.
        foreach (var provider in providers)
        {
            Providers.Add(new CrossPublishProviderRow(provider)
            {
                IsSelected = provider.IsConfigured,
                IsEnabled = provider.IsConfigured,
            });
        }
    }

    [RelayCommand]
    private async Task PublishAsync()
    {
        if (string.IsNullOrWhiteSpace(Title))
        {
            StatusText = "Title is required";
            return;
        }

        // IsConfigured is checked again here, so a row left ticked for a provider that is no
        // longer configured is skipped.
        var selectedRows = Providers.Where(r => r.IsSelected && r.Provider.IsConfigured).ToList();
        if (selectedRows.Count == 0)
        {
            StatusText = "Select at least one configured provider";
            return;
        }

        // Tags are split on commas, trimmed, and empty entries are dropped: "a, ,b " gives
        // ["a","b"]; a blank field sends null instead of an empty list.
        IReadOnlyList<string>? tags = string.IsNullOrWhiteSpace(TagsCsv)
            ? null
            : TagsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // One request object is shared by every selected provider; a whitespace-only excerpt
        // becomes null.
        var request = new PublishingPostRequest(
            Title: Title,
            HtmlBody: HtmlBody,
            Excerpt: string.IsNullOrWhiteSpace(Excerpt) ? null : Excerpt,
            Tags: tags,
            Status: Status,
            FeaturedImageUrl: FeaturedImageUrl);

        IsPublishing = true;
        StatusText = "Publishing...";
        try
        {
            foreach (var row in selectedRows)
            {
                // Clears the previous run's URL and error so stale results don't linger on a row
                // that is published again.
                row.Status = "Publishing...";
                row.PublishedUrl = null;
                row.ErrorMessage = null;
                try
                {
                    // Awaited in turn with no cancellation, so a slow provider holds up the ones
                    // after it.
                    var result = await row.Provider.PublishPostAsync(request, CancellationToken.None);
                    row.Status = result.Success ? "Published" : "Failed";
                    row.PublishedUrl = result.PublishedUrl;
                    row.ErrorMessage = result.ErrorMessage;
                }
                catch (NotSupportedException ex)
                {
                    // NotSupportedException marks the provider as unavailable without logging it.
                    row.Status = "Unavailable";
                    row.ErrorMessage = ex.Message;
                }
                catch (Exception ex)
                {
                    // Other failures are logged under the provider's id, and the loop moves on to
                    // the next row.
                    FileLogger.LogError(ex, $"CrossPublish.{row.Provider.ProviderId}");
                    row.Status = "Error";
                    row.ErrorMessage = ex.Message;
                }
            }
            // Reached once the loop finishes; it reads Done even if every row failed, since the
            // outcomes live on the rows.
            StatusText = "Done";
        }
        finally
        {
            // Cleared in finally so the busy flag resets even if something escapes the loop.
            IsPublishing = false;
        }
    }
}

public partial class CrossPublishProviderRow : ObservableObject
{
    public IPublishingProvider Provider { get; }
    public string ProviderId => Provider.ProviderId;
    public string DisplayName => Provider.DisplayName;
    public string AccountLabel => Provider.AccountLabel;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string? _publishedUrl;

    [ObservableProperty]
    private string? _errorMessage;

    public CrossPublishProviderRow(IPublishingProvider provider)
    {
        Provider = provider;
        // Only unconfigured providers get an initial status text; configured rows start blank.
        if (!provider.IsConfigured)
            Status = "Not configured";
    }
}
