using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>A resume: the Core <c>Resume</c> model stored as JSON, with its name columns for listing.</summary>
public class ResumeEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(256)]
    public string TargetRole { get; set; } = string.Empty;

    [MaxLength(128)]
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty JSON object, so the column is never empty.
    /// </summary>
    public string ContentJson { get; set; } = "{}";

    /// <summary>
    /// No defaults, so the caller must set both timestamps.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}
