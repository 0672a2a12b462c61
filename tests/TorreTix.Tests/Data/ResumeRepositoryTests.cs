/*
 * Tests resumes and their saved versions on the DbTest database. Resumes are inserted, updated,
 * duplicated and deleted, and deleting a resume also removes its versions. Versions are stored per
 * resume id with a label, a job description and a match score.
 */
using TorreTix.Core.Models;
using TorreTix.Data.Services;

namespace TorreTix.Tests.Data;

public class ResumeRepositoryTests : DbTest
{
    [Fact]
    public async Task Resumes_are_saved_duplicated_listed_and_deleted_with_their_versions()
    {
        var repo = new ResumeRepository(this);
        var versions = new ResumeVersionRepository(this);

        // Saving a new resume returns it with a generated id.
        var saved = await repo.SaveAsync(new Resume { Name = "Dev", TargetRole = "Engineer", Summary = "Builds things" });
        Assert.True(saved.Id > 0);
        saved.Summary = "Builds towers";
        Assert.Equal(saved.Id, (await repo.SaveAsync(saved)).Id);

        // A duplicate gets its own id and " (Copy)" after the name, and it carries the edited
        // summary.
        var copy = await repo.DuplicateAsync(saved.Id);
        Assert.NotEqual(saved.Id, copy.Id);
        Assert.Equal(("Dev (Copy)", "Builds towers"), (copy.Name, copy.Summary));
        Assert.Equal(2, (await repo.GetAllAsync()).Count);

        await versions.SaveVersionAsync(saved.Id, "{}", "Pre-tailor", "JD", 40);
        // Deleting the original removes its stored versions too, while the copy remains.
        await repo.DeleteAsync(saved.Id);
        Assert.Equal([copy.Id], (await repo.GetAllAsync()).Select(r => r.Id));
        Assert.Empty(await versions.GetVersionsForResumeAsync(saved.Id));
    }

    [Fact]
    public async Task Versions_of_a_resume_are_listed_newest_first()
    {
        var versions = new ResumeVersionRepository(this);
        await versions.SaveVersionAsync(1, "{\"a\":1}", "Pre-tailor", "Job text", 40);
        // Saved after the "Pre-tailor" version, so it is listed first.
        await versions.SaveVersionAsync(1, "{\"a\":2}", "AI tailored", "Job text", 75);
        // A version of another resume, which must not appear in resume 1's list.
        await versions.SaveVersionAsync(2, "{}", "Other", "", 0);

        var list = await versions.GetVersionsForResumeAsync(1);

        Assert.Equal(["AI tailored", "Pre-tailor"], list.Select(v => v.Label));
        Assert.Equal((75, "Job text"), (list[0].MatchScore, list[0].JobDescription));
    }
}
