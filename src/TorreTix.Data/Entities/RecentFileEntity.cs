/*
 * Entity Framework Core row for a recently opened file, with its full path indexed for lookup and
 * the UTC time it was last opened.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(FilePath))]
public class RecentFileEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(2048)]
    public string FilePath { get; set; } = string.Empty;

    [MaxLength(512)]
    public string FileName { get; set; } = string.Empty;

    public DateTime LastOpened { get; set; } = DateTime.UtcNow;
}
