/*
 * Entity Framework Core row for an AI persona: a required name, its system prompt, the default
 * task, provider and model it prefers, and a built-in flag.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>A system-prompt preset for the AI tools ("Editor", "Marketer", ...).</summary>
public class LlmPersonaEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(128)]
    public string Name { get; set; } = string.Empty;

    public string SystemPrompt { get; set; } = string.Empty;

    [MaxLength(64)]
    public string DefaultTaskName { get; set; } = string.Empty;

    [MaxLength(64)]
    public string PreferredProvider { get; set; } = string.Empty;

    [MaxLength(256)]
    public string PreferredModel { get; set; } = string.Empty;

    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Unlike several entities here, these timestamps have no default and stay DateTime.MinValue
    /// unless set.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}
