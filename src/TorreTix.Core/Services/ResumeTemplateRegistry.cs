/*
 * Holds a fixed set of six resume templates in one static list and answers lookups against it. Two
 * dictionaries, built once from that list, index the same template objects by ID and by
 * case-insensitive name. Both lookups fall back to the first list entry, Classic, when nothing
 * matches. Callers get the shared instances held in the list, not new ones.
 */
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// Provides built-in resume templates and lookup by ID or name.
/// </summary>
public class ResumeTemplateRegistry
{
    /// <summary>
    /// Static field initializers run in textual order, so this list must stay declared above ById
    /// and ByName, which read it. Its first entry is also the fallback for both lookups, so
    /// reordering the list changes what unknown IDs and names resolve to.
    /// </summary>
    private static readonly IReadOnlyList<ResumeTemplate> Templates =
    [
        new()
        {
            // Each template lists the same six section types, each in its own order. The templates
            // differ only in where Skills, Projects and Certifications fall; for example, Tech
            // Focused puts Skills second.
            Id = ResumeTemplateId.Classic,
            Name = "Classic",
            Description = "Traditional format — clean and conservative, ideal for legal, finance, and academia",
            FontFamily = "Times New Roman",
            BodyFontSize = 11,
            NameFontSize = 20,
            HeadingFontSize = 13,
            AccentColor = "#000000",
            SectionOrder =
            [
                ResumeSectionType.Summary,
                ResumeSectionType.Experience,
                ResumeSectionType.Education,
                ResumeSectionType.Skills,
                ResumeSectionType.Certifications,
                ResumeSectionType.Projects,
            ],
        },
        new()
        {
            Id = ResumeTemplateId.Modern,
            Name = "Modern",
            Description = "Clean sans-serif design with subtle accent color",
            FontFamily = "Calibri",
            BodyFontSize = 11,
            NameFontSize = 22,
            HeadingFontSize = 13,
            AccentColor = "#2563EB",
            SectionOrder =
            [
                ResumeSectionType.Summary,
                ResumeSectionType.Experience,
                ResumeSectionType.Education,
                ResumeSectionType.Skills,
                ResumeSectionType.Certifications,
                ResumeSectionType.Projects,
            ],
        },
        new()
        {
            Id = ResumeTemplateId.Minimal,
            Name = "Minimal",
            Description = "Maximum whitespace, ultra-clean layout for creative professionals",
            FontFamily = "Arial",
            BodyFontSize = 10.5f,
            NameFontSize = 18,
            HeadingFontSize = 12,
            AccentColor = "#666666",
            SectionOrder =
            [
                ResumeSectionType.Summary,
                ResumeSectionType.Experience,
                ResumeSectionType.Education,
                ResumeSectionType.Skills,
                ResumeSectionType.Projects,
                ResumeSectionType.Certifications,
            ],
        },
        new()
        {
            Id = ResumeTemplateId.Professional,
            Name = "Professional",
            Description = "Corporate-friendly with bold section headers",
            FontFamily = "Calibri",
            BodyFontSize = 11,
            NameFontSize = 20,
            HeadingFontSize = 14,
            AccentColor = "#1F2937",
            SectionOrder =
            [
                ResumeSectionType.Summary,
                ResumeSectionType.Experience,
                ResumeSectionType.Education,
                ResumeSectionType.Skills,
                ResumeSectionType.Certifications,
                ResumeSectionType.Projects,
            ],
        },
        new()
        {
            Id = ResumeTemplateId.TechFocused,
            Name = "Tech Focused",
            Description = "Skills-first layout optimized for software engineering and IT roles",
            FontFamily = "Calibri",
            BodyFontSize = 11,
            NameFontSize = 20,
            HeadingFontSize = 13,
            AccentColor = "#059669",
            SectionOrder =
            [
                ResumeSectionType.Summary,
                ResumeSectionType.Skills,
                ResumeSectionType.Experience,
                ResumeSectionType.Projects,
                ResumeSectionType.Education,
                ResumeSectionType.Certifications,
            ],
        },
        new()
        {
            Id = ResumeTemplateId.Executive,
            Name = "Executive",
            Description = "Summary-heavy format for senior and leadership positions",
            FontFamily = "Georgia",
            BodyFontSize = 11,
            NameFontSize = 22,
            HeadingFontSize = 14,
            AccentColor = "#7C3AED",
            SectionOrder =
            [
                ResumeSectionType.Summary,
                ResumeSectionType.Experience,
                ResumeSectionType.Education,
                ResumeSectionType.Certifications,
                ResumeSectionType.Skills,
                ResumeSectionType.Projects,
            ],
        },
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key. Two templates sharing an Id would make type
    /// initialization fail on first use of the class, and every later access would rethrow that
    /// failure.
    /// </summary>
    private static readonly Dictionary<ResumeTemplateId, ResumeTemplate> ById =
        Templates.ToDictionary(t => t.Id);

    /// <summary>
    /// Names are keyed case-insensitively, so "tech focused" finds Tech Focused, and two names
    /// differing only in case would collide as above. A null name passed to GetByName makes
    /// TryGetValue throw ArgumentNullException rather than fall back to Classic.
    /// </summary>
    private static readonly Dictionary<string, ResumeTemplate> ByName =
        Templates.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets all available templates.</summary>
    public IReadOnlyList<ResumeTemplate> GetAll() => Templates;

    /// <summary>Gets a template by its ID, or returns the Classic template if not found.</summary>
    public ResumeTemplate GetById(ResumeTemplateId id) =>
        ById.TryGetValue(id, out var template) ? template : Templates[0];

    /// <summary>Gets a template by name (case-insensitive), or returns the Classic template if not found.</summary>
    public ResumeTemplate GetByName(string name) =>
        ByName.TryGetValue(name, out var template) ? template : Templates[0];
}
