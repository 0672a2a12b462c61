/*
 * Stores AI chat conversations and their messages, opening a fresh context from the factory for
 * each call. A caller creates a conversation to get its Id, appends messages under that Id and
 * reads them back in order. Appending also moves the conversation's UpdatedAt, and the
 * conversation list is sorted on that field.
 */
using Microsoft.EntityFrameworkCore;
using TorreTix.Data.Entities;

namespace TorreTix.Data.Services;

/// <summary>AI chat history: conversations and their messages.</summary>
public class ChatRepository
{
    private readonly IDbContextFactory<TorreTixDbContext> _factory;

    public ChatRepository(IDbContextFactory<TorreTixDbContext> factory) =>
        _factory = factory;

    /// <summary>Creates an empty conversation and returns its Id.</summary>
    public async Task<int> CreateConversationAsync(string title)
    {
        await using var db = _factory.CreateDbContext();
        var now = DateTime.UtcNow;
        var c = new ChatConversationEntity { Title = title, CreatedAt = now, UpdatedAt = now };
        db.ChatConversations.Add(c);
        await db.SaveChangesAsync();
        return c.Id;
    }

    /// <summary>Appends a message ("user" or "assistant") and marks the conversation as updated.</summary>
    public async Task AddMessageAsync(int conversationId, string role, string content)
    {
        await using var db = _factory.CreateDbContext();
        var c = await db.ChatConversations.FindAsync(conversationId);
        // An unknown conversation Id is ignored, so no message is stored without its conversation.
        if (c is null) return;
        var now = DateTime.UtcNow;
        db.ChatMessages.Add(new ChatMessageEntity { ConversationId = conversationId, Role = role, Content = content, CreatedAt = now });
        // UpdatedAt is saved in the same SaveChanges as the new message, so the list order follows
        // the newest message.
        c.UpdatedAt = now;
        await db.SaveChangesAsync();
    }

    /// <summary>The messages of a conversation, oldest first.</summary>
    public async Task<IReadOnlyList<ChatMessageEntity>> GetMessagesAsync(int conversationId)
    {
        await using var db = _factory.CreateDbContext();
        // Id breaks ties between messages with equal CreatedAt, so messages stamped in the same
        // tick still come back in a stable order.
        return await db.ChatMessages
            .Where(m => m.ConversationId == conversationId)
            .OrderBy(m => m.CreatedAt).ThenBy(m => m.Id)
            .ToListAsync();
    }

    /// <summary>The most recently updated conversations first.</summary>
    public async Task<IReadOnlyList<ChatConversationEntity>> GetConversationsAsync(int limit = 50)
    {
        await using var db = _factory.CreateDbContext();
        // Take runs in the query, so only the first limit rows (50 by default) are loaded; Id
        // breaks UpdatedAt ties, highest first.
        return await db.ChatConversations
            .OrderByDescending(c => c.UpdatedAt).ThenByDescending(c => c.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>Deletes a conversation with its messages.</summary>
    public async Task DeleteConversationAsync(int id)
    {
        await using var db = _factory.CreateDbContext();
        var c = await db.ChatConversations.FindAsync(id);
        if (c is null) return;
        db.ChatConversations.Remove(c);
        await db.SaveChangesAsync();
    }
}
