/*
 * Entity Framework Core row for a WordPress site: its name, address, user name, protected
 * application password and a connected flag.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

public class WordPressSiteEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(2048)]
    public string SiteUrl { get; set; } = string.Empty;

    [MaxLength(256)]
    public string Username { get; set; } = string.Empty;

    /// <summary>The application password as DpapiHelper protected it.</summary>
    public string ApplicationPassword { get; set; } = string.Empty;

    public bool IsConnected { get; set; }
}
