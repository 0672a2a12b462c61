/*
 * Renders a Resume into three formats: an HTML string, a plain-text string, or a Word document
 * written to a file path. Each public renderer looks up a template by the resume's TemplateId,
 * emits a header made of the full name and a contact line joined by " | ", then walks the
 * template's SectionOrder and hands each section to that format's own switch-based section
 * renderer. A section whose data is empty emits nothing at all, not even its heading.
 * FormatDateRange is shared by all three formats, Escape and EscapeUrl are used only on the HTML
 * path, and the AppendDocx helpers build the paragraphs of the DOCX body.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// The only state is the injected template registry, so separate render calls share nothing and
/// every per-section renderer is static.
/// </summary>
public class ResumeRenderService
{
    /// <summary>
    /// Read on every render call; the registry decides fonts, sizes, accent colour and which
    /// sections appear in what order.
    /// </summary>
    private readonly ResumeTemplateRegistry _templates;

    public ResumeRenderService(ResumeTemplateRegistry templates)
    {
        _templates = templates;
    }

    // ── HTML ──

    public string RenderToHtml(Resume resume)
    {
        // The template supplies the font family, the three font sizes, the accent colour and the
        // section order used below.
        var template = _templates.GetByName(resume.TemplateId);
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"UTF-8\">");
        sb.AppendLine("<style>");
        // Template values go into the CSS as they stand, with "pt" appended to sizes; only resume
        // text is passed through Escape.
        sb.AppendLine($"body {{ font-family: '{template.FontFamily}', sans-serif; font-size: {template.BodyFontSize}pt; color: #333; max-width: 800px; margin: 0 auto; padding: 40px 30px; line-height: 1.5; }}");
        sb.AppendLine($"h1 {{ font-size: {template.NameFontSize}pt; text-align: center; margin: 0 0 4px 0; color: #111; }}");
        sb.AppendLine(".contact { text-align: center; font-size: 9.5pt; color: #555; margin-bottom: 16px; }");
        sb.AppendLine(".contact a { color: #555; text-decoration: none; }");
        sb.AppendLine($"h2 {{ font-size: {template.HeadingFontSize}pt; color: {template.AccentColor}; border-bottom: 1.5px solid {template.AccentColor}; padding-bottom: 3px; margin: 18px 0 8px 0; text-transform: uppercase; letter-spacing: 0.5px; }}");
        sb.AppendLine(".entry { margin-bottom: 12px; }");
        sb.AppendLine(".entry-header { display: flex; justify-content: space-between; align-items: baseline; }");
        sb.AppendLine(".entry-title { font-weight: bold; }");
        sb.AppendLine(".entry-date { font-size: 10pt; color: #666; }");
        sb.AppendLine(".entry-subtitle { font-style: italic; color: #555; }");
        sb.AppendLine("ul { margin: 4px 0 0 0; padding-left: 20px; }");
        sb.AppendLine("li { margin-bottom: 2px; }");
        sb.AppendLine(".skills-list { display: flex; flex-wrap: wrap; gap: 6px; }");
        // Two hex digits are appended to the accent colour, so a six-digit colour such as #336699
        // becomes the eight-digit #33669918, whose alpha 0x18 (24 of 255, about 9%) gives tags a
        // faint tint of the accent.
        sb.AppendLine($".skill-tag {{ background: {template.AccentColor}18; padding: 2px 8px; border-radius: 3px; font-size: 10pt; }}");
        sb.AppendLine("</style></head><body>");

        // Header
        sb.AppendLine($"<h1>{Escape(resume.PersonalInfo.FullName)}</h1>");

        // The contact order is always email, phone, location, LinkedIn, website; null or
        // whitespace-only fields are skipped so no empty " | " gaps appear.
        var contactParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Email))
            contactParts.Add(Escape(resume.PersonalInfo.Email));
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Phone))
            contactParts.Add(Escape(resume.PersonalInfo.Phone));
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Location))
            contactParts.Add(Escape(resume.PersonalInfo.Location));
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.LinkedInUrl))
            contactParts.Add($"<a href=\"{EscapeUrl(resume.PersonalInfo.LinkedInUrl)}\">LinkedIn</a>");
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.WebsiteUrl))
            contactParts.Add($"<a href=\"{EscapeUrl(resume.PersonalInfo.WebsiteUrl)}\">Website</a>");

        // When every contact field is blank the contact div is left out entirely.
        if (contactParts.Count > 0)
            sb.AppendLine($"<div class=\"contact\">{string.Join(" | ", contactParts)}</div>");

        // Body sections
        foreach (var section in template.SectionOrder)
        {
            RenderHtmlSection(sb, resume, section);
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ── Plain Text ──

    public string RenderToPlainText(Resume resume)
    {
        var template = _templates.GetByName(resume.TemplateId);
        var sb = new StringBuilder();

        // The invariant culture keeps uppercasing independent of the machine's current culture.
        sb.AppendLine(resume.PersonalInfo.FullName.ToUpperInvariant());
        sb.AppendLine();

        var contactParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Email))
            contactParts.Add(resume.PersonalInfo.Email);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Phone))
            contactParts.Add(resume.PersonalInfo.Phone);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Location))
            contactParts.Add(resume.PersonalInfo.Location);
        // Plain text has no links, so the raw URLs are listed instead of the "LinkedIn" and
        // "Website" labels used in HTML.
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.LinkedInUrl))
            contactParts.Add(resume.PersonalInfo.LinkedInUrl);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.WebsiteUrl))
            contactParts.Add(resume.PersonalInfo.WebsiteUrl);

        if (contactParts.Count > 0)
        {
            sb.AppendLine(string.Join(" | ", contactParts));
            sb.AppendLine();
        }

        foreach (var section in template.SectionOrder)
        {
            RenderPlainTextSection(sb, resume, section);
        }

        // Each section ends with a blank line; TrimEnd drops the one after the last section along
        // with any other trailing whitespace.
        return sb.ToString().TrimEnd();
    }

    // ── DOCX ──

    public void RenderToDocx(Resume resume, string outputPath)
    {
        var template = _templates.GetByName(resume.TemplateId);

        // The using declaration disposes the document when the method returns, which is when the
        // package is written out and the file closed.
        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        var body = mainPart.Document.Body!;

        // Name header
        var nameParagraph = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
        var nameRun = new Run(new Text(resume.PersonalInfo.FullName));
        // Word font sizes are in half-points, so 14pt becomes "28"; the int cast truncates, so
        // 10.5pt gives 21 but 10.25pt gives 20.
        nameRun.PrependChild(new RunProperties(
            new Bold(),
            new FontSize { Val = ((int)(template.NameFontSize * 2)).ToString() }));
        nameParagraph.Append(nameRun);
        body.Append(nameParagraph);

        // Contact line
        var contactParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Email))
            contactParts.Add(resume.PersonalInfo.Email);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Phone))
            contactParts.Add(resume.PersonalInfo.Phone);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.Location))
            contactParts.Add(resume.PersonalInfo.Location);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.LinkedInUrl))
            contactParts.Add(resume.PersonalInfo.LinkedInUrl);
        if (!string.IsNullOrWhiteSpace(resume.PersonalInfo.WebsiteUrl))
            contactParts.Add(resume.PersonalInfo.WebsiteUrl);

        if (contactParts.Count > 0)
        {
            var contactParagraph = new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
            // FontSize "18" is 9pt in half-points; Preserve keeps the spaces around each " | "
            // separator in the text.
            contactParagraph.Append(new Run(
                new RunProperties(new FontSize { Val = "18" }),
                new Text(string.Join(" | ", contactParts)) { Space = SpaceProcessingModeValues.Preserve }));
            body.Append(contactParagraph);
        }

        // Sections
        foreach (var section in template.SectionOrder)
        {
            // The template is passed through so section headings can use its HeadingFontSize.
            RenderDocxSection(body, resume, section, template);
        }
    }

    // ── HTML Section Rendering ──

    private static void RenderHtmlSection(StringBuilder sb, Resume resume, ResumeSectionType section)
    {
        // There is no default branch, so a section type not handled below contributes nothing.
        switch (section)
        {
            case ResumeSectionType.Summary:
                if (!string.IsNullOrWhiteSpace(resume.Summary))
                {
                    sb.AppendLine("<h2>Summary</h2>");
                    sb.AppendLine($"<p>{Escape(resume.Summary)}</p>");
                }
                break;

            case ResumeSectionType.Experience:
                // An empty experience list suppresses the heading as well as the entries.
                if (resume.WorkExperiences.Count > 0)
                {
                    sb.AppendLine("<h2>Experience</h2>");
                    foreach (var exp in resume.WorkExperiences)
                    {
                        sb.AppendLine("<div class=\"entry\">");
                        // The date range is not escaped because FormatDateRange builds it only
                        // from formatted dates, "Present" and a hyphen.
                        sb.AppendLine($"<div class=\"entry-header\"><span class=\"entry-title\">{Escape(exp.JobTitle)}</span>" +
                                      $"<span class=\"entry-date\">{FormatDateRange(exp.StartDate, exp.EndDate, exp.IsCurrent)}</span></div>");
                        // The " — " separator is added only when Location has text, so a missing
                        // location leaves just the company.
                        sb.AppendLine($"<div class=\"entry-subtitle\">{Escape(exp.Company)}{(string.IsNullOrWhiteSpace(exp.Location) ? "" : " — " + Escape(exp.Location))}</div>");
                        if (exp.BulletPoints.Count > 0)
                        {
                            sb.AppendLine("<ul>");
                            foreach (var bp in exp.BulletPoints)
                                sb.AppendLine($"<li>{Escape(bp)}</li>");
                            sb.AppendLine("</ul>");
                        }
                        sb.AppendLine("</div>");
                    }
                }
                break;

            case ResumeSectionType.Education:
                if (resume.EducationEntries.Count > 0)
                {
                    sb.AppendLine("<h2>Education</h2>");
                    foreach (var edu in resume.EducationEntries)
                    {
                        sb.AppendLine("<div class=\"entry\">");
                        // With Degree "BSc" and FieldOfStudy "Physics" this gives "BSc in
                        // Physics"; a blank field of study leaves just "BSc".
                        var degreeStr = string.IsNullOrWhiteSpace(edu.FieldOfStudy)
                            ? edu.Degree : $"{edu.Degree} in {edu.FieldOfStudy}";
                        // A missing graduation date leaves the date span empty rather than
                        // omitting it, keeping the header layout the same.
                        var dateStr = edu.GraduationDate?.ToString("MMM yyyy", CultureInfo.InvariantCulture) ?? "";
                        sb.AppendLine($"<div class=\"entry-header\"><span class=\"entry-title\">{Escape(degreeStr)}</span>" +
                                      $"<span class=\"entry-date\">{dateStr}</span></div>");
                        sb.AppendLine($"<div class=\"entry-subtitle\">{Escape(edu.Institution)}{(string.IsNullOrWhiteSpace(edu.Location) ? "" : " — " + Escape(edu.Location))}</div>");
                        if (!string.IsNullOrWhiteSpace(edu.GPA))
                            sb.AppendLine($"<div>GPA: {Escape(edu.GPA)}</div>");
                        if (edu.Highlights.Count > 0)
                        {
                            sb.AppendLine("<ul>");
                            foreach (var h in edu.Highlights)
                                sb.AppendLine($"<li>{Escape(h)}</li>");
                            sb.AppendLine("</ul>");
                        }
                        sb.AppendLine("</div>");
                    }
                }
                break;

            case ResumeSectionType.Skills:
                if (resume.Skills.Count > 0)
                {
                    sb.AppendLine("<h2>Skills</h2>");
                    // Skills are grouped by Category and groups are sorted by key with the default
                    // string comparer, so a null category sorts ahead of named ones; null and ""
                    // form separate groups, and inside a group skills keep their input order.
                    var grouped = resume.Skills.GroupBy(s => s.Category).OrderBy(g => g.Key);
                    foreach (var group in grouped)
                    {
                        // Named categories render as a "Category: a, b" line, while uncategorized
                        // skills render as tag chips styled by .skill-tag.
                        if (!string.IsNullOrWhiteSpace(group.Key))
                            sb.AppendLine($"<div><strong>{Escape(group.Key)}:</strong> {string.Join(", ", group.Select(s => Escape(s.Name)))}</div>");
                        else
                            sb.AppendLine($"<div class=\"skills-list\">{string.Join("", group.Select(s => $"<span class=\"skill-tag\">{Escape(s.Name)}</span>"))}</div>");
                    }
                }
                break;

            case ResumeSectionType.Certifications:
                if (resume.Certifications.Count > 0)
                {
                    sb.AppendLine("<h2>Certifications</h2>");
                    foreach (var cert in resume.Certifications)
                    {
                        var dateStr = cert.DateObtained?.ToString("MMM yyyy", CultureInfo.InvariantCulture) ?? "";
                        // The date follows a space after the issuer; with no date the line ends
                        // with that space.
                        sb.AppendLine($"<div class=\"entry\"><span class=\"entry-title\">{Escape(cert.Name)}</span> — {Escape(cert.IssuingOrganization)} {dateStr}</div>");
                    }
                }
                break;

            case ResumeSectionType.Projects:
                if (resume.Projects.Count > 0)
                {
                    sb.AppendLine("<h2>Projects</h2>");
                    foreach (var proj in resume.Projects)
                    {
                        sb.AppendLine("<div class=\"entry\">");
                        sb.AppendLine($"<div class=\"entry-title\">{Escape(proj.Name)}</div>");
                        if (!string.IsNullOrWhiteSpace(proj.Description))
                            sb.AppendLine($"<div>{Escape(proj.Description)}</div>");
                        if (proj.Technologies.Count > 0)
                            sb.AppendLine($"<div class=\"entry-subtitle\">Technologies: {string.Join(", ", proj.Technologies.Select(Escape))}</div>");
                        if (proj.BulletPoints.Count > 0)
                        {
                            sb.AppendLine("<ul>");
                            foreach (var bp in proj.BulletPoints)
                                sb.AppendLine($"<li>{Escape(bp)}</li>");
                            sb.AppendLine("</ul>");
                        }
                        sb.AppendLine("</div>");
                    }
                }
                break;
        }
    }

    // ── Plain Text Section Rendering ──

    private static void RenderPlainTextSection(StringBuilder sb, Resume resume, ResumeSectionType section)
    {
        switch (section)
        {
            case ResumeSectionType.Summary:
                if (!string.IsNullOrWhiteSpace(resume.Summary))
                {
                    sb.AppendLine("SUMMARY");
                    // A fixed 40-dash rule underlines each plain-text heading.
                    sb.AppendLine(new string('-', 40));
                    sb.AppendLine(resume.Summary);
                    sb.AppendLine();
                }
                break;

            case ResumeSectionType.Experience:
                if (resume.WorkExperiences.Count > 0)
                {
                    sb.AppendLine("EXPERIENCE");
                    sb.AppendLine(new string('-', 40));
                    foreach (var exp in resume.WorkExperiences)
                    {
                        // Produces "Title | Company" or "Title | Company | Location" on one line,
                        // with the date range on the next.
                        sb.AppendLine($"{exp.JobTitle} | {exp.Company}{(string.IsNullOrWhiteSpace(exp.Location) ? "" : " | " + exp.Location)}");
                        sb.AppendLine(FormatDateRange(exp.StartDate, exp.EndDate, exp.IsCurrent));
                        foreach (var bp in exp.BulletPoints)
                            sb.AppendLine($"  - {bp}");
                        sb.AppendLine();
                    }
                }
                break;

            case ResumeSectionType.Education:
                if (resume.EducationEntries.Count > 0)
                {
                    sb.AppendLine("EDUCATION");
                    sb.AppendLine(new string('-', 40));
                    foreach (var edu in resume.EducationEntries)
                    {
                        var degreeStr = string.IsNullOrWhiteSpace(edu.FieldOfStudy)
                            ? edu.Degree : $"{edu.Degree} in {edu.FieldOfStudy}";
                        sb.AppendLine($"{degreeStr} | {edu.Institution}");
                        // Unlike HTML, a missing graduation date drops the line entirely instead
                        // of leaving an empty slot.
                        if (edu.GraduationDate.HasValue)
                            sb.AppendLine(edu.GraduationDate.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture));
                        if (!string.IsNullOrWhiteSpace(edu.GPA))
                            sb.AppendLine($"GPA: {edu.GPA}");
                        foreach (var h in edu.Highlights)
                            sb.AppendLine($"  - {h}");
                        sb.AppendLine();
                    }
                }
                break;

            case ResumeSectionType.Skills:
                if (resume.Skills.Count > 0)
                {
                    sb.AppendLine("SKILLS");
                    sb.AppendLine(new string('-', 40));
                    // Same grouping and order as the HTML renderer; uncategorized names are joined
                    // without a label.
                    var grouped = resume.Skills.GroupBy(s => s.Category).OrderBy(g => g.Key);
                    foreach (var group in grouped)
                    {
                        if (!string.IsNullOrWhiteSpace(group.Key))
                            sb.AppendLine($"{group.Key}: {string.Join(", ", group.Select(s => s.Name))}");
                        else
                            sb.AppendLine(string.Join(", ", group.Select(s => s.Name)));
                    }
                    sb.AppendLine();
                }
                break;

            case ResumeSectionType.Certifications:
                if (resume.Certifications.Count > 0)
                {
                    sb.AppendLine("CERTIFICATIONS");
                    sb.AppendLine(new string('-', 40));
                    foreach (var cert in resume.Certifications)
                    {
                        // The date is wrapped in parentheses with a leading space, so an undated
                        // certificate ends right after the issuer.
                        var dateStr = cert.DateObtained.HasValue ? $" ({cert.DateObtained.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture)})" : "";
                        sb.AppendLine($"{cert.Name} — {cert.IssuingOrganization}{dateStr}");
                    }
                    sb.AppendLine();
                }
                break;

            case ResumeSectionType.Projects:
                if (resume.Projects.Count > 0)
                {
                    sb.AppendLine("PROJECTS");
                    sb.AppendLine(new string('-', 40));
                    foreach (var proj in resume.Projects)
                    {
                        sb.AppendLine(proj.Name);
                        if (!string.IsNullOrWhiteSpace(proj.Description))
                            sb.AppendLine($"  {proj.Description}");
                        if (proj.Technologies.Count > 0)
                            sb.AppendLine($"  Technologies: {string.Join(", ", proj.Technologies)}");
                        foreach (var bp in proj.BulletPoints)
                            sb.AppendLine($"  - {bp}");
                        sb.AppendLine();
                    }
                }
                break;
        }
    }

    // ── DOCX Section Rendering ──

    private static void RenderDocxSection(
        Body body, Resume resume, ResumeSectionType section, ResumeTemplate template)
    {
        switch (section)
        {
            case ResumeSectionType.Summary:
                if (!string.IsNullOrWhiteSpace(resume.Summary))
                {
                    // Heading text is uppercase in the literal itself, since DOCX has no
                    // equivalent of the CSS text-transform used for HTML.
                    AppendDocxHeading(body, "SUMMARY", template);
                    body.Append(new Paragraph(
                        new Run(new Text(resume.Summary) { Space = SpaceProcessingModeValues.Preserve })));
                }
                break;

            case ResumeSectionType.Experience:
                if (resume.WorkExperiences.Count > 0)
                {
                    AppendDocxHeading(body, "EXPERIENCE", template);
                    foreach (var exp in resume.WorkExperiences)
                    {
                        // Title and date share one paragraph; AppendDocxEntryHeader leaves out the
                        // separator when the date is blank.
                        AppendDocxEntryHeader(body,
                            exp.JobTitle,
                            FormatDateRange(exp.StartDate, exp.EndDate, exp.IsCurrent));
                        AppendDocxSubtitle(body,
                            $"{exp.Company}{(string.IsNullOrWhiteSpace(exp.Location) ? "" : " — " + exp.Location)}");
                        foreach (var bp in exp.BulletPoints)
                            AppendDocxBullet(body, bp);
                    }
                }
                break;

            case ResumeSectionType.Education:
                if (resume.EducationEntries.Count > 0)
                {
                    AppendDocxHeading(body, "EDUCATION", template);
                    foreach (var edu in resume.EducationEntries)
                    {
                        var degreeStr = string.IsNullOrWhiteSpace(edu.FieldOfStudy)
                            ? edu.Degree : $"{edu.Degree} in {edu.FieldOfStudy}";
                        var dateStr = edu.GraduationDate?.ToString("MMM yyyy", CultureInfo.InvariantCulture) ?? "";
                        AppendDocxEntryHeader(body, degreeStr, dateStr);
                        // Only the institution is shown here; the education location does not
                        // appear in the DOCX output.
                        AppendDocxSubtitle(body, edu.Institution);
                        if (!string.IsNullOrWhiteSpace(edu.GPA))
                            body.Append(new Paragraph(new Run(new Text($"GPA: {edu.GPA}"))));
                        foreach (var h in edu.Highlights)
                            AppendDocxBullet(body, h);
                    }
                }
                break;

            case ResumeSectionType.Skills:
                if (resume.Skills.Count > 0)
                {
                    AppendDocxHeading(body, "SKILLS", template);
                    var grouped = resume.Skills.GroupBy(s => s.Category).OrderBy(g => g.Key);
                    foreach (var group in grouped)
                    {
                        // Uncategorized skills get an empty label, so their names start the
                        // paragraph directly.
                        var label = string.IsNullOrWhiteSpace(group.Key) ? "" : $"{group.Key}: ";
                        body.Append(new Paragraph(
                            new Run(new Text($"{label}{string.Join(", ", group.Select(s => s.Name))}")
                            { Space = SpaceProcessingModeValues.Preserve })));
                    }
                }
                break;

            case ResumeSectionType.Certifications:
                if (resume.Certifications.Count > 0)
                {
                    AppendDocxHeading(body, "CERTIFICATIONS", template);
                    foreach (var cert in resume.Certifications)
                    {
                        var dateStr = cert.DateObtained.HasValue
                            ? $" ({cert.DateObtained.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture)})"
                            : "";
                        body.Append(new Paragraph(
                            new Run(new Text($"{cert.Name} — {cert.IssuingOrganization}{dateStr}")
                            { Space = SpaceProcessingModeValues.Preserve })));
                    }
                }
                break;

            case ResumeSectionType.Projects:
                if (resume.Projects.Count > 0)
                {
                    AppendDocxHeading(body, "PROJECTS", template);
                    foreach (var proj in resume.Projects)
                    {
                        // The project name is a bold paragraph on its own, built the same way as
                        // the bold run in AppendDocxHeading but with no size or spacing.
                        var nameParagraph = new Paragraph();
                        var nameRun = new Run(new Text(proj.Name));
                        nameRun.PrependChild(new RunProperties(new Bold()));
                        nameParagraph.Append(nameRun);
                        body.Append(nameParagraph);
                        if (!string.IsNullOrWhiteSpace(proj.Description))
                            body.Append(new Paragraph(new Run(new Text(proj.Description))));
                        if (proj.Technologies.Count > 0)
                            body.Append(new Paragraph(
                                new Run(new Text($"Technologies: {string.Join(", ", proj.Technologies)}")
                                { Space = SpaceProcessingModeValues.Preserve })));
                        foreach (var bp in proj.BulletPoints)
                            AppendDocxBullet(body, bp);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Spacing values are in twentieths of a point: 240 gives 12pt above the heading and 60 gives
    /// 3pt below it, separating sections.
    /// </summary>
    private static void AppendDocxHeading(Body body, string text, ResumeTemplate template)
    {
        var paragraph = new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { Before = "240", After = "60" }));
        var run = new Run(new Text(text));
        run.PrependChild(new RunProperties(
            new Bold(),
            new FontSize { Val = ((int)(template.HeadingFontSize * 2)).ToString() }));
        paragraph.Append(run);
        body.Append(paragraph);
    }

    /// <summary>
    /// The title is a bold run; a non-blank date follows in a plain run as "  |  date", with
    /// Preserve keeping the double spaces.
    /// </summary>
    private static void AppendDocxEntryHeader(Body body, string title, string date)
    {
        var paragraph = new Paragraph();
        var run = new Run(new Text(title) { Space = SpaceProcessingModeValues.Preserve });
        run.PrependChild(new RunProperties(new Bold()));
        paragraph.Append(run);
        if (!string.IsNullOrWhiteSpace(date))
        {
            paragraph.Append(new Run(new Text($"  |  {date}")
            { Space = SpaceProcessingModeValues.Preserve }));
        }
        body.Append(paragraph);
    }

    private static void AppendDocxSubtitle(Body body, string text)
    {
        // Blank text is dropped so no empty italic paragraph is appended.
        if (string.IsNullOrWhiteSpace(text)) return;
        var paragraph = new Paragraph();
        var run = new Run(new Text(text));
        run.PrependChild(new RunProperties(new Italic()));
        paragraph.Append(run);
        body.Append(paragraph);
    }

    private static void AppendDocxBullet(Body body, string text)
    {
        // Indentation is in twentieths of a point, so 720 is 36pt (half an inch); the bullet is a
        // literal "• " character, not a Word numbering list.
        var paragraph = new Paragraph(
            new ParagraphProperties(new Indentation { Left = "720" }));
        paragraph.Append(new Run(new Text($"• {text}")
        { Space = SpaceProcessingModeValues.Preserve }));
        body.Append(paragraph);
    }

    // ── Helpers ──

    public static string FormatDateRange(DateTime start, DateTime? end, bool isCurrent)
    {
        var startStr = start.ToString("MMM yyyy", CultureInfo.InvariantCulture);
        var endStr = isCurrent
            ? "Present"
            : end?.ToString("MMM yyyy", CultureInfo.InvariantCulture) ?? "";
        return string.IsNullOrEmpty(endStr) ? startStr : $"{startStr} - {endStr}";
    }

    private static string Escape(string text)
    {
        // WebUtility.HtmlEncode encodes <, >, & and quote characters, so the result is usable both
        // as element text and inside a double-quoted attribute.
        return WebUtility.HtmlEncode(text);
    }

    private static string EscapeUrl(string url)
    {
        // Only web and mail links: any other scheme (javascript:, data:, ...), even one broken up by
        // whitespace or control characters that a browser drops, becomes "#"
        var scheme = Regex.Match(string.Concat(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c))),
            @"^([a-zA-Z][a-zA-Z0-9+.\-]*):");
        // The scheme is lowercased before the check, so "HTTPS:" and "MailTo:" pass; a URL with no
        // scheme, such as a relative path, fails the match and is kept.
        if (scheme.Success && scheme.Groups[1].Value.ToLowerInvariant() is not ("http" or "https" or "mailto"))
            return "#";
        // The stripped copy is used only to find the scheme; the original URL is what gets
        // HTML-encoded, which also escapes any quote that could end the href attribute.
        return WebUtility.HtmlEncode(url);
    }
}
