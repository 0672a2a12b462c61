/*
 * Holds one cached JSON response for a word and query type.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

public class DatamuseCacheEntity
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(128)]
    public string Word { get; set; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string QueryType { get; set; } = string.Empty;

    public string ResponseJson { get; set; } = string.Empty;

    public DateTime CachedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}
