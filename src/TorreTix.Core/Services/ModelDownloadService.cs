using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// Downloads catalogue models into the models folder with progress, and deletes them.
/// The file is written under a ".download" name and renamed only when complete, so a
/// cancelled or failed download never looks like an installed model.
/// </summary>
public sealed class ModelDownloadService
{
    /// <summary>
    /// Used only when no factory is given. It has no timeout, because a multi-gigabyte download can
    /// outlast HttpClient's default of 100 seconds.
    /// </summary>
    private static readonly HttpClient _fallbackClient = new()
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly ModelCatalogService _catalog;
    private readonly IHttpClientFactory? _httpClientFactory;

    public ModelDownloadService(ModelCatalogService catalog, IHttpClientFactory? httpClientFactory = null)
    {
        _catalog = catalog;
        _httpClientFactory = httpClientFactory;
    }

    private HttpClient GetClient() => _httpClientFactory?.CreateClient("default") ?? _fallbackClient;

    public async Task DownloadModelAsync(
        ModelCatalogEntry entry,
        IProgress<(long downloaded, long total)>? progress,
        CancellationToken ct = default)
    {
        var path = _catalog.GetModelPath(entry);
        var tempPath = path + ".download";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory.
            using var response = await GetClient().GetAsync(entry.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // Zero when the server sends no Content-Length; progress then reports a total of 0.
            var totalBytes = response.Content.Headers.ContentLength ?? 0L;

            // Both streams are closed by the end of this block, so the file is no longer open when
            // it is renamed.
            await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
            await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920))
            {
                var buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    totalRead += bytesRead;
                    progress?.Report((totalRead, totalBytes));
                }
            }

            // overwrite replaces an existing model file of the same name.
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // File.Delete does nothing when the file is missing, which covers failures that happen
            // before the file is created.
            File.Delete(tempPath);
            throw;
        }
    }

    /// <summary>Removes the model file (and any unfinished download). Safe to call when missing.</summary>
    public void DeleteModel(ModelCatalogEntry entry)
    {
        var path = _catalog.GetModelPath(entry);
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(path + ".download")) File.Delete(path + ".download");
    }
}
