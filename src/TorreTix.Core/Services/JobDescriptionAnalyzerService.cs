/*
 * Turns a job description into a ranked list of weighted keywords and scores a resume against
 * them. ExtractKeywords normalizes the text and puts known skills from CommonSkillsProvider and
 * often-repeated other words into one case-insensitive dictionary. It then raises terms found in
 * requirement-like sections of the raw lines to importance 3. Analyze reruns that extraction and
 * flattens the resume into one string. It marks each keyword present or absent and turns the
 * importance-weighted share of present keywords into a percentage plus advice text. Every match in
 * both texts goes through CountOccurrences, so the same word-boundary rules apply throughout.
 */
using System.Text.RegularExpressions;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// Extracts keywords from job descriptions and compares them against resume content.
/// </summary>
public partial class JobDescriptionAnalyzerService
{
    /// <summary>
    /// Matches anything other than ASCII letters, digits, '#', '+', '.', '/', '-' or whitespace;
    /// keeping those symbols lets terms such as C#, C++ and Node.js survive normalization.
    /// </summary>
    [GeneratedRegex(@"[^a-zA-Z0-9#+./\-\s]")]
    private static partial Regex NonWordCharsRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// There are no word boundaries, so any line containing one of these words anywhere, not only a
    /// heading, opens a requirements section.
    /// </summary>
    [GeneratedRegex(
        @"(?:required|requirements|must have|qualifications|minimum|essential)",
        RegexOptions.IgnoreCase)]
    private static partial Regex RequirementsSectionRegex();

    /// <summary>Extract important keywords from a job description.</summary>
    public IReadOnlyList<KeywordMatch> ExtractKeywords(string jobDescription)
    {
        if (string.IsNullOrWhiteSpace(jobDescription))
            return Array.Empty<KeywordMatch>();

        // Normalized text feeds skill and word extraction, while the raw lines are kept for the
        // section scan, because normalization collapses the newlines that separate sections into
        // single spaces.
        var normalized = NormalizeText(jobDescription);
        var lines = jobDescription.Split('\n');
        // Keys are case-insensitive, so "Python" and "python" share one entry; the tuple holds
        // occurrence count, importance (1 to 3) and category.
        var keywords = new Dictionary<string, (int Count, int Importance, string Category)>(StringComparer.OrdinalIgnoreCase);

        // Order matters: known skills are inserted first, significant words never overwrite an
        // existing key, and the boost only touches keys already present.
        ExtractKnownSkills(normalized, keywords);
        ExtractSignificantWords(normalized, keywords);
        BoostRequirementsKeywords(lines, keywords);

        // Highest importance comes first and ties go to the higher count; IsPresent stays false
        // because no resume is involved yet.
        return keywords
            .OrderByDescending(kv => kv.Value.Importance)
            .ThenByDescending(kv => kv.Value.Count)
            .Select(kv => new KeywordMatch
            {
                Keyword = kv.Key,
                IsPresent = false,
                Importance = kv.Value.Importance,
                Category = kv.Value.Category
            })
            .ToList();
    }

    /// <summary>Analyze a job description against a resume and compute match score.</summary>
    public KeywordAnalysisResult Analyze(string jobDescription, Resume resume)
    {
        if (string.IsNullOrWhiteSpace(jobDescription))
        {
            return new KeywordAnalysisResult
            {
                MatchPercentage = 0,
                Keywords = Array.Empty<KeywordMatch>(),
                Suggestions = Array.Empty<string>()
            };
        }

        var extractedKeywords = ExtractKeywords(jobDescription);
        var resumeText = BuildResumeFullText(resume);

        var analyzed = extractedKeywords.Select(kw => new KeywordMatch
        {
            Keyword = kw.Keyword,
            IsPresent = ContainsKeyword(resumeText, kw.Keyword),
            Importance = kw.Importance,
            Category = kw.Category
        }).ToList();

        // Example: importances 3, 2, 1, 1 with the 3 and one 1 present give 4 / 7 * 100 = 57.14,
        // rounded to 57.1. With no keywords the total is 0 and the score is 0, which avoids a
        // division by zero.
        var totalWeight = analyzed.Sum(k => k.Importance);
        var matchedWeight = analyzed.Where(k => k.IsPresent).Sum(k => k.Importance);
        var matchPercentage = totalWeight > 0 ? (double)matchedWeight / totalWeight * 100 : 0;

        var suggestions = GenerateSuggestions(analyzed);

        return new KeywordAnalysisResult
        {
            MatchPercentage = Math.Round(matchPercentage, 1),
            Keywords = analyzed,
            Suggestions = suggestions
        };
    }

