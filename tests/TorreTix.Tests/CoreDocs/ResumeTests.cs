/*
 * Checks resume output built from a shared ResumeTemplateRegistry: HTML and plain text rendering,
 * template lookup, DOCX, text and PDF export, plus the job description keyword analyzer. Sample
 * builds one resume whose name contains angle brackets and whose LinkedIn link uses a javascript:
 * scheme, so escaping and link filtering show up in the output. Template choice changes section
 * order, which the plain-text test compares across two templates. The PDF test runs inside a
 * TempAppData home and expects export to be refused outside its TorreTix folder, and the class
 * joins the AppDataFolder collection.
 */
using DocumentFormat.OpenXml.Packaging;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Tests.Data;
using UglyToad.PdfPig;

namespace TorreTix.Tests.CoreDocs;

[Collection(nameof(AppDataFolder))]
public class ResumeTests
{
    /// <summary>
    /// One registry is shared by both services and by the registry test, which compares instances
    /// with Assert.Same.
    /// </summary>
    private static readonly ResumeTemplateRegistry Templates = new();
    private readonly ResumeRenderService _render = new(Templates);
    private readonly ResumePdfExportService _pdf = new(Templates);

    private static Resume Sample(string template = "Classic") => new()
    {
        TemplateId = template,
        PersonalInfo = new PersonalInfo
        {
            FullName = "Ada <Lovelace>", Email = "ada@example.com", Phone = "555-0100",
            LinkedInUrl = "javascript:alert(1)", WebsiteUrl = "https://ada.example"
        },
        Summary = "Engineer who builds analytical engines.",
        WorkExperiences =
        [
            new() { JobTitle = "Lead Engineer", Company = "Engines Ltd", StartDate = new DateTime(2020, 1, 1), IsCurrent = true,
                    BulletPoints = ["Shipped the difference engine"] }
        ],
        EducationEntries = [new() { Degree = "BSc", FieldOfStudy = "Mathematics", Institution = "London University", GraduationDate = new DateTime(2015, 6, 1),
                                    Highlights = ["First-class honours"] }],
        Skills = [new() { Name = "Python", Category = "Languages" }, new() { Name = "Rust", Category = "Languages" }]
    };

    [Fact]
    public void Html_preview_shows_every_filled_section_escaped_and_blocks_script_links()
    {
        var html = _render.RenderToHtml(Sample());

        Assert.Contains("<h1>Ada &lt;Lovelace&gt;</h1>", html);
        // Unsafe link schemes render as href="#", while the https website link is kept.
        Assert.Contains("ada@example.com | 555-0100 | <a href=\"#\">LinkedIn</a> | <a href=\"https://ada.example\">Website</a>", html);
        // A current job prints "Present" as its end date, with the start as "Jan 2020".
        Assert.Contains("<span class=\"entry-date\">Jan 2020 - Present</span>", html);
        Assert.Contains("BSc in Mathematics", html);
        Assert.Contains("<strong>Languages:</strong> Python, Rust", html);
        // Sections with no entries, such as Projects here, produce no heading.
        Assert.DoesNotContain("<h2>Projects</h2>", html);

        var links = Sample();
        // A line break inside the scheme and a vbscript: scheme are filtered too.
        links.PersonalInfo.LinkedInUrl = "java\nscript:alert(1)";
        links.PersonalInfo.WebsiteUrl = "vbscript:msgbox(1)";
        Assert.Contains("<a href=\"#\">LinkedIn</a> | <a href=\"#\">Website</a>", _render.RenderToHtml(links));
    }

    [Fact]
    public void Plain_text_follows_the_template_section_order()
    {
        var classic = _render.RenderToPlainText(Sample());
        // With "tech focused" as the TemplateId, SKILLS comes before EXPERIENCE, while Classic
        // puts it after.
        var tech = _render.RenderToPlainText(Sample("tech focused"));

        // Plain text upper-cases the name, leaves the brackets unescaped and prints links as
        // written, including the javascript: one.
        Assert.StartsWith("ADA <LOVELACE>\n\nada@example.com | 555-0100 | javascript:alert(1) | https://ada.example".ReplaceLineEndings(), classic);
        Assert.True(classic.IndexOf("EXPERIENCE") < classic.IndexOf("SKILLS"));
        Assert.True(tech.IndexOf("SKILLS") < tech.IndexOf("EXPERIENCE"));
        Assert.Contains("  - Shipped the difference engine", classic);
    }

    [Fact]
    public void Template_registry_holds_six_templates_and_falls_back_to_classic()
    {
        var all = Templates.GetAll();

        Assert.Equal(6, all.Select(t => t.Name).Distinct().Count());
        Assert.All(all, t => Assert.Same(t, Templates.GetById(t.Id)));
        Assert.Equal("Executive", Templates.GetByName("EXECUTIVE").Name);
        // Name lookup ignores case, and an unknown name gives Classic.
        Assert.Equal("Classic", Templates.GetByName("No such template").Name);
        // Every template orders six distinct sections.
        Assert.All(all, t => Assert.Equal(6, t.SectionOrder.Distinct().Count()));
    }

