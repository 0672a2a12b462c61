using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>A snapshot of a resume (e.g. before and after AI tailoring to a job description).</summary>
[Index(nameof(ResumeId))]
public class ResumeVersionEntity
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Indexed so a resume's versions can be listed. Many versions per resume.
    /// </summary>
    public int ResumeId { get; set; }

    /// <summary>
    /// Full snapshot JSON of the resume at this version.
    /// </summary>
    public string ContentJson { get; set; } = "{}";

    [MaxLength(256)]
    public string Label { get; set; } = string.Empty;

    public string JobDescription { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 0 when no score is set.
    /// </summary>
    public int MatchScore { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
