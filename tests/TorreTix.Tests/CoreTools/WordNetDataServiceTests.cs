/*
 * Checks that WordNetDataService downloads a WordNet .tar.gz through a fake HTTP server, unpacks
 * it into its data directory and reports progress. An archive missing database files must be
 * rejected. The test class runs in the AppDataFolder collection with a temporary app data folder,
 * which it disposes afterwards.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Text;
using TorreTix.Core.Services;
using TorreTix.Tests.CoreAi;
using TorreTix.Tests.Data;

namespace TorreTix.Tests.CoreTools;

/// <summary>
/// Tests in this collection share the app data location, so xUnit does not run them in parallel.
/// </summary>
[Collection(nameof(AppDataFolder))]
public class WordNetDataServiceTests : IDisposable
{
    private readonly TempAppData _appData = new();

    public void Dispose() => _appData.Dispose();

    /// <summary>
    /// IsInstalled is expected to be true after a download that includes these files.
    /// </summary>
    private static readonly string[] DatabaseFiles =
        ["index.noun", "index.verb", "index.adj", "index.adv", "data.noun", "data.verb", "data.adj", "data.adv"];

    /// <summary>A .tar.gz laid out like Princeton's WNdb-3.0 archive: the files under dict/.</summary>
    private static byte[] Archive(IEnumerable<string> files)
    {
        using var buffer = new MemoryStream();
        // gzip leaves the buffer open, and the inner using block closes tar and gzip before
        // ToArray, so the compressed data is complete.
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
        {
            foreach (var file in files)
            {
                var entry = new PaxTarEntry(TarEntryType.RegularFile, "dict/" + file)
                {
                    DataStream = new MemoryStream(Encoding.ASCII.GetBytes($"  1 This software and database... {file}\n"))
                };
                tar.WriteEntry(entry);
            }
        }
        return buffer.ToArray();
    }

    [Fact]
    public async Task Downloads_and_unpacks_the_wordnet_database()
    {
        var archive = Archive(DatabaseFiles.Append("lexnames"));
        // The fake server returns the same archive for every request.
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(archive) });
        var wordNet = new WordNetDataService(server);
        var reports = new List<(int Current, int Total, string FileName, long BytesDownloaded, long TotalBytes)>();

        await wordNet.DownloadAsync(new SyncProgress<(int, int, string, long, long)>(reports.Add));

        Assert.True(wordNet.IsInstalled());
        Assert.EndsWith("data.adv\n", await File.ReadAllTextAsync(Path.Combine(wordNet.DataDirectory, "data.adv")));
        // The last progress report shows the single file fully downloaded.
        Assert.Equal((1, 1, "WNdb-3.0.tar.gz", archive.Length, archive.Length), reports[^1]);

        // Deleting the unpacked files makes the service report it is not installed before the
        // failing download.
        foreach (var file in DatabaseFiles.Append("lexnames"))
            File.Delete(Path.Combine(wordNet.DataDirectory, file));

        var incomplete = new WordNetDataService(new FakeServer(_ =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Archive(["index.noun"])) }));
        // The archive holds only index.noun, so unpacking throws. IsInstalled stays false
        // afterwards, so nothing is left that counts as installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => incomplete.DownloadAsync(null));
        Assert.False(wordNet.IsInstalled());
    }
}
