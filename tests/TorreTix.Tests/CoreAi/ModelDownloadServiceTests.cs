/*
 * Checks that ModelDownloadService fetches a catalogue entry through an injected HTTP handler into
 * the path ModelCatalogService reports, reports progress, and removes the file again on delete. A
 * second test covers a 404 response and a cancellation raised from inside the progress callback,
 * and both must leave neither a finished model nor a partial ".download" file. The class joins the
 * AppDataFolder collection and holds a TempAppData, so the models folder sits in a temporary
 * location; xUnit builds a fresh instance per test and disposes it afterwards.
 */
using System.Net;
using TorreTix.Core.Services;
using TorreTix.Tests.Data;

namespace TorreTix.Tests.CoreAi;

[Collection(nameof(AppDataFolder))]
public class ModelDownloadServiceTests : IDisposable
{
    private readonly TempAppData _appData = new();
    private readonly ModelCatalogService _catalog = new();

    public void Dispose() => _appData.Dispose();

    [Fact]
    public async Task Downloads_a_catalogue_model_into_the_models_folder_and_deletes_it()
    {
        var entry = _catalog.GetCatalog()[0];
        var model = new byte[200_000];
        // Random content means a file of zeros or a truncated write would not compare equal below.
        Random.Shared.NextBytes(model);
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(model) });
        var downloads = new ModelDownloadService(_catalog, server);
        var reports = new List<(long Downloaded, long Total)>();

        await downloads.DownloadModelAsync(entry, new SyncProgress<(long, long)>(reports.Add));

        Assert.Equal(entry.DownloadUrl, server.Requests.Single().Request.RequestUri!.ToString());
        Assert.True(_catalog.IsDownloaded(entry.Id));
        Assert.Equal(model, await File.ReadAllBytesAsync(_catalog.GetModelPath(entry)));
        // The last report must be (200000, 200000): downloaded equals total once the whole body
        // has been written.
        Assert.Equal((model.Length, model.Length), reports[^1]);

        downloads.DeleteModel(entry);
        Assert.False(_catalog.IsDownloaded(entry.Id));
        Assert.False(File.Exists(_catalog.GetModelPath(entry)));
    }

    [Fact]
    public async Task A_failed_or_cancelled_download_leaves_no_file()
    {
        var entry = _catalog.GetCatalog()[1];
        var path = _catalog.GetModelPath(entry);

        var notFound = new ModelDownloadService(_catalog, new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        await Assert.ThrowsAsync<HttpRequestException>(() => notFound.DownloadModelAsync(entry, null));

        using var cts = new CancellationTokenSource();
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[500_000]) });
        var cancelled = new ModelDownloadService(_catalog, server);
        // The progress callback cancels the token on its first report, so cancellation arrives
        // during the download rather than before the request; ThrowsAnyAsync also accepts
        // subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            cancelled.DownloadModelAsync(entry, new SyncProgress<(long, long)>(_ => cts.Cancel()), cts.Token));

        Assert.False(_catalog.IsDownloaded(entry.Id));
        // The temporary ".download" path next to the model must be gone as well as the model
        // itself.
        Assert.False(File.Exists(path + ".download"));
    }
}
