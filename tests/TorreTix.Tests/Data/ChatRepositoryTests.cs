/*
 * Tests the chat repository against the DbTest database: conversations are created by title,
 * messages are added with a role, and listings come back in a defined order. Deleting a
 * conversation must also remove its stored messages, which is checked through a fresh context.
 */
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class ChatRepositoryTests : DbTest
{
    [Fact]
    public async Task Chat_history_keeps_messages_in_order_and_lists_recent_conversations_first()
    {
        var repo = new ChatRepository(this);
        var older = await repo.CreateConversationAsync("Summarize: report");
        var newer = await repo.CreateConversationAsync("Rewrite: intro");
        await repo.AddMessageAsync(older, "user", "Summarize this");
        await repo.AddMessageAsync(older, "assistant", "Here it is");

        var messages = await repo.GetMessagesAsync(older);
        // Messages come back in the order they were added.
        Assert.Equal([("user", "Summarize this"), ("assistant", "Here it is")], messages.Select(m => (m.Role, m.Content)));

        // A new message makes the older conversation the most recent one.
        Assert.Equal([older, newer], (await repo.GetConversationsAsync(limit: 50)).Select(c => c.Id));
        // The limit caps how many conversations are returned.
        Assert.Single(await repo.GetConversationsAsync(limit: 1));
    }

    [Fact]
    public async Task Deleting_a_conversation_deletes_its_messages()
    {
        var repo = new ChatRepository(this);
        var id = await repo.CreateConversationAsync("t");
        await repo.AddMessageAsync(id, "user", "hi");

        await repo.DeleteConversationAsync(id);

        Assert.Empty(await repo.GetConversationsAsync());
        // A fresh context reads the table directly, so no orphaned message can be hidden by the
        // repository.
        using var db = CreateDbContext();
        Assert.Empty(db.ChatMessages);
    }
}
