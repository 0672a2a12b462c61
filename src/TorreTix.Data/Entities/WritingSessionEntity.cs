using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>One Pomodoro work session.</summary>
public class WritingSessionEntity
{
    [Key]
    public int Id { get; set; }

    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }

    public int WordsWritten { get; set; }
    public int DurationSeconds { get; set; }

    /// <summary>Path of the document being written, null for an unsaved tab.</summary>
    [MaxLength(2048)]
    public string? DocumentPath { get; set; }

    public bool WasCompleted { get; set; }
}
