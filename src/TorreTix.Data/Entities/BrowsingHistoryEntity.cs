/*
 * Entity Framework Core row for one visited page; the VisitedAt index serves queries by visit
 * time, which defaults to the UTC time of creation.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

[Index(nameof(VisitedAt))]
public class BrowsingHistoryEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(1024)]
    public string Title { get; set; } = string.Empty;

    [Required, MaxLength(2048)]
    public string Url { get; set; } = string.Empty;

    public DateTime VisitedAt { get; set; } = DateTime.UtcNow;
}
