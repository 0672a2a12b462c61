/*
 * Entity Framework Core row for a workspace folder; the unique RootPath index allows only one
 * workspace per root path.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>A folder whose files are indexed for global search and backlinks.</summary>
[Index(nameof(RootPath), IsUnique = true)]
public class WorkspaceEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    [Required, MaxLength(2048)]
    public string RootPath { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastOpenedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// A null LastIndexedAt means no indexing pass has been recorded yet.
    /// </summary>
    public int FileCount { get; set; }
    public DateTime? LastIndexedAt { get; set; }
}
