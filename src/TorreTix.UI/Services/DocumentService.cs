/*
 * Reads and writes whole-file text. Opening detects the encoding from the BOM and stores its name
 * upper-cased, and saving maps that name back to an Encoding. Save needs an existing path. Save As
 * writes first and only then updates the path, name and type, so a failed write leaves the
 * document unchanged.
 */
using System.IO;
using System.Text;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.UI.Services;

/// <summary>
/// Creates, opens and saves the editor's documents as text files. The document type follows the
/// file extension; the encoding read from the file's byte-order mark is kept and used again on save.
/// </summary>
public class DocumentService : IDocumentService
{
    /// <summary>A new document is Markdown, the mode the editor writes it in.</summary>
    public DocumentModel CreateNew() => new() { DocumentType = DocumentType.Markdown };

    public async Task<DocumentModel> OpenFileAsync(string filePath)
    {
        // A file without a byte-order mark is read as UTF-8.
        using var reader = new StreamReader(filePath, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        var content = await reader.ReadToEndAsync();
        // CurrentEncoding is read after ReadToEndAsync, once detection has run; a UTF-16 LE file
        // gives "UTF-16".
        return new DocumentModel
        {
            Content = content,
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            DocumentType = TypeFromExtension(filePath),
            EncodingName = reader.CurrentEncoding.WebName.ToUpperInvariant()
        };
    }

    public async Task SaveFileAsync(DocumentModel document)
    {
        if (string.IsNullOrEmpty(document.FilePath))
            throw new InvalidOperationException("The document has no file path yet; use Save As.");
        await File.WriteAllTextAsync(document.FilePath, document.Content, EncodingOf(document));
    }

    public async Task SaveFileAsAsync(DocumentModel document, string filePath)
    {
        await File.WriteAllTextAsync(filePath, document.Content, EncodingOf(document));
        document.FilePath = filePath;
        document.FileName = Path.GetFileName(filePath);
        document.DocumentType = TypeFromExtension(filePath);
    }

    private static Encoding EncodingOf(DocumentModel document)
    {
        try
        {
            var encoding = Encoding.GetEncoding(document.EncodingName);
            // Any UTF-8 result is replaced by a BOM-less encoding, so UTF-8 files are written
            // without a mark even if they had one.
            return encoding is UTF8Encoding ? new UTF8Encoding(false) : encoding;
        }
        catch (ArgumentException)
        {
            // An unknown or unsupported name falls back to BOM-less UTF-8.
            return new UTF8Encoding(false);
        }
    }

    /// <summary>
    /// The extension is matched case-insensitively; unknown or missing extensions mean plain text.
    /// </summary>
    private static DocumentType TypeFromExtension(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".md" or ".markdown" => DocumentType.Markdown,
        ".html" or ".htm" => DocumentType.HtmlCode,
        ".rtf" => DocumentType.RichText,
        ".spin" or ".spintax" => DocumentType.Spintax,
        _ => DocumentType.PlainText
    };
}
