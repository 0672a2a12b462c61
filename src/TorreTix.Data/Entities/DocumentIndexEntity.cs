using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>
/// WorkspaceId and FilePath together are unique, so re-indexing a file must update its row, not
/// insert a second one.
/// </summary>
[Index(nameof(WorkspaceId), nameof(FilePath), IsUnique = true)]
public class DocumentIndexEntity
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// The Id of the workspace that owns this document.
    /// </summary>
    public int WorkspaceId { get; set; }

    /// <summary>
    /// Path relative to the workspace root, '/'-separated.
    /// </summary>
    [Required]
    [MaxLength(2048)]
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Bare filename without extension.
    /// </summary>
    [Required]
    [MaxLength(512)]
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// UTC timestamp of last full-text re-index.
    /// </summary>
    public DateTime LastIndexedAt { get; set; }

    /// <summary>
    /// UTC timestamp of the file's last modification on disk at the time of indexing.
    /// </summary>
    public DateTime FileModifiedAt { get; set; }

    /// <summary>
    /// Approximate whitespace-delimited word count of the document.
    /// </summary>
    public int WordCount { get; set; }

    /// <summary>
    /// Stored document content used for indexing.
    /// </summary>
    public string ContentBlob { get; set; } = string.Empty;
}
