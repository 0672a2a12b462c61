/*
 * Keeps five fixed document skeletons as string constants, hands them out either as a labelled
 * list or by category, and parses template text with the Scriban library to render or validate it.
 * The list and the category switch both read the same constants, so a new template has to be added
 * to both. Rendering and validation each parse the text again; the class holds no state between
 * calls. Rendering falls back to the unchanged input when the text does not parse.
 */
using Scriban;
using TorreTix.Core.Enums;

namespace TorreTix.Core.Services;

/// <summary>
/// The class has no instance fields, so any instance behaves the same as any other.
/// </summary>
public class DocumentTemplateService
{
    /// <summary>
    /// Placeholders here are square-bracket prose, not Scriban tags; Scriban only treats text
    /// inside double braces as code, so rendering this template leaves every placeholder as
    /// written.
    /// </summary>
    private const string BlogPostTemplate = @"# [Your Title Here]

**Author:** [Your Name]
**Date:** [Date]
**Category:** [Category]

---

## Introduction

[Write a compelling opening that hooks the reader. State the problem or topic you'll be addressing. Keep it to 2-3 sentences.]

---

## [Main Section 1]

[Expand on your first key point. Include supporting evidence, examples, or data. Use subheadings if the section is long.]

## [Main Section 2]

[Continue with your second key point. Maintain a logical flow from the previous section.]

## [Main Section 3]

[Present your third key point. Consider including a quote, statistic, or real-world example here.]

---

## Conclusion

[Summarize the key takeaways. End with a call to action — what should the reader do next?]

---

*[Optional: Add a brief author bio or link to related posts]*";

    /// <summary>
    /// Single-brace markers such as the subject and greeting lines are not Scriban syntax, because
    /// Scriban needs double braces, so they also pass through rendering as literal text.
    /// </summary>
    private const string EmailNewsletterTemplate = @"Subject: {Your Subject Line Here}

============================================

[COMPANY NAME] NEWSLETTER

============================================

Hi {First Name|there},

[Write a brief, engaging introduction that tells readers what to expect in this issue. Keep it to 1-2 sentences.]

---

FEATURED STORY
============================================

[Headline]

[Write 2-3 paragraphs about your main story. Include a compelling hook, key details, and a clear takeaway.]

[Read More →]

---

IN THIS ISSUE
============================================

1. [Story Title] — [One-line description]
2. [Story Title] — [One-line description]
3. [Story Title] — [One-line description]

---

WHAT'S NEW
============================================

[Share a quick update, tip, or announcement. Keep it brief and actionable.]

---

[CTA Button: Your Call to Action]

---

You're receiving this because you subscribed to [Company Name].
[Unsubscribe] | [Manage Preferences] | [View in Browser]";

    /// <summary>
    /// In this verbatim string each doubled quote becomes one quote character, so the spokesperson
    /// line reads with ordinary quotation marks.
    /// </summary>
    private const string PressReleaseTemplate = @"FOR IMMEDIATE RELEASE

Contact:
[Contact Name]
[Title]
[Phone Number]
[Email Address]

============================================

[HEADLINE: Write a Clear, Newsworthy Headline]

[Subheadline: Provide additional context in one sentence]

============================================

[CITY, STATE] — [Date] — [Organization Name] today announced [what is being announced]. [One sentence explaining why this matters.]

[Second paragraph: Provide more details about the announcement. Include key facts, figures, or features. Answer the who, what, when, where, and why.]

""[Include a quote from a key spokesperson or executive. The quote should add a human element and explain the significance of the announcement.]"" said [Name], [Title] at [Organization].

[Third paragraph: Additional details, background information, or context. Include any relevant statistics or data points.]

[Fourth paragraph (optional): Include a second quote from a partner, customer, or industry expert if applicable.]

[Final paragraph: Include availability information, pricing if applicable, and where to learn more.]

###

About [Organization Name]
[Write a brief boilerplate description of the organization, 2-3 sentences covering what the organization does, when it was founded, and any key achievements.]

For more information, visit [website URL].";

    /// <summary>
    /// The pipe-delimited Markdown table and the price line are plain text to Scriban and are not
    /// read as expressions.
    /// </summary>
    private const string ProductDescriptionTemplate = @"# [Product Name]

## [Tagline: One Compelling Sentence]

---

[Write 2-3 sentences that paint a picture of the problem your product solves. Make the reader feel the pain point.]

**[Product Name]** is [brief description of what it is and what it does]. [One sentence about what makes it unique.]

---

## Key Features

- **[Feature 1]:** [Brief description of the feature and its benefit]
- **[Feature 2]:** [Brief description of the feature and its benefit]
- **[Feature 3]:** [Brief description of the feature and its benefit]
- **[Feature 4]:** [Brief description of the feature and its benefit]
- **[Feature 5]:** [Brief description of the feature and its benefit]

---

## Why Choose [Product Name]?

| Benefit | Description |
|---------|-------------|
| [Benefit 1] | [How it helps the customer] |
| [Benefit 2] | [How it helps the customer] |
| [Benefit 3] | [How it helps the customer] |

---

## Specifications

- **[Spec Category]:** [Value]
- **[Spec Category]:** [Value]
- **[Spec Category]:** [Value]

---

## [Call to Action]

[Final compelling statement. Tell the reader exactly what to do next.]

**[Button: Get Started / Buy Now / Learn More]**

[Price: $XX.XX | Free Trial Available]";

    /// <summary>
    /// The action-item table starts every row as Pending; nothing in this class changes that text.
    /// </summary>
    private const string MeetingNotesTemplate = @"# Meeting Notes

**Date:** [Date]
**Time:** [Start Time] — [End Time]
**Location:** [Room / Video Link]
**Facilitator:** [Name]

---

## Attendees

- [Name 1] — [Role/Department]
- [Name 2] — [Role/Department]
- [Name 3] — [Role/Department]

**Absent:** [Names, if any]

---

## Agenda

1. [Topic 1]
2. [Topic 2]
3. [Topic 3]

---

## Discussion Notes

### [Topic 1]

- [Key point discussed]
- [Decision made or question raised]
- [Any relevant data or context]

### [Topic 2]

- [Key point discussed]
- [Decision made or question raised]

### [Topic 3]

- [Key point discussed]
- [Decision made or question raised]

---

## Action Items

| # | Action | Owner | Due Date | Status |
|---|--------|-------|----------|--------|
| 1 | [Description] | [Name] | [Date] | Pending |
| 2 | [Description] | [Name] | [Date] | Pending |
| 3 | [Description] | [Name] | [Date] | Pending |

---

## Next Meeting

**Date:** [Date]
**Time:** [Time]
**Agenda Preview:** [Brief description of next meeting's focus]";

    /// <summary>
    /// Builds the list on each call from the same constants that GetTemplateContent returns,
    /// pairing each with its enum value and a display label, in a fixed order.
    /// </summary>
    public IReadOnlyList<(DocumentTemplateCategory Category, string Name, string Content)> GetBuiltInTemplates()
        =>
        [
            (DocumentTemplateCategory.BlogPost, "Blog Post", BlogPostTemplate),
            (DocumentTemplateCategory.EmailNewsletter, "Email Newsletter", EmailNewsletterTemplate),
            (DocumentTemplateCategory.PressRelease, "Press Release", PressReleaseTemplate),
            (DocumentTemplateCategory.ProductDescription, "Product Description", ProductDescriptionTemplate),
            (DocumentTemplateCategory.MeetingNotes, "Meeting Notes", MeetingNotesTemplate),
        ];

    /// <summary>
    /// A category outside the five handled here, such as an integer cast to the enum, yields an
    /// empty string instead of an exception.
    /// </summary>
    public string GetTemplateContent(DocumentTemplateCategory category)
        => category switch
        {
            DocumentTemplateCategory.BlogPost => BlogPostTemplate,
            DocumentTemplateCategory.EmailNewsletter => EmailNewsletterTemplate,
            DocumentTemplateCategory.PressRelease => PressReleaseTemplate,
            DocumentTemplateCategory.ProductDescription => ProductDescriptionTemplate,
            DocumentTemplateCategory.MeetingNotes => MeetingNotesTemplate,
            _ => string.Empty,
        };

    public string RenderTemplate(string templateContent, Dictionary<string, object> variables)
    {
        // Parsing only recognises double-brace blocks, so a template with none, like every
        // built-in one, parses with no errors.
        Template template = Scriban.Template.Parse(templateContent);
        // Unparseable text, for example a block opened with double braces and never closed, skips
        // rendering entirely.
        if (template.HasErrors)
        {
            // The caller gets the raw input back, which looks the same as a successful render of a
            // template with no tags.
            return templateContent;
        }

        // The dictionary is passed as the render model. Errors raised while evaluating expressions
        // are not caught here and reach the caller.
        return template.Render(variables);
    }

    public bool ValidateTemplate(string templateContent)
    {
        // Performs the same parse as RenderTemplate but discards the parsed template.
        Template template = Scriban.Template.Parse(templateContent);
        // Only syntax is checked, so a template that parses but would fail during rendering still
        // returns true.
        return !template.HasErrors;
    }
}
