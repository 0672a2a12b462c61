using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>A user-created document template (built-in templates live in Core's BuiltInTemplates).</summary>
public class DocumentTemplateEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// No length limit.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    [MaxLength(64)]
    public string? Category { get; set; }

    /// <summary>Name of a Core <c>DocumentType</c> member.</summary>
    [MaxLength(64)]
    public string DocumentType { get; set; } = string.Empty;

    public bool IsBuiltIn { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
