using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// Computes backlink records from document text.
/// </summary>
public class BacklinkService
{
    /// <summary>
    /// Extract wiki-link references from a document and return backlink records.
    /// Caller is responsible for resolving target titles to file paths before saving.
    /// </summary>
    /// <param name="text">Document text (RichTextBox or plain text content).</param>
    /// <param name="workspaceId">Current workspace ID.</param>
    /// <param name="sourceFilePath">Relative path of the source document within the workspace.</param>
    /// <returns>List of backlink records to upsert.</returns>
    public static BacklinkUpdate ProcessFile(string text, int workspaceId, string sourceFilePath)
    {
        // Null inputs become empty strings, so records never carry a null source path.
        sourceFilePath ??= string.Empty;

        IReadOnlyList<WikiLink> links = WikiLinkParser.Parse(text ?? string.Empty);
        if (links.Count == 0)
        {
            return new BacklinkUpdate(Array.Empty<BacklinkRecord>(), 0);
        }

        // All records from this pass share one UTC timestamp.
        var utcNow = DateTime.UtcNow;
        var records = new List<BacklinkRecord>(links.Count);

        foreach (var link in links)
        {
            // TargetPath is intentionally null at this stage.
            // The caller resolves target titles to file paths using the document index.
            records.Add(new BacklinkRecord(
                WorkspaceId: workspaceId,
                SourceFilePath: sourceFilePath,
                TargetTitle: link.Target,
                TargetFilePath: null,
                DisplayText: link.DisplayText,
                SourceOffset: link.StartOffset,
                ExtractedAt: utcNow));
        }

        return new BacklinkUpdate(records, records.Count);
    }

    /// <summary>
    /// Resolve a target title to the relative path of a file using the document index.
    /// </summary>
    /// <param name="workspaceId">Current workspace ID.</param>
    /// <param name="targetTitle">Title or file name to resolve.</param>
    /// <param name="index">Document index lookup.</param>
    /// <returns>The relative path of the resolved file, or null if not found.</returns>
    public static async Task<string?> ResolveTitleToPathAsync(
        int workspaceId,
        string targetTitle,
        IDocumentIndexLookup index)
    {
        // A blank title or a missing index yields null rather than throwing.
        if (string.IsNullOrWhiteSpace(targetTitle) || index is null)
        {
            return null;
        }

        // Example: " notes/Plan " becomes "Plan", then "Plan.md" and "Plan.txt" are tried in that
        // order.
        var target = targetTitle.Trim();

        // Strip any directory prefix — resolve by file name only.
        var fileNameOnly = ExtractFileName(target);

        // Exact file name match (with extension).
        if (HasSupportedExtension(fileNameOnly))
        {
            // .markdown and .rtf targets resolve only through this exact-name lookup.
            var result = await index.FindRelativePathByFileNameAsync(workspaceId, fileNameOnly);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
        }

        // Try candidate extensions in order of priority.
        var candidateWithMd = fileNameOnly + ".md";
        // Only the file name is searched, so when names repeat across folders, which one wins is
        // up to the index.
        var pathViaMd = await index.FindRelativePathByFileNameAsync(workspaceId, candidateWithMd);
        if (!string.IsNullOrEmpty(pathViaMd))
        {
            return pathViaMd;
        }

        var candidateWithTxt = fileNameOnly + ".txt";
        var pathViaTxt = await index.FindRelativePathByFileNameAsync(workspaceId, candidateWithTxt);
        if (!string.IsNullOrEmpty(pathViaTxt))
        {
            return pathViaTxt;
        }

        return null;
    }

    private static string ExtractFileName(string target)
    {
        // Both separators are checked, so backslash and forward-slash paths both reduce to the
        // file name.
        var lastSeparator = target.LastIndexOfAny(new[] { '/', '\\' });
        return lastSeparator >= 0 ? target[(lastSeparator + 1)..] : target;
    }

    private static bool HasSupportedExtension(string name)
    {
        // Case-insensitive, so "Plan.MD" counts as having an extension.
        return name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase);
    }
}
