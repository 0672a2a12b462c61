/*
 * Entity Framework Core row for a recently opened PDF, recording its path (indexed for lookup),
 * file name, page count, size in bytes and UTC open time.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(FilePath))]
public class PdfRecentFileEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(512)]
    public string FileName { get; set; } = string.Empty;

    [Required, MaxLength(2048)]
    public string FilePath { get; set; } = string.Empty;

    public int PageCount { get; set; }

    public long FileSizeBytes { get; set; }

    public DateTime OpenedAt { get; set; } = DateTime.UtcNow;
}
