/*
 * Downloads the English Tesseract trained-data file into a per-user application-data folder and
 * reports whether it is installed. DownloadEnglishAsync streams the response into a ".download"
 * file beside the target, enforces the size cap from the header and again while reading, checks a
 * SHA-256 digest when one is set, then moves the temporary file onto the final path. Delete clears
 * both paths. Requests go through an injected factory's client when one is given, otherwise
 * through one static client shared by all instances.
 */
using System.Security.Cryptography;

namespace TorreTix.Core.Services;

public sealed class TessdataDownloadService
{
    // English-only trained data from the `fast` branch: the smaller,
    // lower-recall variant of the model.
    private const string EngTrainedDataUrl =
        "https://github.com/tesseract-ocr/tessdata_fast/raw/main/eng.traineddata";

    // Expected hex digest of the downloaded file. When null or empty the
    // download still happens but the checksum is skipped.
    private static readonly string? ExpectedSha256 = null;

    private const string FileName = "eng.traineddata";
    private const long MaxFileBytes = 64L * 1024 * 1024; // sanity cap on download size
    private static readonly HttpClient _fallbackClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// The User-Agent header is added once, here, because the fallback client is shared by every
    /// instance.
    /// </summary>
    static TessdataDownloadService()
    {
        _fallbackClient.DefaultRequestHeaders.UserAgent.ParseAdd("TorreTix/1.0");
    }

    public string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TorreTix", "tessdata");

    public TessdataDownloadService(IHttpClientFactory? httpClientFactory = null)
    {
        _httpClientFactory = httpClientFactory;
    }

    public string TrainedDataPath => Path.Combine(DataDirectory, FileName);

    public bool IsInstalled() => File.Exists(TrainedDataPath);

    private readonly IHttpClientFactory? _httpClientFactory;

    private HttpClient GetClient() => _httpClientFactory?.CreateClient("default") ?? _fallbackClient;

    /// <summary>
    /// Download eng.traineddata with progress reporting. Uses the factory's
    /// "default" client when available, otherwise a shared fallback client.
    /// </summary>
    public async Task DownloadEnglishAsync(
        IProgress<(long BytesRead, long TotalBytes)>? progress,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(DataDirectory);

        var tempPath = TrainedDataPath + ".download";
        // This clears a leftover from an earlier interrupted or rejected run. A failed stream or
        // size-cap error leaves the temporary file behind.
        if (File.Exists(tempPath))
            File.Delete(tempPath);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of being buffered whole in memory.
        using var response = await GetClient().GetAsync(
            EngTrainedDataUrl,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        response.EnsureSuccessStatusCode();

        // A missing Content-Length becomes 0. The pre-check then passes, and progress reports a
        // total of 0, so only the in-loop check enforces the cap.
        var totalBytes = response.Content.Headers.ContentLength ?? 0L;
        if (totalBytes > MaxFileBytes)
            throw new InvalidOperationException(
                $"Tessdata file is {totalBytes:N0} bytes; exceeds {MaxFileBytes:N0} byte cap.");

        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        {
            await using var fileStream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920);

            var buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
            {
                // The cap is checked before writing. For example, at 67,100,000 bytes read plus an
                // 81,920-byte chunk, the total of 67,181,920 is over the 67,108,864 cap, so it
                // throws and the chunk is never written.
                if (totalRead + bytesRead > MaxFileBytes)
                    throw new InvalidOperationException(
                        "Tessdata download exceeded size cap mid-stream.");

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;
                progress?.Report((totalRead, totalBytes));
            }
        }

        if (!string.IsNullOrEmpty(ExpectedSha256))
        {
            var actual = await ComputeSha256Async(tempPath, ct);
            if (!string.Equals(actual, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                throw new InvalidOperationException(
                    $"Tessdata SHA-256 mismatch: expected {ExpectedSha256}, got {actual}.");
            }
        }
        else
        {
            TorreTix.Core.Logging.FileLogger.LogWarning(
                "Tessdata downloaded without integrity check (no pinned SHA-256).",
                nameof(TessdataDownloadService));
        }

        // File.Move without the overwrite flag throws if the destination exists, so an older model
        // is removed first.
        if (File.Exists(TrainedDataPath))
            File.Delete(TrainedDataPath);
        File.Move(tempPath, TrainedDataPath);
    }

    /// <summary>Removes the downloaded model. Safe to call when missing.</summary>
    public void Delete()
    {
        if (File.Exists(TrainedDataPath))
            File.Delete(TrainedDataPath);
        var temp = TrainedDataPath + ".download";
        if (File.Exists(temp))
            File.Delete(temp);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, ct);
        // The digest is lowercase hex, and the comparison above ignores case, so an uppercase
        // pinned digest still matches.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