    private static List<string> GenerateSuggestions(List<KeywordMatch> keywords)
    {
        var suggestions = new List<string>();
        // Importance only takes values 1 to 3 here, so these lists split missing keywords by tier;
        // every critical one is named, while important ones are capped at five below.
        var missingCritical = keywords.Where(k => !k.IsPresent && k.Importance >= 3).ToList();
        var missingImportant = keywords.Where(k => !k.IsPresent && k.Importance == 2).ToList();
        var missingMinor = keywords.Where(k => !k.IsPresent && k.Importance == 1).ToList();

        if (missingCritical.Count > 0)
        {
            var names = string.Join(", ", missingCritical.Select(k => k.Keyword));
            suggestions.Add($"Add these critical keywords to your resume: {names}");
        }

        if (missingImportant.Count > 0)
        {
            var names = string.Join(", ", missingImportant.Take(5).Select(k => k.Keyword));
            suggestions.Add($"Consider adding these important terms: {names}");
        }

        // Keeps categories with at least two missing non-General keywords, ranked by their summed
        // importance, top three only, four names each; these keywords may also appear in the tier
        // messages above.
        var categories = keywords
            .Where(k => !k.IsPresent && !string.IsNullOrEmpty(k.Category) && k.Category != "General")
            .GroupBy(k => k.Category)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Sum(k => k.Importance))
            .Take(3);

        foreach (var group in categories)
        {
            var names = string.Join(", ", group.Take(4).Select(k => k.Keyword));
            suggestions.Add($"Strengthen your {group.Key} section with: {names}");
        }

        // This applies only when every gap is minor and there are more than three of them.
        if (missingMinor.Count > 3 && missingCritical.Count == 0 && missingImportant.Count == 0)
        {
            suggestions.Add("Good match! Consider adding a few more keywords to stand out.");
        }

        // The count check keeps an empty list from triggering this, since All is true on an empty
        // sequence.
        if (keywords.Count > 0 && keywords.All(k => k.IsPresent))
        {
            suggestions.Add("Excellent match! Your resume covers all identified keywords.");
        }

