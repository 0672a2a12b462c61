/*
 * Streams a gzipped tar archive into memory while reporting byte progress, then unpacks only the
 * regular files found inside a dict folder, flattened into DataDirectory. IsInstalled checks that
 * all eight index and data files exist; it serves callers and also acts as the final check after
 * extraction. The HTTP client comes from the injected factory when one is given, otherwise from a
 * single shared static client.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace TorreTix.Core.Services;

/// <summary>
/// Installs the WordNet 3.0 database the offline thesaurus reads (index.* and data.* per part
/// of speech) into $AppData/TorreTix/wordnet, from Princeton's WNdb-3.0 archive.
/// </summary>
public sealed class WordNetDataService
{
    private const string ArchiveUrl = "https://wordnetcode.princeton.edu/3.0/WNdb-3.0.tar.gz";
    private const string ArchiveName = "WNdb-3.0.tar.gz";

    private static readonly string[] RequiredFiles =
        ["index.noun", "index.verb", "index.adj", "index.adv", "data.noun", "data.verb", "data.adj", "data.adv"];

    /// <summary>
    /// Used only when no factory was passed in.
    /// </summary>
    private static readonly HttpClient _fallbackClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    private readonly IHttpClientFactory? _httpClientFactory;

    public WordNetDataService(IHttpClientFactory? httpClientFactory = null)
    {
        _httpClientFactory = httpClientFactory;
    }

    public string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TorreTix", "wordnet");

    public bool IsInstalled() => RequiredFiles.All(f => File.Exists(Path.Combine(DataDirectory, f)));

    /// <summary>
    /// Downloads the archive (progress: file 1 of 1, bytes so far, total bytes) and unpacks the
    /// database files of its dict folder into <see cref="DataDirectory"/>.
    /// </summary>
    public async Task DownloadAsync(
        IProgress<(int Current, int Total, string FileName, long BytesDownloaded, long TotalBytes)>? progress,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(DataDirectory);
        var client = _httpClientFactory?.CreateClient("default") ?? _fallbackClient;

        // ResponseHeadersRead returns once the headers arrive, so the body can be read in chunks
        // below with progress reported along the way.
        using var response = await client.GetAsync(ArchiveUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header the total is reported as 0.
        var totalBytes = response.Content.Headers.ContentLength ?? 0L;

        // Keep the archive in memory (about 10 MB), then unpack.
        using var archive = new MemoryStream();
        await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
            {
                archive.Write(buffer, 0, bytesRead);
                // Reports the running byte count held in memory; the first two values stay 1 and 1
                // because there is only one file.
                progress?.Report((1, 1, ArchiveName, archive.Length, totalBytes));
            }
        }

        // Rewound so decompression reads the archive from its start.
        archive.Position = 0;
        await using var gzip = new GZipStream(archive, CompressionMode.Decompress);
        using var tar = new TarReader(gzip);
        while (await tar.GetNextEntryAsync(cancellationToken: ct) is { } entry)
        {
            // Either slash splits the path, and each kept file is written under its bare name,
            // replacing any earlier copy: an entry at x/dict/index.noun lands at
            // DataDirectory/index.noun.
            var parts = entry.Name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)
                || parts.Length < 2 || parts[^2] != "dict")
            {
                continue;
            }
            await entry.ExtractToFileAsync(Path.Combine(DataDirectory, parts[^1]), overwrite: true, ct);
        }

        // Throws when any required file is missing; files already extracted stay in place.
        if (!IsInstalled())
        {
            throw new InvalidDataException("The WordNet archive did not contain the database files.");
        }
    }
}
