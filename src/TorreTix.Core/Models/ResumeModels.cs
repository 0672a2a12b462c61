/*
 * Data model for resumes. A Resume holds personal details, a summary and lists of jobs, education,
 * skills, certifications and projects, and ResumeTemplate gives the fonts, accent color and
 * section order to render with. KeywordMatch and KeywordAnalysisResult carry keyword checks with a
 * match percentage and suggestions. All are plain property bags with no validation.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

/// <summary>
/// Every list and PersonalInfo start as empty instances, so a new resume can be read without null
/// checks unless a caller assigns null.
/// </summary>
public class Resume
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string TargetRole { get; set; } = string.Empty;

    /// <summary>Name of the <see cref="ResumeTemplate"/> the resume is rendered with.</summary>
    public string TemplateId { get; set; } = string.Empty;

    public PersonalInfo PersonalInfo { get; set; } = new();

    public string Summary { get; set; } = string.Empty;

    public List<WorkExperience> WorkExperiences { get; set; } = [];

    public List<Education> EducationEntries { get; set; } = [];

    public List<Skill> Skills { get; set; } = [];

    public List<Certification> Certifications { get; set; } = [];

    public List<Project> Projects { get; set; } = [];
}

public class PersonalInfo
{
    public string FullName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    public string LinkedInUrl { get; set; } = string.Empty;

    public string WebsiteUrl { get; set; } = string.Empty;
}

public class WorkExperience
{
    public string JobTitle { get; set; } = string.Empty;

    public string Company { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// EndDate and IsCurrent are separate values; nothing here ties one to the other.
    /// </summary>
    public DateTime StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public bool IsCurrent { get; set; }

    public List<string> BulletPoints { get; set; } = [];
}

public class Education
{
    public string Degree { get; set; } = string.Empty;

    public string FieldOfStudy { get; set; } = string.Empty;

    public string Institution { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// Kept as free text, so any format the user types is stored unchanged.
    /// </summary>
    public string GPA { get; set; } = string.Empty;

    public DateTime? GraduationDate { get; set; }

    public List<string> Highlights { get; set; } = [];
}

public class Skill
{
    public string Name { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;
}

public class Certification
{
    public string Name { get; set; } = string.Empty;

    public string IssuingOrganization { get; set; } = string.Empty;

    public DateTime? DateObtained { get; set; }
}

public class Project
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Technologies and BulletPoints are separate lists of plain strings, both empty at start.
    /// </summary>
    public List<string> Technologies { get; set; } = [];

    public List<string> BulletPoints { get; set; } = [];
}

/// <summary>Layout settings of a resume template.</summary>
public class ResumeTemplate
{
    /// <summary>
    /// An enum value, while Resume.TemplateId is a string naming the template.
    /// </summary>
    public ResumeTemplateId Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string FontFamily { get; init; } = string.Empty;

    /// <summary>
    /// The font sizes have no initializer and are 0 unless set.
    /// </summary>
    public float BodyFontSize { get; init; }

    public float NameFontSize { get; init; }

    public float HeadingFontSize { get; init; }

    /// <summary>Accent color as "#RRGGBB".</summary>
    public string AccentColor { get; init; } = "#000000";

    /// <summary>
    /// The section sequence; empty by default.
    /// </summary>
    public IReadOnlyList<ResumeSectionType> SectionOrder { get; init; } = [];
}

public class KeywordMatch
{
    public string Keyword { get; init; } = string.Empty;

    public bool IsPresent { get; init; }

    /// <summary>1 (nice to have) to 3 (required).</summary>
    public int Importance { get; init; }

    public string Category { get; init; } = string.Empty;
}

public class KeywordAnalysisResult
{
    /// <summary>
    /// A plain double with no range enforced; Keywords and Suggestions default to empty lists.
    /// </summary>
    public double MatchPercentage { get; init; }

    public IReadOnlyList<KeywordMatch> Keywords { get; init; } = [];

    public IReadOnlyList<string> Suggestions { get; init; } = [];
}
