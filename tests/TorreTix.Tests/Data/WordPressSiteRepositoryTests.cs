using TorreTix.Core.Models;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class WordPressSiteRepositoryTests : DbTest
{
    [Fact]
    public async Task Sites_keep_their_application_password_and_get_their_id()
    {
        var repo = new WordPressSiteRepository(this);
        var site = new WordPressSite { Name = "Blog", SiteUrl = "http://127.0.0.1:9", Username = "me", ApplicationPassword = "abcd efgh", IsConnected = true };

        await repo.SaveAsync(site);

        Assert.True(site.Id > 0);
        var loaded = (await repo.GetAllAsync()).Single();
        // The password reads back as plain text.
        Assert.Equal(("Blog", "abcd efgh", true), (loaded.Name, loaded.ApplicationPassword, loaded.IsConnected));
        // The encrypted form is checked only on Windows; elsewhere the stored value is not
        // asserted.
        if (OperatingSystem.IsWindows())
        {
            using var db = CreateDbContext();
            Assert.StartsWith("secret::", db.WordPressSites.Single().ApplicationPassword);
        }

        await repo.DeleteAsync(site.Id);
        Assert.Empty(await repo.GetAllAsync());
    }
}