    [Fact]
    public void Docx_and_text_export_write_the_resume()
    {
        var export = new ResumeExportService(_render, _pdf);
        // GetTempFileName creates the files up front; the finally block deletes them whether or
        // not the asserts pass.
        var docx = Path.GetTempFileName();
        var txt = Path.GetTempFileName();
        try
        {
            export.Export(Sample(), ResumeExportFormat.Docx, docx);
            export.Export(Sample(), ResumeExportFormat.PlainText, txt);

            using var doc = WordprocessingDocument.Open(docx, false);
            var text = doc.MainDocumentPart!.Document.Body!.InnerText;
            // Body InnerText joins paragraph text without separators, so the name runs straight
            // into the contact line.
            Assert.StartsWith("Ada <Lovelace>ada@example.com | 555-0100", text);
            Assert.Contains("Shipped the difference engine", text);
            Assert.Contains("• First-class honours", text);
            // The text export writes exactly what RenderToPlainText returns.
            Assert.Equal(_render.RenderToPlainText(Sample()), File.ReadAllText(txt));
        }
        finally
        {
            File.Delete(docx);
            File.Delete(txt);
        }
    }

    [Fact]
    public void Pdf_export_writes_readable_text_under_the_app_folder_and_refuses_elsewhere()
    {
        using var appData = new TempAppData();
        // The allowed output folder is TorreTix under the temporary home, created first so the
        // export has somewhere to write.
        var path = Path.Combine(appData.Home, "TorreTix", "resume.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        new ResumeExportService(_render, _pdf).Export(Sample(), ResumeExportFormat.Pdf, path);

        using (var pdf = PdfDocument.Open(path))
        {
            var text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
            Assert.Contains("Lovelace", text);
            Assert.Contains("Shipped the difference engine", text);
        }

        var outside = Path.Combine(Path.GetTempPath(), "resume.pdf");
        // A path in the system temp folder lies outside the app folder, so export throws and
        // leaves no file behind.
        Assert.Throws<InvalidOperationException>(() => _pdf.ExportToPdf(Sample(), outside));
        Assert.False(File.Exists(outside));
    }
}

public class JobDescriptionTests
{
    private readonly JobDescriptionAnalyzerService _analyzer = new();

    [Fact]
    public void Analysis_weighs_required_keywords_and_suggests_the_missing_ones()
    {
        var jd = "About us: a platform team.\nRequirements: Python, Kubernetes and Docker.\nKubernetes clusters, Kubernetes upgrades.";
        var resume = new Resume { Skills = [new() { Name = "Python" }, new() { Name = "Docker" }] };

        var result = _analyzer.Analyze(jd, resume);

        var k = result.Keywords.ToDictionary(x => x.Keyword, StringComparer.OrdinalIgnoreCase);
        // "kubernetes" appears three times and under Requirements; it gets importance 3 and is
        // missing from a resume listing only Python and Docker.
        Assert.Equal((3, false), (k["kubernetes"].Importance, k["kubernetes"].IsPresent));
        Assert.True(k["python"].IsPresent && k["docker"].IsPresent);
        var weights = result.Keywords.Sum(x => x.Importance);
        // The match is the weighted share of present keywords, rounded to one decimal: weights 3,
        // 3 and 3 with one missing would give 100 × 6 / 9 = 66.7.
        Assert.Equal(Math.Round(100.0 * result.Keywords.Where(x => x.IsPresent).Sum(x => x.Importance) / weights, 1), result.MatchPercentage);
        Assert.Contains(result.Suggestions, s => s.StartsWith("Add these critical keywords to your resume:") && s.Contains("kubernetes"));
        // Whitespace-only text gives a match of 0.
        Assert.Equal(0, _analyzer.Analyze("  ", resume).MatchPercentage);
    }

    [Fact]
    public void Skills_match_whole_words_only()
    {
        var keywords = _analyzer.ExtractKeywords("We need a good programmer for our growing team.").Select(k => k.Keyword);
        var java = _analyzer.Analyze("Java developer wanted.", new Resume { Summary = "JavaScript developer" })
            .Keywords.Single(k => k.Keyword == "java");

        // Short skills like "r" and "go" must not be found inside "programmer" or "growing".
        Assert.DoesNotContain("r", keywords);
        Assert.DoesNotContain("go", keywords);
        // "Java" in the posting counts as absent because "JavaScript" in the summary is a
        // different word.
        Assert.False(java.IsPresent);
    }

    [Fact]
    public void Blank_line_ends_the_requirements_section_in_lf_text()
    {
        var keywords = _analyzer.ExtractKeywords("Requirements:\n- Python\n\nNice to have:\n- Rust")
            .ToDictionary(k => k.Keyword, k => k.Importance);

        // After the blank line "Rust" is outside Requirements, so it weighs 1 against Python's 3.
        Assert.Equal((3, 1), (keywords["python"], keywords["rust"]));
    }
}
