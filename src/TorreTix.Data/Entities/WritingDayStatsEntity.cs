using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace TorreTix.Data.Entities;

/// <summary>Words and minutes written on one (UTC) day. One row per date.</summary>
[Index(nameof(Date), IsUnique = true)]
public class WritingDayStatsEntity
{
    [Key]
    public int Id { get; set; }

    public DateTime Date { get; set; }

    public int WordsWritten { get; set; }
    public int MinutesActive { get; set; }
    public int GoalWordCount { get; set; }
    public bool MetGoal { get; set; }
}
