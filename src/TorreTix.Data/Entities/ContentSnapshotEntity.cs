/*
 * Maps an EF Core table of URL text captured per schedule, storing hash, character count and
 * change figures for each capture.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>
/// Neither index is unique, so one schedule and URL can hold many snapshots.
/// </summary>
[Index(nameof(ScheduleId), nameof(Url))]
[Index(nameof(CapturedAt))]
public class ContentSnapshotEntity
{
    [Key]
    public int Id { get; set; }
    public int ScheduleId { get; set; }

    [Required, MaxLength(2048)]
    public string Url { get; set; } = string.Empty;
    public DateTime CapturedAt { get; set; }

    [MaxLength(64)]
    public string ContentHash { get; set; } = string.Empty;

    public string ContentText { get; set; } = string.Empty;
    public int CharCount { get; set; }
    public double ChangePercent { get; set; }

    [MaxLength(256)]
    public string DiffSummary { get; set; } = string.Empty;
}
