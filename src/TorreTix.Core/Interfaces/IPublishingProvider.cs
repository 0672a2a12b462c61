namespace TorreTix.Core.Interfaces;

/// <summary>
/// Seam for publishing a post to a content platform and uploading its featured image.
/// </summary>
public interface IPublishingProvider
{
    string ProviderId { get; }

    string DisplayName { get; }

    bool IsConfigured { get; }

    string AccountLabel { get; }

    /// <summary>
    /// Check Success on the result; ErrorMessage holds the reason when it is false.
    /// </summary>
    Task<PublishingResult> PublishPostAsync(PublishingPostRequest request, CancellationToken ct);

    Task<PublishingResult> UploadFeaturedImageAsync(byte[] imageBytes, string fileName, CancellationToken ct = default);
}
