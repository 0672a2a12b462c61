using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorreTix.Data.Entities
{
    /// <summary>
    /// One row per comment or correction on a document. RangeStart and RangeLength are character
    /// positions: start 61 with length 13 covers positions 61 through 73 and ends before 74. Unlike
    /// the other entities here, CreatedAt and ModifiedAt have no default, so an unset value stays
    /// DateTime.MinValue.
    /// </summary>
    public class EditorAnnotationEntity
    {
        /// <summary>
        /// The database generates this row key on insert. DocumentPath and DocumentTabId are
        /// matched as plain strings, not as keys.
        /// </summary>
        [Key]
        public int Id { get; set; }
        
        /// <summary>
        /// Identifies the unique document path this annotation belongs to.
        /// </summary>
        [MaxLength(512)]
        public string DocumentPath { get; set; } = string.Empty;

        /// <summary>
        /// Identifies the front-end tab holding the document instance. This lets the UI
        /// pick out only tabs that are actively loaded rather than polling the DB.
        /// </summary>
        [MaxLength(64)]
        public string DocumentTabId { get; set; } = string.Empty;

        /// <summary>
        /// e.g. "comment" or "correction"
        /// </summary>
        [MaxLength(16)]
        public string Type { get; set; } = "comment";

        /// <summary>
        /// Depicts the author (often something like "{author}")
        /// </summary>
        [MaxLength(128)]
        public string Author { get; set; } = string.Empty;

        /// <summary>
        /// The raw text of the comment if this is a comment (e.g. "{comment text}")
        /// </summary>
        public string CommentText { get; set; } = string.Empty;

        /// <summary>
        /// Start range inside the document (e.g. "start": 61)
        /// </summary>
        public int RangeStart { get; set; }

        /// <summary>
        /// Number of characters this annotation spans (e.g. "length": 13)
        /// </summary>
        public int RangeLength { get; set; }

        /// <summary>
        /// The original text being corrected (e.g. "original": "{wh}" for a correction)
        /// </summary>
        public string? OriginalText { get; set; }

        /// <summary>
        /// The proposed replacement text (e.g. "replacement": "{who}")
        /// </summary>
        public string? ReplacementText { get; set; }

        /// <summary>
        /// Timestamp for when this comment/correction was created.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Timestamp for when this comment/correction was last updated/modified.
        /// </summary>
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// Flags whether the correction was accepted or the comment resolved.
        /// </summary>
        public bool IsResolved { get; set; }
    }
}
