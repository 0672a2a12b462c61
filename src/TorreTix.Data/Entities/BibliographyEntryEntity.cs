using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities
{
    /// <summary>
    /// A global bibliography entry stored in the application-level SQLite database.
    /// Full document path is NOT stored here — the persisted file uses relative paths.
    /// </summary>
    public class BibliographyEntryEntity
    {
        /// <summary>
        /// The database assigns this row key, independent of CiteKey, so a cite key can change
        /// without changing the row's identity.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>Optional reference to a specific document, set at sync time.</summary>
        public int? DocumentRefId { get; set; }

        /// <summary>The citation key, e.g. "Smith2024". Unique within a document.</summary>
        [Required]
        [MaxLength(128)]
        public string CiteKey { get; set; } = string.Empty;

        /// <summary>BibTeX entry type without the @ prefix, e.g. "article", "book".</summary>
        [Required]
        [MaxLength(64)]
        public string EntryType { get; set; } = "article";

        /// <summary>All non-bookkeeping fields (author, title, etc.) serialized as a JSON object.</summary>
        [Required]
        public string FieldsJson { get; set; } = "{}";

        /// <summary>Cached display title extracted from FieldsJson.</summary>
        [MaxLength(1024)]
        public string Title { get; set; } = string.Empty;

        /// <summary>Cached author/editor string extracted from FieldsJson.</summary>
        [MaxLength(1024)]
        public string Authors { get; set; } = string.Empty;

        /// <summary>
        /// Null means no year is stored. As an int it cannot hold non-numeric year text.
        /// </summary>
        public int? Year { get; set; }

        /// <summary>
        /// The optional columns use null, not an empty string, to mark an absent value, unlike
        /// Title and Authors, which default to empty.
        /// </summary>
        [MaxLength(512)]
        public string? Journal { get; set; }

        [MaxLength(1024)]
        public string? Url { get; set; }

        [MaxLength(256)]
        public string? Doi { get; set; }

        /// <summary>
        /// Both timestamps are set only at construction, so whoever edits the row must update
        /// ModifiedAt.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    }
}
