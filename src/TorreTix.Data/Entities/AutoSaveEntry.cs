using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

/// <summary>
/// Represents a tab that has unsaved content. The actual content is stored on disk
/// at <see cref="AutoSaveFilePath"/>. This record tracks session-restore state
/// (original path, display name) in the SQLite database.
/// </summary>
public class AutoSaveEntry
{
    /// <summary>
    /// SavedAt is filled in only when the object is constructed, so an autosave that updates an
    /// existing row must assign it again. WasRecovered starts false for every new entry.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>The file system path to which this document was or will be saved.</summary>
    [MaxLength(512)]
    public string OriginalFilePath { get; set; } = string.Empty;

    /// <summary>The path of the raw autosave file on disk containing the tab's content.</summary>
    [MaxLength(512)]
    public string AutoSaveFilePath { get; set; } = string.Empty;

    /// <summary>The bare filename used as the tab header when restoring the session.</summary>
    [MaxLength(256)]
    public string FileName { get; set; } = string.Empty;

    /// <summary>When this entry was last updated (i.e. last autosave occurred).</summary>
    public DateTime SavedAt { get; set; } = DateTime.UtcNow;

    /// <summary>True after this entry has been processed during session restore so it is not acted on twice.</summary>
    public bool WasRecovered { get; set; }
}
