using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>A text snippet expanded when its trigger (e.g. "@@sig") is typed. Triggers are unique, ignoring case.</summary>
[Index(nameof(Trigger), IsUnique = true)]
public class SnippetEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(64)]
    public string Trigger { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    [MaxLength(64)]
    public string Category { get; set; } = "General";

    public bool IsBuiltIn { get; set; }

    public int UseCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
}
