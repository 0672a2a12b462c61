// Stand-in for the Tesseract OCR package (not served), written from TorreTix's callers (PdfOcrService).
// The recognition itself is done by the tesseract program (Debian packages tesseract-ocr, tesseract-ocr-eng).
using System.Diagnostics;

namespace Tesseract;

public enum EngineMode
{
    Default
}

/// <summary>An image held as its encoded bytes (PNG, JPEG, TIFF ...), handed to the tesseract program as is.</summary>
public sealed class Pix : IDisposable
{
    internal byte[] Data { get; private set; }

    private Pix(byte[] data) => Data = data;

    public static Pix LoadFromMemory(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0)
            throw new IOException("Image data is empty.");
        return new Pix(bytes);
    }

    public void Dispose() => Data = [];
}

/// <summary>The result of recognising one image.</summary>
public sealed class Page : IDisposable
{
    private readonly string _text;

    internal Page(string text) => _text = text;

    public string GetText() => _text;

    public void Dispose() { }
}

/// <summary>Runs <c>tesseract stdin stdout --tessdata-dir &lt;datapath&gt; -l &lt;language&gt;</c> on each image.</summary>
public sealed class TesseractEngine : IDisposable
{
    private readonly string _dataPath;
    private readonly string _language;
    private bool _disposed;

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        if (!File.Exists(Path.Combine(datapath, language + ".traineddata")))
            throw new InvalidOperationException($"Failed to initialise tesseract: no {language}.traineddata in {datapath}.");
        _dataPath = datapath;
        _language = language;
    }

    public Page Process(Pix image)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var psi = new ProcessStartInfo("tesseract")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // tesseract's OpenMP threads slow it down many times over on a busy machine; one page needs one thread.
        if (Environment.GetEnvironmentVariable("OMP_THREAD_LIMIT") is null)
            psi.Environment["OMP_THREAD_LIMIT"] = "1";
        foreach (var arg in new[] { "stdin", "stdout", "--tessdata-dir", _dataPath, "-l", _language })
            psi.ArgumentList.Add(arg);

        using var process = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Could not start tesseract.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using (var input = process.StandardInput.BaseStream)
            input.Write(image.Data);
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"tesseract failed ({process.ExitCode}): {stderr.Result.Trim()}");
        return new Page(stdout.Result);
    }

    public void Dispose() => _disposed = true;
}