        return suggestions;
    }

    private static void ExtractKnownSkills(string text, Dictionary<string, (int, int, string)> keywords)
    {
        foreach (var (term, category) in CommonSkillsProvider.GetAll())
        {
            if (!ContainsKeyword(text, term))
                continue;

            var count = CountOccurrences(text, term);
            // A skill named three or more times rises to importance 2; e.g. "SQL" appearing 3
            // times is stored as (3, 2, category).
            var importance = count >= 3 ? 2 : 1;
            keywords[term] = (count, importance, category);
        }
    }

    private static void ExtractSignificantWords(string text, Dictionary<string, (int, int, string)> keywords)
    {
        var words = WhitespaceRegex().Split(text);
        var wordFrequency = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var word in words)
        {
            // Skips words under three characters, stop words and single-word known skills, since
            // known skills were already recorded with their category.
            if (word.Length < 3 || StopWordsProvider.IsStopWord(word) || CommonSkillsProvider.IsKnownSkill(word))
                continue;

            wordFrequency.TryGetValue(word, out var count);
            wordFrequency[word] = count + 1;
        }

        // A word must appear at least twice; four or more occurrences give importance 2, e.g.
        // "pipeline" seen 4 times becomes (4, 2, "General").
        foreach (var (term, count) in wordFrequency.Where(kv => kv.Value >= 2))
        {
            if (!keywords.ContainsKey(term))
            {
                var importance = count >= 4 ? 2 : 1;
                keywords[term] = (count, importance, "General");
            }
        }
    }

    private static void BoostRequirementsKeywords(string[] lines, Dictionary<string, (int, int, string)> keywords)
    {
        var inRequirements = false;
        var requirementTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            // A matching line switches the flag on and is itself scanned. A blank line ends the
            // section, including one holding only a carriage return left by splitting on '\n',
            // because of the Trim. Lines in between stay in the section.
            if (RequirementsSectionRegex().IsMatch(line))
                inRequirements = true;
            else if (line.Trim().Length == 0)
                inRequirements = false;

            if (inRequirements)
            {
                foreach (var term in keywords.Keys)
                {
                    if (ContainsKeyword(line, term))
                        requirementTerms.Add(term);
                }
            }
        }

        // Boosts are applied after the scan so the dictionary is not modified while its keys are
        // being enumerated; Math.Max raises the importance to at least 3 without lowering
        // anything.
        foreach (var term in requirementTerms)
        {
            if (keywords.TryGetValue(term, out var entry))
                keywords[term] = (entry.Item1, Math.Max(entry.Item2, 3), entry.Item3);
        }
    }

    private static bool ContainsKeyword(string text, string keyword)
    {
        return CountOccurrences(text, keyword) > 0;
    }

    /// <summary>
    /// Joins every text field of the resume with spaces, dropping null and blank parts. The spaces
    /// keep words from adjacent fields from fusing into one token. The result is not normalized, so
    /// matching depends on CountOccurrences' boundaries.
    /// </summary>
    private static string BuildResumeFullText(Resume resume)
    {
        var parts = new List<string>
        {
            resume.Summary,
            resume.PersonalInfo.FullName,
            resume.TargetRole
        };

        foreach (var exp in resume.WorkExperiences)
        {
            parts.Add(exp.JobTitle);
            parts.Add(exp.Company);
            foreach (var bp in exp.BulletPoints)
                parts.Add(bp);
        }

        foreach (var edu in resume.EducationEntries)
        {
            parts.Add(edu.Degree);
            parts.Add(edu.FieldOfStudy);
            parts.Add(edu.Institution);
            foreach (var h in edu.Highlights)
                parts.Add(h);
        }

        foreach (var skill in resume.Skills)
        {
            parts.Add(skill.Name);
            parts.Add(skill.Category);
        }

        foreach (var cert in resume.Certifications)
        {
            parts.Add(cert.Name);
            parts.Add(cert.IssuingOrganization);
        }

        foreach (var project in resume.Projects)
        {
            parts.Add(project.Name);
            parts.Add(project.Description);
            foreach (var tech in project.Technologies)
                parts.Add(tech);
            foreach (var bp in project.BulletPoints)
                parts.Add(bp);
        }

        return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    private static string NormalizeText(string text)
    {
        // Example: "C#, Python!" becomes "C#  Python " and then "C# Python".
        var normalized = NonWordCharsRegex().Replace(text, " ");
        return WhitespaceRegex().Replace(normalized, " ").Trim();
    }

    /// <summary>
    /// Counts case-insensitive matches of the escaped term not touching a word character, '#' or
    /// '+' on either side, so "C" does not match inside "C#" and "C++" is matched literally.
    /// </summary>
    private static int CountOccurrences(string text, string term)
    {
        // Whole words only: "r" or "go" must not match inside "programmer" or "good".
        return Regex.Matches(text, $@"(?<![\w#+]){Regex.Escape(term)}(?![\w#+])", RegexOptions.IgnoreCase).Count;
    }
}
