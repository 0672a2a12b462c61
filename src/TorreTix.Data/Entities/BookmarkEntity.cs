/*
 * Entity Framework Core row for a saved bookmark: a title, a required URL indexed for lookup, an
 * optional folder name and a UTC creation time.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(Url))]
public class BookmarkEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(1024)]
    public string Title { get; set; } = string.Empty;

    [Required, MaxLength(2048)]
    public string Url { get; set; } = string.Empty;

    [MaxLength(128)]
    public string? FolderName { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
