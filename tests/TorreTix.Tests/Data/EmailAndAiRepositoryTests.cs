/*
 * Tests repositories for email campaigns, send logs, AI personas and custom document templates on
 * the DbTest database. The send-log test first runs a real campaign send through the email
 * service, then stores the per-recipient results that send returns.
 */
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class EmailAndAiRepositoryTests : DbTest
{
    [Fact]
    public async Task Email_campaigns_are_inserted_updated_and_deleted()
    {
        var repo = new EmailCampaignRepository(this);
        var campaign = new EmailCampaign { Name = "Launch", SubjectLine = "{Hi|Hello}", TemplateType = EmailTemplateType.ColdOutreach };

        // An insert returns the new id and also writes it into the campaign object.
        var id = await repo.SaveAsync(campaign);
        Assert.Equal(id, campaign.Id);
        campaign.DeliverabilityScore = 80;
        // Saving again updates the row and returns the same id.
        Assert.Equal(id, await repo.SaveAsync(campaign));

        var loaded = (await repo.GetAllAsync()).Single();
        Assert.Equal((80, EmailTemplateType.ColdOutreach), (loaded.DeliverabilityScore, loaded.TemplateType));
        // Saving with an id that has no row stores nothing and returns 0.
        Assert.Equal(0, await repo.SaveAsync(new EmailCampaign { Id = 999 }));
        await repo.DeleteAsync(id);
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task Send_logs_record_each_result_of_a_campaign_send_with_its_subject()
    {
        // The SMTP plugin without a host refuses every message, through the same path as a real send.
        var report = await new EmailSendingService().SendCampaignAsync(new SmtpEmailSenderPlugin(),
            "me@example.com", "Me", "Launch news", "<p>Hi</p>",
            [new EmailRecipient { Email = "a@example.com" }, new EmailRecipient { Email = "b@example.com" }], 0);
        var repo = new EmailSendLogRepository(this);

        // Logs are stored under campaign id 3 together with the subject that was sent.
        await repo.LogBatchAsync(3, report.Results);

        var logs = await repo.GetByCampaignAsync(3);
        Assert.Equal(["a@example.com", "b@example.com"], logs.Select(l => l.RecipientEmail).Order());
        Assert.All(logs, l => Assert.Equal(("Launch news", "SMTP host not configured"), (l.Subject, l.ErrorMessage)));
        // Both sends failed, so the sent count is 0.
        Assert.Equal(0, await repo.GetSentCountAsync(3));
        await repo.DeleteByCampaignAsync(3);
        Assert.Empty(await repo.GetByCampaignAsync(3));
    }

    [Fact]
    public async Task Built_in_personas_are_seeded_at_start_once_and_cannot_be_deleted()
    {
        var repo = new LlmPersonaRepository(this);
        var all = await repo.GetAllAsync();
        // The six built-in personas are already present before the repository seeds anything.
        Assert.Equal(6, all.Count);
        // Seeding a second time adds no duplicates.
        await repo.SeedBuiltInsAsync();

        var id = await repo.SaveAsync(new LlmPersonaEntity { Name = "Poet", SystemPrompt = "Rhyme." });
        // Deleting a built-in persona leaves it in place. Deleting the custom persona removes it,
        // so the count returns to 6.
        await repo.DeleteAsync(all.First(p => p.Name == "Editor").Id);
        await repo.DeleteAsync(id);
        Assert.Equal(6, (await repo.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Custom_document_templates_are_saved_listed_and_deleted()
    {
        var repo = new DocumentTemplateRepository(this);
        var id = await repo.SaveAsync(new DocumentTemplateEntity { Name = "Memo", Content = "# Memo", Category = "Custom", DocumentType = "Markdown" });

        // Saving with an existing id updates that template rather than adding one.
        await repo.SaveAsync(new DocumentTemplateEntity { Id = id, Name = "Memo v2", Content = "# Memo" });
        Assert.Equal("Memo v2", (await repo.GetAllCustomAsync()).Single().Name);
        Assert.Equal(1, await repo.GetCustomCountAsync());
        await repo.DeleteAsync(id);
        Assert.Null(await repo.GetByIdAsync(id));
    }
}
