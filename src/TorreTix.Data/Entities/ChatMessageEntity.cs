/*
 * One chat message row, tied to its conversation by ConversationId; ChatRepository reads messages
 * back ordered by CreatedAt and then by Id.
 */
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities;

public class ChatMessageEntity
{
    [Key]
    public int Id { get; set; }

    public int ConversationId { get; set; }

    /// <summary>"user" or "assistant".</summary>
    [MaxLength(16)]
    public string Role { get; set; } = "user";

    public string Content { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
