/*
 * Entity Framework Core row for one AI chat conversation that owns its messages; ChatRepository
 * sets both timestamps on creation and moves UpdatedAt forward each time a message is appended.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

public class ChatConversationEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(256)]
    public string Title { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The messages; they are deleted with the conversation.</summary>
    public List<ChatMessageEntity> Messages { get; set; } = [];
}
