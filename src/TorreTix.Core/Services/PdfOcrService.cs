/*
 * Extracts text from a PDF by running Tesseract OCR over the images embedded in each page, with
 * PdfPig opening the document and supplying those images. OcrPdfAsync moves the work onto a
 * thread-pool task. RunOcr checks the inputs, fetches a lazily created engine that every call on
 * this instance shares, then walks the pages in order and hands each one to OcrPage. Timeouts,
 * cancellation and unexpected errors all come back as a PdfOcrResult rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Tesseract;
using TorreTix.Core.Logging;

namespace TorreTix.Core.Services;

/// <summary>PdfOcrService: OCR text extraction from scanned PDFs via Tesseract + PdfPig image extraction.</summary>
public sealed class PdfOcrService : IDisposable
{
    private readonly string _tessdataPath;
    private TesseractEngine? _engine;
    /// <summary>
    /// Once set, engine creation is never retried for this instance, and _engineInitError keeps the
    /// message that later calls report.
    /// </summary>
    private bool _engineInitFailed;
    private string? _engineInitError;
    private bool _disposed;
    private readonly object _engineLock = new();

    // 5 minutes to OCR an entire PDF.
    private static readonly TimeSpan OcrTimeout = TimeSpan.FromMinutes(5);

    public PdfOcrService(string? tessdataPath = null)
    {
        // Default location: AppData\TorreTix\tessdata.
        _tessdataPath = tessdataPath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "TorreTix", "tessdata");
    }

    public string TessdataPath => _tessdataPath;

    /// <summary>True when eng.traineddata exists at the expected path.</summary>
    public bool IsAvailable => Directory.Exists(_tessdataPath)
                               && File.Exists(Path.Combine(_tessdataPath, "eng.traineddata"));

    public Task<PdfOcrResult> OcrPdfAsync(string pdfPath,
                                          IProgress<(int current, int total)>? progress = null,
                                          CancellationToken ct = default)
    {
        // The token also goes to Task.Run, so a token already cancelled before the task starts
        // gives a cancelled task instead of a Failure result.
        return Task.Run(() => RunOcr(pdfPath, progress, ct), ct);
    }

    private PdfOcrResult RunOcr(string pdfPath, IProgress<(int, int)>? progress, CancellationToken externalCt)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            return PdfOcrResult.Failure($"PDF not found: {pdfPath}");
        if (!IsAvailable)
            return PdfOcrResult.Failure(
                $"Tesseract data not installed. Download eng.traineddata to {_tessdataPath}.");

        var sw = Stopwatch.StartNew();
        // Link external cancellation token with an internal timeout token.
        using var timeoutCts = new CancellationTokenSource(OcrTimeout);
        // Either the caller's token or the five-minute timer cancels ct, and the catch filters
        // below use timeoutCts to tell the two apart.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt, timeoutCts.Token);
        var ct = linkedCts.Token;

        try
        {
            var engine = GetOrCreateEngine();
            if (engine == null)
                return PdfOcrResult.Failure($"Tesseract engine init failed: {_engineInitError ?? "unknown error"}");

            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
            var pageCount = doc.NumberOfPages;
            var pageTexts = new List<string>(pageCount);

            for (var p = 1; p <= pageCount; p++)
            {
                // Cancellation is checked only between pages, so a page already being OCR'd runs
                // to completion before a timeout or cancel takes effect.
                ct.ThrowIfCancellationRequested();
                // Progress is reported before each page is processed, with a 1-based index: a
                // 3-page PDF reports (1,3), (2,3), (3,3).
                progress?.Report((p, pageCount));

                var page = doc.GetPage(p);
                pageTexts.Add(OcrPage(engine, page));
            }

            sw.Stop();
            // Pages are separated by a blank line. A page with no text still adds an empty entry,
            // which keeps PageTexts aligned with page numbers.
            var fullText = string.Join(Environment.NewLine + Environment.NewLine, pageTexts);
            return new PdfOcrResult(pageTexts, fullText, sw.ElapsedMilliseconds, true, null);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // This filter is checked before the plain catch, so a timeout is reported as a timeout
            // even if the caller's token was also cancelled.
            sw.Stop();
            return PdfOcrResult.Failure($"OCR timed out after {OcrTimeout.TotalMinutes} min.");
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            return PdfOcrResult.Failure("OCR cancelled.");
        }
        catch (Exception ex)
        {
            sw.Stop();
            FileLogger.LogError(ex, "PdfOcrService.RunOcr");
            return PdfOcrResult.Failure($"OCR failed: {ex.Message}");
        }
    }

    private static string OcrPage(TesseractEngine engine, UglyToad.PdfPig.Content.Page page)
    {
        // Collect PNG-renderable images from the page, OCR each, join.
        var imageTexts = new List<string>();
        try
        {
            foreach (var img in page.GetImages())
            {
                // Images that cannot be converted to PNG, or that convert to no bytes, are skipped
                // because Tesseract is only given PNG data.
                if (!img.TryGetPng(out var pngBytes) || pngBytes == null || pngBytes.Length == 0)
                    continue;
                try
                {
                    // Pix.LoadFromMemory takes the PNG bytes; engine.Process takes the Pix and returns a Page.
                    using var pix = Pix.LoadFromMemory(pngBytes);
                    using var result = engine.Process(pix);
                    var text = result.GetText();
                    if (!string.IsNullOrWhiteSpace(text))
                        imageTexts.Add(text.Trim());
                }
                catch (Exception ex)
                {
                    // A failure on one image is logged and skipped, so the remaining images on the
                    // page are still OCR'd.
                    FileLogger.LogWarning($"OCR failed for an image on page {page.Number}: {ex.Message}",
                                          "PdfOcrService.OcrPage");
                }
            }
        }
        catch (Exception ex)
        {
            // This catch covers GetImages itself failing; text already gathered from earlier
            // images is kept.
            FileLogger.LogWarning($"GetImages threw on page {page.Number}: {ex.Message}",
                                  "PdfOcrService.OcrPage");
        }
        // If no embedded images yielded text, fall back to extracting whatever text PdfPig could get.
        if (imageTexts.Count > 0)
            return string.Join(Environment.NewLine, imageTexts);
        return page.Text ?? string.Empty;
    }

    private TesseractEngine? GetOrCreateEngine()
    {
        // This is a fast path without locking. The same two checks are repeated inside the lock so
        // that concurrent first callers create only one engine.
        if (_engine != null) return _engine;
        if (_engineInitFailed) return null;
        lock (_engineLock)
        {
            if (_engine != null) return _engine;
            if (_engineInitFailed) return null;
            try
            {
                _engine = new TesseractEngine(_tessdataPath, "eng", EngineMode.Default);
                return _engine;
            }
            catch (Exception ex)
            {
                // The failure is cached: every later call returns null at once, and RunOcr reports
                // this stored message.
                _engineInitFailed = true;
                _engineInitError = ex.Message;
                FileLogger.LogError(ex, "PdfOcrService.EngineInit");
                return null;
            }
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing, and an exception from the engine's own Dispose is logged, not
        // thrown.
        if (_disposed) return;
        _disposed = true;
        try { _engine?.Dispose(); } catch (Exception ex) { FileLogger.LogError(ex, "PdfOcrService.Dispose"); }
        _engine = null;
    }
}

public sealed record PdfOcrResult(
    IReadOnlyList<string> PageTexts,
    string FullText,
    long ProcessingTimeMs,
    bool IsSuccess,
    string? ErrorMessage)
{
    /// <summary>
    /// Failures carry no page texts, an empty FullText and 0 ms, however long the attempt ran.
    /// </summary>
    public static PdfOcrResult Failure(string message) =>
        new(Array.Empty<string>(), string.Empty, 0, false, message);
}
