/*
 * Renders a Resume into a Letter-size PDF with QuestPDF, either written to a file or returned as
 * bytes. Both entry points build the same document through CreateDocument: a centered name and
 * contact line, then one block per section in the order the template's SectionOrder lists them,
 * with each block left out when its data is empty. The template is looked up by the resume's
 * TemplateId and supplies the body, name and heading font sizes. File export first requires the
 * target path to resolve under Documents, Desktop or a TorreTix folder in application data, and
 * throws InvalidOperationException otherwise.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;
using TorreTix.Core.Models;
using TorreTix.Core.Enums;

namespace TorreTix.Core.Services;

public class ResumePdfExportService
{
    private readonly ResumeTemplateRegistry _templates;

    /// <summary>
    /// The license is set once in the static constructor, which runs before any instance can build
    /// or generate a document.
    /// </summary>
    static ResumePdfExportService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public ResumePdfExportService(ResumeTemplateRegistry templates)
    {
        _templates = templates;
    }

    public void ExportToPdf(Resume resume, string outputPath)
    {
        // The path is checked before the document is built, so a refused path costs no rendering
        // work.
        ValidateOutputPath(outputPath);
        var document = CreateDocument(resume);
        document.GeneratePdf(outputPath);
    }

    private static void ValidateOutputPath(string outputPath)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new InvalidOperationException("Output path is required.");

        // GetFullPath resolves relative paths against the current directory and collapses ".."
        // segments. A path such as Documents\..\Other\cv.pdf is therefore compared as Other\cv.pdf
        // and is rejected.
        string fullPath = Path.GetFullPath(outputPath);
        string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix");

        // GetFolderPath can return an empty string for a folder the platform does not define. Such
        // roots are dropped because Path.GetFullPath throws on an empty string.
        var allowedRoots = new[] { myDocuments, desktop, appData }
            .Where(r => !string.IsNullOrEmpty(r))
            .Select(r => Path.GetFullPath(r))
            .ToArray();

        foreach (var root in allowedRoots)
        {
            if (IsUnder(fullPath, root))
                return;
        }

        // This point is reached only when no allowed root contains the path.
        throw new InvalidOperationException(
            $"Resume PDF export is restricted to Documents, Desktop, or %AppData%\\TorreTix. Refusing to write to: {fullPath}");
    }

    /// <summary>
    /// A separator is appended to the root, so root "C:\Docs" matches "C:\Docs\cv.pdf" but not
    /// "C:\DocsOld\cv.pdf". A candidate equal to the root itself never matches. The comparison is
    /// ordinal and ignores case.
    /// </summary>
    private static bool IsUnder(string candidate, string root)
    {
        string normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This variant performs no output-path check, because nothing is written to disk here.
    /// </summary>
    public byte[] ExportToPdfBytes(Resume resume)
    {
        var document = CreateDocument(resume);
        return document.GeneratePdf();
    }

    private Document CreateDocument(Resume resume)
    {
        var template = _templates.GetByName(resume.TemplateId);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.MarginHorizontal(0.75f, Unit.Inch);
                page.MarginVertical(0.5f, Unit.Inch);
                // The template's body size applies to all text unless a later call sets its own
                // size, as the contact line does with 9.
                page.DefaultTextStyle(x => x.FontSize(template.BodyFontSize));

                page.Content().Column(col =>
                {
                    // Two points of spacing go between every item, including the empty padding
                    // items added below.
                    col.Spacing(2);

                    // Header
                    col.Item().AlignCenter().Text(resume.PersonalInfo.FullName)
                        .Bold()
                        .FontSize(template.NameFontSize);

                    var contactLine = BuildContactLine(resume.PersonalInfo);
                    if (!string.IsNullOrWhiteSpace(contactLine))
                    {
                        col.Item().AlignCenter().Text(contactLine).FontSize(9);
                    }

                    // This empty item only adds vertical padding as a gap before the first
                    // section.
                    col.Item().PaddingVertical(4);

                    // Sections
                    foreach (var section in template.SectionOrder)
                    {
                        RenderSection(col, resume, section, template);
                    }
                });
            });
        });
    }

    private void RenderSection(ColumnDescriptor col, Resume resume, ResumeSectionType section, ResumeTemplate template)
    {
        switch (section)
        {
            case ResumeSectionType.Summary:
                if (!string.IsNullOrWhiteSpace(resume.Summary))
                {
                    RenderHeading(col, "SUMMARY", template);
                    col.Item().Text(resume.Summary);
                    // An empty padded item separates this block from the next section.
                    col.Item().PaddingBottom(4);
                }
                break;

            case ResumeSectionType.Experience:
                if (resume.WorkExperiences.Count > 0)
                {
                    RenderHeading(col, "EXPERIENCE", template);
                    foreach (var exp in resume.WorkExperiences)
                    {
                        // Each row has a flexible left cell for the title and a fixed 120-point
                        // right cell for the date range, aligned to the right.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(1).Text(text =>
                            {
                                text.Span(exp.JobTitle).Bold();
                                text.Span(" | " + exp.Company);
                                if (!string.IsNullOrWhiteSpace(exp.Location))
                                    text.Span(" — " + exp.Location);
                            });
                            row.ConstantItem(120).AlignRight().Text(
                                ResumeRenderService.FormatDateRange(exp.StartDate, exp.EndDate, exp.IsCurrent))
                                .FontSize(9.5f);
                        });
                        foreach (var bullet in exp.BulletPoints)
                        {
                            col.Item().PaddingLeft(15).Text("• " + bullet);
                        }
                        col.Item().PaddingBottom(4);
                    }
                }
                break;

            case ResumeSectionType.Education:
                if (resume.EducationEntries.Count > 0)
                {
                    RenderHeading(col, "EDUCATION", template);
                    foreach (var edu in resume.EducationEntries)
                    {
                        // Degree "BSc" with FieldOfStudy "Physics" gives "BSc in Physics". A blank
                        // field leaves the degree alone.
                        var degreeField = string.IsNullOrWhiteSpace(edu.FieldOfStudy)
                            ? edu.Degree
                            : edu.Degree + " in " + edu.FieldOfStudy;

                        // Invariant culture keeps English month abbreviations whatever the machine
                        // culture is, for example "Jun 2021".
                        string dateStr = edu.GraduationDate.HasValue
                            ? edu.GraduationDate.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture)
                            : "";

                        col.Item().Row(row =>
                        {
                            row.RelativeItem(1).Text(text =>
                            {
                                text.Span(degreeField).Bold();
                                text.Span(" | " + edu.Institution);
                            });
                            // The date cell is added only when a date exists, so otherwise the
                            // text cell takes the full width.
                            if (!string.IsNullOrEmpty(dateStr))
                                row.ConstantItem(120).AlignRight().Text(dateStr).FontSize(9.5f);
                        });
                        if (!string.IsNullOrWhiteSpace(edu.GPA))
                            col.Item().PaddingLeft(15).Text("GPA: " + edu.GPA);
                        foreach (var h in edu.Highlights)
                            col.Item().PaddingLeft(15).Text("• " + h);
                        col.Item().PaddingBottom(4);
                    }
                }
                break;

            case ResumeSectionType.Skills:
                if (resume.Skills.Count > 0)
                {
                    RenderHeading(col, "SKILLS", template);
                    // Groups are ordered by category with the default string comparer, and skills
                    // inside a group keep their input order. Category "Languages" with C# and SQL
                    // prints "Languages: C#, SQL".
                    var grouped = resume.Skills.GroupBy(s => s.Category).OrderBy(g => g.Key);
                    foreach (var group in grouped)
                    {
                        // A blank category prints its skills with no prefix. Null, empty and
                        // whitespace keys still form separate groups.
                        var prefix = string.IsNullOrWhiteSpace(group.Key) ? "" : group.Key + ": ";
                        col.Item().Text(prefix + string.Join(", ", group.Select(s => s.Name)));
                    }
                    col.Item().PaddingBottom(4);
                }
                break;

            case ResumeSectionType.Certifications:
                if (resume.Certifications.Count > 0)
                {
                    RenderHeading(col, "CERTIFICATIONS", template);
                    foreach (var cert in resume.Certifications)
                    {
                        // With a date this prints "Name — Org (Mar 2020)". Without a date it
                        // prints "Name — Org".
                        var datePart = cert.DateObtained.HasValue
                            ? " (" + cert.DateObtained.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture) + ")"
                            : "";
                        col.Item().Text(cert.Name + " — " + cert.IssuingOrganization + datePart);
                    }
                    col.Item().PaddingBottom(4);
                }
                break;

            case ResumeSectionType.Projects:
                if (resume.Projects.Count > 0)
                {
                    RenderHeading(col, "PROJECTS", template);
                    foreach (var proj in resume.Projects)
                    {
                        col.Item().Text(text =>
                        {
                            text.Span(proj.Name).Bold();
                            if (!string.IsNullOrWhiteSpace(proj.Description))
                                text.Span(" — " + proj.Description);
                        });
                        // The technologies line is skipped when the list is empty.
                        if (proj.Technologies.Count > 0)
                            col.Item().PaddingLeft(15).Text("Technologies: " + string.Join(", ", proj.Technologies)).FontSize(9.5f);
                        foreach (var bullet in proj.BulletPoints)
                            col.Item().PaddingLeft(15).Text("• " + bullet);
                        col.Item().PaddingBottom(4);
                    }
                }
                break;
        }
    }

    private static void RenderHeading(ColumnDescriptor col, string text, ResumeTemplate template)
    {
        // The heading text sits above a one-point medium grey rule, with slight letter spacing.
        col.Item().PaddingTop(6)
            .BorderBottom(1).BorderColor(Colors.Grey.Medium)
            .PaddingBottom(2)
            .Text(text)
            .Bold()
            .FontSize(template.HeadingFontSize)
            .LetterSpacing(0.05f);
        // This extra empty item adds room between the rule and the section content.
        col.Item().PaddingBottom(3);
    }

    /// <summary>
    /// Joins the non-blank contact fields in a fixed order with " | ". When every field is blank it
    /// returns an empty string, and CreateDocument then omits the line.
    /// </summary>
    private static string BuildContactLine(PersonalInfo info)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Email)) parts.Add(info.Email);
        if (!string.IsNullOrWhiteSpace(info.Phone)) parts.Add(info.Phone);
        if (!string.IsNullOrWhiteSpace(info.Location)) parts.Add(info.Location);
        if (!string.IsNullOrWhiteSpace(info.LinkedInUrl)) parts.Add(info.LinkedInUrl);
        if (!string.IsNullOrWhiteSpace(info.WebsiteUrl)) parts.Add(info.WebsiteUrl);
        return string.Join(" | ", parts);
    }
}
