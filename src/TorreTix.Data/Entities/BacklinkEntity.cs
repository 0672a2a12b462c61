using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>
/// One wiki link found in a workspace file. TargetTitle and SourceOffset correspond to WikiLink's
/// Target and StartOffset.
/// </summary>
public class BacklinkEntity
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// The Id of the workspace that owns this backlink entry.
    /// </summary>
    public int WorkspaceId { get; set; }

    /// <summary>
    /// Workspace-relative path of the source file that contains the <c>[[link]]</c>.
    /// </summary>
    [Required]
    [MaxLength(2048)]
    public string SourceFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Workspace-relative path of the target file, if the link has been resolved.
    /// </summary>
    [MaxLength(2048)]
    public string? TargetFilePath { get; set; }

    /// <summary>
    /// The link target without brackets or alias, e.g. <c>My Note</c> for <c>[[My Note|alias]]</c>.
    /// </summary>
    [Required]
    [MaxLength(1024)]
    public string TargetTitle { get; set; } = string.Empty;

    /// <summary>
    /// The alias/display portion if specified (<c>[[target|alias]]</c>).
    /// </summary>
    [MaxLength(1024)]
    public string? DisplayText { get; set; }

    /// <summary>
    /// Character offset of the <c>[[</c> opening brace within the source document.
    /// </summary>
    public int SourceOffset { get; set; }

    /// <summary>
    /// UTC timestamp recording when this row was last (re-)extracted from the source document.
    /// </summary>
    public DateTime ExtractedAt { get; set; } = DateTime.UtcNow;
}
