/*
 * Entity Framework Core row for a saved scraping setup: a required name, a target URL and the CSS
 * selectors to apply, stored as JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

public class ScrapingTemplateEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(2048)]
    public string Url { get; set; } = string.Empty;

    /// <summary>CSS selectors as a JSON string array.</summary>
    public string CssSelectors { get; set; } = "[]";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
