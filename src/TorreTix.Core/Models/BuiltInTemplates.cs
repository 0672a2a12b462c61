/*
 * Supplies a fixed catalogue of starter documents, each pairing a display name and description
 * with initial text, a document type and an icon character. The catalogue lives in one static
 * read-only list that is built once, the first time the class is used, and handed out as the same
 * instance on every read. Nothing in the class filters or changes the entries, so callers see them
 * in the order written here. The values come only from the object initializers below; DocumentType
 * comes from the enums namespace imported on this line.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

/// <summary>
/// A static class cannot be instantiated or inherited, so the catalogue is reached only through the
/// static All property below. Each entry is an ordinary DocumentTemplate built with an object
/// initializer.
/// </summary>
public static class BuiltInTemplates
{
    /// <summary>
    /// The get-only property is set once by its initializer. Every read returns the same list and
    /// the same DocumentTemplate objects, not copies. Because the type is IReadOnlyList, callers
    /// see indexing and enumeration but no Add or Remove. The index order is the order written
    /// here, so inserting or removing an entry moves the index of every entry after it. Name is
    /// distinct in each entry, but Icon is not: several templates reuse one escape value, such as
    /// Email, Newsletter and Email Sequence. Only Name can tell entries apart. DocumentType is
    /// PlainText, Markdown or HtmlCode across the list.
    /// </summary>
    public static IReadOnlyList<DocumentTemplate> All { get; } = new List<DocumentTemplate>
    {
        new()
        {
            Name = "Blank Document",
            Description = "Start with a clean slate",
            Content = "",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE7C3"
        },
        new()
        {
            Name = "Blog Post",
            Description = "A structured blog post template with front matter",
            Content = "# Blog Post Title\r\n\r\n*Published: [Date]*\r\n\r\n## Introduction\r\n\r\nWrite your opening paragraph here. Hook the reader with a compelling statement or question.\r\n\r\n## Main Content\r\n\r\n### Section 1\r\n\r\nYour first main point goes here.\r\n\r\n### Section 2\r\n\r\nYour second main point goes here.\r\n\r\n## Conclusion\r\n\r\nSummarize your key points and end with a call to action.\r\n\r\n---\r\n\r\n*Tags: [tag1, tag2, tag3]*",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE70F"
        },
        new()
        {
            Name = "Article",
            Description = "Long-form article structure",
            Content = "# Article Title\r\n\r\n**By [Author Name]** | *[Date]*\r\n\r\n> Brief summary or abstract of the article.\r\n\r\n## Introduction\r\n\r\nProvide context and set up the topic.\r\n\r\n## Background\r\n\r\nGive the reader necessary background information.\r\n\r\n## Analysis\r\n\r\nPresent your main arguments and evidence.\r\n\r\n## Discussion\r\n\r\nExplore implications and alternative viewpoints.\r\n\r\n## Conclusion\r\n\r\nSummarize findings and suggest next steps.\r\n\r\n## References\r\n\r\n1. [Source 1]\r\n2. [Source 2]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE736"
        },
        new()
        {
            Name = "Email",
            Description = "Professional email template",
            Content = "Subject: [Subject Line]\r\n\r\nDear [Recipient],\r\n\r\n[Opening — state the purpose of your email.]\r\n\r\n[Body — provide details, context, or explanation.]\r\n\r\n[Closing — specify any action items or next steps.]\r\n\r\nBest regards,\r\n[Your Name]\r\n[Your Title]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE715"
        },
        new()
        {
            Name = "Press Release",
            Description = "Standard press release format",
            Content = "# FOR IMMEDIATE RELEASE\r\n\r\n**[Headline: Summarize the News]**\r\n\r\n*[City, State] — [Date]* — [Opening paragraph: Who, What, When, Where, Why. This should be the most newsworthy information.]\r\n\r\n[Second paragraph: Supporting details and context.]\r\n\r\n[Third paragraph: Quote from a key person.]\r\n\r\n> \"[Quote goes here],\" said [Name], [Title] of [Organization].\r\n\r\n[Fourth paragraph: Additional details, statistics, or background.]\r\n\r\n## About [Organization]\r\n\r\n[Brief company/organization description.]\r\n\r\n## Media Contact\r\n\r\n[Name]\r\n[Title]\r\n[Email]\r\n[Phone]\r\n\r\n###",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE783"
        },
        new()
        {
            Name = "Meeting Notes",
            Description = "Structured meeting notes template",
            Content = "# Meeting Notes\r\n\r\n**Date:** [Date]\r\n**Time:** [Start Time] - [End Time]\r\n**Attendees:** [Names]\r\n\r\n## Agenda\r\n\r\n1. [Topic 1]\r\n2. [Topic 2]\r\n3. [Topic 3]\r\n\r\n## Discussion\r\n\r\n### [Topic 1]\r\n\r\n- [Key points discussed]\r\n- [Decisions made]\r\n\r\n### [Topic 2]\r\n\r\n- [Key points discussed]\r\n- [Decisions made]\r\n\r\n## Action Items\r\n\r\n- [ ] [Action item 1] — *Owner: [Name], Due: [Date]*\r\n- [ ] [Action item 2] — *Owner: [Name], Due: [Date]*\r\n\r\n## Next Meeting\r\n\r\n**Date:** [Next meeting date]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE8F1"
        },
        new()
        {
            Name = "HTML Page",
            Description = "Basic HTML5 page structure",
            Content = "<!DOCTYPE html>\r\n<html lang=\"en\">\r\n<head>\r\n    <meta charset=\"UTF-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <title>Page Title</title>\r\n</head>\r\n<body>\r\n    <h1>Hello, World!</h1>\r\n    <p>Your content here.</p>\r\n</body>\r\n</html>",
            DocumentType = DocumentType.HtmlCode,
            Icon = "\uE943"
        },
        new()
        {
            Name = "Product Description",
            Description = "Persuasive product copy with features and benefits",
            Content = "# [Product Name]\r\n\r\n**Tagline:** [One-line value proposition]\r\n\r\n## Overview\r\n\r\n[2-3 sentences describing what the product is and who it's for.]\r\n\r\n## Key Features\r\n\r\n- **[Feature 1]** — [Benefit explanation]\r\n- **[Feature 2]** — [Benefit explanation]\r\n- **[Feature 3]** — [Benefit explanation]\r\n- **[Feature 4]** — [Benefit explanation]\r\n\r\n## Specifications\r\n\r\n| Attribute | Detail |\r\n|-----------|--------|\r\n| [Spec 1]  | [Value] |\r\n| [Spec 2]  | [Value] |\r\n| [Spec 3]  | [Value] |\r\n\r\n## What's Included\r\n\r\n- [Item 1]\r\n- [Item 2]\r\n- [Item 3]\r\n\r\n## Pricing\r\n\r\n**$[Price]** — [pricing model: one-time / monthly / per unit]\r\n\r\n[Call to action: Buy Now / Get Started / Request a Demo]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE7BF"
        },
        new()
        {
            Name = "Landing Page Copy",
            Description = "Conversion-focused landing page structure",
            Content = "# [Headline: Clear Value Proposition]\r\n\r\n## [Subheadline: Supporting statement that elaborates on the headline]\r\n\r\n[Hero paragraph: 2-3 sentences that hook the reader and explain the core benefit.]\r\n\r\n**[Primary CTA Button Text]**\r\n\r\n---\r\n\r\n## Why [Product/Service]?\r\n\r\n### [Benefit 1]\r\n[Explanation of how this benefit solves a pain point.]\r\n\r\n### [Benefit 2]\r\n[Explanation of how this benefit solves a pain point.]\r\n\r\n### [Benefit 3]\r\n[Explanation of how this benefit solves a pain point.]\r\n\r\n---\r\n\r\n## What Our Customers Say\r\n\r\n> \"[Testimonial quote from a satisfied customer.]\"\r\n> — **[Customer Name]**, [Title/Company]\r\n\r\n> \"[Another testimonial quote.]\"\r\n> — **[Customer Name]**, [Title/Company]\r\n\r\n---\r\n\r\n## How It Works\r\n\r\n1. **[Step 1]** — [Brief description]\r\n2. **[Step 2]** — [Brief description]\r\n3. **[Step 3]** — [Brief description]\r\n\r\n---\r\n\r\n## Ready to Get Started?\r\n\r\n[Final persuasive paragraph restating the key benefit.]\r\n\r\n**[Primary CTA Button Text]**",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE774"
        },
        new()
        {
            Name = "Case Study",
            Description = "Client success story with challenge, solution, and results",
            Content = "# Case Study: [Client Name]\r\n\r\n**Industry:** [Industry]\r\n**Company Size:** [Size]\r\n**Solution Used:** [Product/Service]\r\n\r\n---\r\n\r\n## The Challenge\r\n\r\n[Describe the client's problem or pain point in 2-3 paragraphs. What were they struggling with? What was the business impact?]\r\n\r\n## The Solution\r\n\r\n[Explain how your product/service was implemented. What was the approach? Include specific details about configuration, timeline, and team involvement.]\r\n\r\n## The Results\r\n\r\n- **[Metric 1]:** [X% improvement / $X saved / X hours reduced]\r\n- **[Metric 2]:** [Quantified result]\r\n- **[Metric 3]:** [Quantified result]\r\n\r\n## Client Testimonial\r\n\r\n> \"[Quote from the client about their experience.]\"\r\n> — **[Name]**, [Title] at [Company]\r\n\r\n## Key Takeaways\r\n\r\n1. [Lesson or insight from this engagement]\r\n2. [Lesson or insight from this engagement]\r\n3. [Lesson or insight from this engagement]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE8A1"
        },
        new()
        {
            Name = "White Paper",
            Description = "In-depth research document with findings and recommendations",
            Content = "# [White Paper Title]\r\n\r\n**Published by:** [Organization]\r\n**Date:** [Date]\r\n**Authors:** [Author Names]\r\n\r\n---\r\n\r\n## Executive Summary\r\n\r\n[1-2 paragraphs summarizing the key findings and recommendations of this paper.]\r\n\r\n## Introduction\r\n\r\n[Set the stage: What is the problem or topic? Why does it matter? What will this paper cover?]\r\n\r\n## Background\r\n\r\n[Provide context, history, and relevant industry trends that frame the discussion.]\r\n\r\n## Methodology\r\n\r\n[Explain how the research was conducted: data sources, survey methods, analysis approach.]\r\n\r\n## Findings\r\n\r\n### Finding 1: [Title]\r\n\r\n[Present data, analysis, and supporting evidence.]\r\n\r\n### Finding 2: [Title]\r\n\r\n[Present data, analysis, and supporting evidence.]\r\n\r\n### Finding 3: [Title]\r\n\r\n[Present data, analysis, and supporting evidence.]\r\n\r\n## Recommendations\r\n\r\n1. **[Recommendation 1]** — [Explanation and rationale]\r\n2. **[Recommendation 2]** — [Explanation and rationale]\r\n3. **[Recommendation 3]** — [Explanation and rationale]\r\n\r\n## Conclusion\r\n\r\n[Summarize the key points and restate the importance of action.]\r\n\r\n## References\r\n\r\n1. [Source 1]\r\n2. [Source 2]\r\n3. [Source 3]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE8E5"
        },
        new()
        {
            Name = "Newsletter",
            Description = "Email newsletter with featured story and links",
            Content = "# [Newsletter Name] — [Issue # / Date]\r\n\r\n*[Tagline or mission statement]*\r\n\r\n---\r\n\r\n## Featured Story\r\n\r\n### [Headline]\r\n\r\n[2-3 paragraphs covering the main story. This should be the most important or engaging content of the issue.]\r\n\r\n[Read more →]([link])\r\n\r\n---\r\n\r\n## Quick Links\r\n\r\n- **[Link Title 1]** — [One-line description] → [URL]\r\n- **[Link Title 2]** — [One-line description] → [URL]\r\n- **[Link Title 3]** — [One-line description] → [URL]\r\n\r\n---\r\n\r\n## Tip of the Week\r\n\r\n**[Tip Title]**\r\n\r\n[A brief, actionable tip relevant to your audience.]\r\n\r\n---\r\n\r\n## Upcoming Events\r\n\r\n- **[Event 1]** — [Date], [Location/Link]\r\n- **[Event 2]** — [Date], [Location/Link]\r\n\r\n---\r\n\r\n*[Footer: Unsubscribe link, social media, contact info]*",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE715"
        },
        new()
        {
            Name = "How-To Guide",
            Description = "Step-by-step tutorial with tips and FAQ",
            Content = "# How to [Accomplish Task]\r\n\r\n*Last updated: [Date]*\r\n\r\n## Introduction\r\n\r\n[Explain what the reader will learn and why this skill or process matters.]\r\n\r\n## What You'll Need\r\n\r\n- [Prerequisite or material 1]\r\n- [Prerequisite or material 2]\r\n- [Prerequisite or material 3]\r\n\r\n## Step-by-Step Instructions\r\n\r\n### Step 1: [Action]\r\n\r\n[Detailed instructions for step 1. Include screenshots or code snippets if applicable.]\r\n\r\n### Step 2: [Action]\r\n\r\n[Detailed instructions for step 2.]\r\n\r\n### Step 3: [Action]\r\n\r\n[Detailed instructions for step 3.]\r\n\r\n### Step 4: [Action]\r\n\r\n[Detailed instructions for step 4.]\r\n\r\n## Tips & Best Practices\r\n\r\n- [Tip 1]\r\n- [Tip 2]\r\n- [Tip 3]\r\n\r\n## Frequently Asked Questions\r\n\r\n**Q: [Common question 1]?**\r\nA: [Answer]\r\n\r\n**Q: [Common question 2]?**\r\nA: [Answer]\r\n\r\n## Conclusion\r\n\r\n[Recap what was accomplished and suggest next steps or related guides.]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE7C3"
        },
        new()
        {
            Name = "Listicle",
            Description = "Numbered list article with descriptions",
            Content = "# [Number] [Adjective] [Things] for [Audience/Purpose]\r\n\r\n*By [Author] | [Date]*\r\n\r\n[Introduction: 2-3 sentences explaining why this list matters and what criteria were used.]\r\n\r\n---\r\n\r\n## 1. [Item Name]\r\n\r\n[2-3 sentences explaining why this item made the list, its key benefits, and who it's best for.]\r\n\r\n## 2. [Item Name]\r\n\r\n[2-3 sentences explaining why this item made the list, its key benefits, and who it's best for.]\r\n\r\n## 3. [Item Name]\r\n\r\n[2-3 sentences explaining why this item made the list, its key benefits, and who it's best for.]\r\n\r\n## 4. [Item Name]\r\n\r\n[2-3 sentences explaining why this item made the list, its key benefits, and who it's best for.]\r\n\r\n## 5. [Item Name]\r\n\r\n[2-3 sentences explaining why this item made the list, its key benefits, and who it's best for.]\r\n\r\n---\r\n\r\n## The Bottom Line\r\n\r\n[Summarize the list and provide a final recommendation or takeaway.]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE8FD"
        },
        new()
        {
            Name = "Product Review",
            Description = "Detailed review with pros, cons, and verdict",
            Content = "# [Product Name] Review: [Short Verdict]\r\n\r\n**Rating:** [X/10]\r\n**Price:** $[Price]\r\n**Reviewed by:** [Author] | *[Date]*\r\n\r\n---\r\n\r\n## Overview\r\n\r\n[2-3 paragraphs introducing the product, what it does, and who it's designed for.]\r\n\r\n## Key Features\r\n\r\n- [Feature 1]\r\n- [Feature 2]\r\n- [Feature 3]\r\n\r\n## Pros\r\n\r\n- [Advantage 1]\r\n- [Advantage 2]\r\n- [Advantage 3]\r\n\r\n## Cons\r\n\r\n- [Disadvantage 1]\r\n- [Disadvantage 2]\r\n\r\n## Performance\r\n\r\n[Detailed assessment of how the product performs in real-world use.]\r\n\r\n## Value for Money\r\n\r\n[Is the product worth its price? How does it compare to alternatives?]\r\n\r\n## Verdict\r\n\r\n**Rating: [X/10]**\r\n\r\n[Final 2-3 sentences summarizing who should buy this product and why.]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE735"
        },
        new()
        {
            Name = "Comparison Post",
            Description = "Side-by-side comparison of products or approaches",
            Content = "# [Option A] vs [Option B]: Which Is Better in [Year]?\r\n\r\n*By [Author] | [Date]*\r\n\r\n## Introduction\r\n\r\n[Explain what you're comparing and why readers need to choose between these options.]\r\n\r\n## Quick Comparison\r\n\r\n| Feature | [Option A] | [Option B] |\r\n|---------|-----------|-----------|\r\n| Price | [Value] | [Value] |\r\n| [Feature 1] | [Detail] | [Detail] |\r\n| [Feature 2] | [Detail] | [Detail] |\r\n| [Feature 3] | [Detail] | [Detail] |\r\n| Best For | [Use case] | [Use case] |\r\n\r\n## [Option A] — In Depth\r\n\r\n[2-3 paragraphs covering strengths, weaknesses, and ideal use cases.]\r\n\r\n## [Option B] — In Depth\r\n\r\n[2-3 paragraphs covering strengths, weaknesses, and ideal use cases.]\r\n\r\n## Head-to-Head Analysis\r\n\r\n### [Category 1]: Winner — [Option]\r\n[Explanation]\r\n\r\n### [Category 2]: Winner — [Option]\r\n[Explanation]\r\n\r\n### [Category 3]: Winner — [Option]\r\n[Explanation]\r\n\r\n## Our Recommendation\r\n\r\n[Final verdict: who should choose which option and why.]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE9D5"
        },
        new()
        {
            Name = "Business Proposal",
            Description = "Formal proposal with scope, timeline, and pricing",
            Content = "# Business Proposal\r\n\r\n**Prepared for:** [Client Name / Company]\r\n**Prepared by:** [Your Name / Company]\r\n**Date:** [Date]\r\n\r\n---\r\n\r\n## Executive Summary\r\n\r\n[1-2 paragraphs summarizing the proposal: what you're offering, the expected outcome, and why you're the right choice.]\r\n\r\n## Problem Statement\r\n\r\n[Describe the client's challenge or opportunity that this proposal addresses.]\r\n\r\n## Proposed Solution\r\n\r\n[Detail your approach, methodology, and what you will deliver.]\r\n\r\n## Scope of Work\r\n\r\n1. **Phase 1: [Name]** — [Description, deliverables]\r\n2. **Phase 2: [Name]** — [Description, deliverables]\r\n3. **Phase 3: [Name]** — [Description, deliverables]\r\n\r\n## Timeline\r\n\r\n| Phase | Start | End | Milestone |\r\n|-------|-------|-----|-----------|\r\n| Phase 1 | [Date] | [Date] | [Deliverable] |\r\n| Phase 2 | [Date] | [Date] | [Deliverable] |\r\n| Phase 3 | [Date] | [Date] | [Deliverable] |\r\n\r\n## Pricing\r\n\r\n| Item | Cost |\r\n|------|------|\r\n| [Service/Deliverable 1] | $[Amount] |\r\n| [Service/Deliverable 2] | $[Amount] |\r\n| **Total** | **$[Amount]** |\r\n\r\n## Terms & Conditions\r\n\r\n- Payment terms: [Net 30 / 50% upfront / etc.]\r\n- [Additional terms]\r\n\r\n## Next Steps\r\n\r\n[Describe how to proceed: sign-off process, kick-off meeting, etc.]\r\n\r\n---\r\n\r\n**[Your Name]** | [Title] | [Contact Info]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE821"
        },
        new()
        {
            Name = "Project Brief",
            Description = "Project overview with objectives and deliverables",
            Content = "# Project Brief: [Project Name]\r\n\r\n**Date:** [Date]\r\n**Project Lead:** [Name]\r\n**Stakeholders:** [Names]\r\n\r\n---\r\n\r\n## Objective\r\n\r\n[What is the goal of this project? What problem does it solve?]\r\n\r\n## Background\r\n\r\n[Context: why is this project being initiated now?]\r\n\r\n## Scope\r\n\r\n### In Scope\r\n- [Deliverable 1]\r\n- [Deliverable 2]\r\n- [Deliverable 3]\r\n\r\n### Out of Scope\r\n- [Explicitly excluded item 1]\r\n- [Explicitly excluded item 2]\r\n\r\n## Key Deliverables\r\n\r\n1. [Deliverable 1] — Due: [Date]\r\n2. [Deliverable 2] — Due: [Date]\r\n3. [Deliverable 3] — Due: [Date]\r\n\r\n## Timeline\r\n\r\n- **Kick-off:** [Date]\r\n- **Milestone 1:** [Date] — [Description]\r\n- **Milestone 2:** [Date] — [Description]\r\n- **Completion:** [Date]\r\n\r\n## Budget\r\n\r\n**Estimated budget:** $[Amount]\r\n\r\n## Risks & Mitigation\r\n\r\n| Risk | Impact | Mitigation |\r\n|------|--------|------------|\r\n| [Risk 1] | [High/Med/Low] | [Strategy] |\r\n| [Risk 2] | [High/Med/Low] | [Strategy] |\r\n\r\n## Success Criteria\r\n\r\n- [Measurable outcome 1]\r\n- [Measurable outcome 2]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE8A5"
        },
        new()
        {
            Name = "Standard Operating Procedure",
            Description = "Step-by-step process documentation",
            Content = "# SOP: [Procedure Name]\r\n\r\n**Department:** [Department]\r\n**Effective Date:** [Date]\r\n**Version:** [1.0]\r\n**Approved by:** [Name, Title]\r\n\r\n---\r\n\r\n## 1. Purpose\r\n\r\n[Why does this procedure exist? What does it ensure?]\r\n\r\n## 2. Scope\r\n\r\n[Who does this apply to? When should this procedure be followed?]\r\n\r\n## 3. Definitions\r\n\r\n- **[Term 1]:** [Definition]\r\n- **[Term 2]:** [Definition]\r\n\r\n## 4. Responsibilities\r\n\r\n| Role | Responsibility |\r\n|------|---------------|\r\n| [Role 1] | [What they do] |\r\n| [Role 2] | [What they do] |\r\n\r\n## 5. Procedure\r\n\r\n### 5.1 [Phase/Section Name]\r\n\r\n1. [Step 1 — detailed instruction]\r\n2. [Step 2 — detailed instruction]\r\n3. [Step 3 — detailed instruction]\r\n\r\n### 5.2 [Phase/Section Name]\r\n\r\n1. [Step 1 — detailed instruction]\r\n2. [Step 2 — detailed instruction]\r\n\r\n## 6. Safety / Compliance Notes\r\n\r\n- [Important safety or compliance requirement]\r\n- [Important safety or compliance requirement]\r\n\r\n## 7. Revision History\r\n\r\n| Version | Date | Author | Changes |\r\n|---------|------|--------|---------|\r\n| 1.0 | [Date] | [Author] | Initial release |",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE8D3"
        },
        new()
        {
            Name = "Resume / CV",
            Description = "Professional resume with sections for experience and skills",
            Content = "# [Your Full Name]\r\n\r\n[City, State] | [Phone] | [Email] | [LinkedIn/Portfolio URL]\r\n\r\n---\r\n\r\n## Professional Summary\r\n\r\n[2-3 sentences highlighting your experience, key skills, and career objective.]\r\n\r\n## Experience\r\n\r\n### [Job Title] — [Company Name]\r\n*[Start Date] – [End Date] | [Location]*\r\n\r\n- [Achievement or responsibility with quantified impact]\r\n- [Achievement or responsibility with quantified impact]\r\n- [Achievement or responsibility with quantified impact]\r\n\r\n### [Job Title] — [Company Name]\r\n*[Start Date] – [End Date] | [Location]*\r\n\r\n- [Achievement or responsibility with quantified impact]\r\n- [Achievement or responsibility with quantified impact]\r\n\r\n## Education\r\n\r\n### [Degree] in [Field]\r\n*[University Name] — [Graduation Year]*\r\n\r\n## Skills\r\n\r\n- **Technical:** [Skill 1, Skill 2, Skill 3]\r\n- **Tools:** [Tool 1, Tool 2, Tool 3]\r\n- **Languages:** [Language 1, Language 2]\r\n\r\n## Certifications\r\n\r\n- [Certification Name] — [Issuing Organization], [Year]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE77B"
        },
        new()
        {
            Name = "Cover Letter",
            Description = "Professional cover letter for job applications",
            Content = "[Your Name]\r\n[Your Address]\r\n[City, State ZIP]\r\n[Email] | [Phone]\r\n\r\n[Date]\r\n\r\n[Hiring Manager Name]\r\n[Company Name]\r\n[Company Address]\r\n[City, State ZIP]\r\n\r\nDear [Mr./Ms./Mx. Last Name],\r\n\r\n[Opening paragraph: State the position you're applying for, how you found it, and a compelling reason why you're a strong candidate.]\r\n\r\n[Body paragraph 1: Highlight your most relevant experience and achievements. Connect your background to the job requirements with specific examples.]\r\n\r\n[Body paragraph 2: Demonstrate your knowledge of the company and explain why you're excited about this opportunity. Show cultural fit.]\r\n\r\n[Closing paragraph: Reiterate your interest, mention enclosed resume, and provide a clear call to action (interview request).]\r\n\r\nSincerely,\r\n[Your Name]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE8D2"
        },
        new()
        {
            Name = "Short Story",
            Description = "Fiction template with narrative arc structure",
            Content = "[Title]\r\n\r\nby [Author Name]\r\n\r\n\r\n[Opening — Set the scene. Introduce the protagonist and their world. Establish tone and voice.]\r\n\r\n\r\n\r\n\r\n[Rising Action — Introduce the conflict or inciting incident. Build tension through a series of escalating events.]\r\n\r\n\r\n\r\n\r\n[Climax — The turning point. The moment of highest tension where the protagonist faces their greatest challenge.]\r\n\r\n\r\n\r\n\r\n[Falling Action — The aftermath of the climax. Begin resolving subplots and tensions.]\r\n\r\n\r\n\r\n\r\n[Resolution — Tie up loose ends. Show how the protagonist has changed. Leave the reader satisfied (or intentionally unsatisfied).]\r\n\r\n\r\n---\r\nWord count: [X]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE736"
        },
        new()
        {
            Name = "Poetry",
            Description = "Poetry template with stanza structure",
            Content = "[Title]\r\n\r\nby [Author Name]\r\n\r\n\r\n[First stanza — Set the image, mood, or theme]\r\n[Line 2]\r\n[Line 3]\r\n[Line 4]\r\n\r\n[Second stanza — Develop the theme, introduce tension or contrast]\r\n[Line 2]\r\n[Line 3]\r\n[Line 4]\r\n\r\n[Third stanza — Deepen or turn the poem in a new direction]\r\n[Line 2]\r\n[Line 3]\r\n[Line 4]\r\n\r\n[Final stanza — Resolve, reflect, or leave the reader with a lingering image]\r\n[Line 2]\r\n[Line 3]\r\n[Line 4]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE70F"
        },
        new()
        {
            Name = "Screenplay Scene",
            Description = "Screenplay format with scene heading, action, and dialogue",
            Content = "FADE IN:\r\n\r\nINT./EXT. [LOCATION] - [TIME OF DAY]\r\n\r\n[Action line: Describe what we see. Present tense. Keep it visual and concise.]\r\n\r\n[CHARACTER NAME enters/does something.]\r\n\r\n                    CHARACTER NAME\r\n          [Dialogue goes here. Keep it natural\r\n          and revealing of character.]\r\n\r\n                    CHARACTER NAME 2\r\n                       (parenthetical)\r\n          [Response dialogue.]\r\n\r\n[Action line: Describe the next beat of physical action or reaction.]\r\n\r\n                    CHARACTER NAME\r\n          [More dialogue.]\r\n\r\n[Final action line of the scene.]\r\n\r\nCUT TO:",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE8B2"
        },
        new()
        {
            Name = "Character Profile",
            Description = "Detailed character sheet for fiction writing",
            Content = "# Character Profile: [Character Name]\r\n\r\n## Basic Information\r\n\r\n- **Full Name:** [First Middle Last]\r\n- **Nickname(s):** [If any]\r\n- **Age:** [Age]\r\n- **Gender:** [Gender]\r\n- **Occupation:** [Job/Role]\r\n\r\n## Appearance\r\n\r\n- **Height/Build:** [Description]\r\n- **Hair:** [Color, style]\r\n- **Eyes:** [Color, distinctive features]\r\n- **Distinguishing Features:** [Scars, tattoos, mannerisms]\r\n- **Typical Clothing:** [Style description]\r\n\r\n## Personality\r\n\r\n- **Traits:** [3-5 key personality traits]\r\n- **Strengths:** [Internal strengths]\r\n- **Flaws:** [Internal weaknesses]\r\n- **Fears:** [What terrifies them]\r\n- **Desires:** [What they want most]\r\n\r\n## Backstory\r\n\r\n[2-3 paragraphs covering formative experiences, family background, and key events that shaped who they are today.]\r\n\r\n## Relationships\r\n\r\n- **[Character Name]:** [Relationship and dynamic]\r\n- **[Character Name]:** [Relationship and dynamic]\r\n\r\n## Character Arc\r\n\r\n- **Starting Point:** [Where they begin emotionally/psychologically]\r\n- **Key Turning Point:** [What changes them]\r\n- **End Point:** [Who they become by the story's end]\r\n\r\n## Voice & Speech Patterns\r\n\r\n[How do they talk? Formal/casual? Verbal tics? Favorite phrases?]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE77B"
        },
        new()
        {
            Name = "Research Paper",
            Description = "Academic paper with abstract, methodology, and references",
            Content = "# [Paper Title]\r\n\r\n**Authors:** [Author 1], [Author 2]\r\n**Affiliation:** [University/Institution]\r\n**Date:** [Date]\r\n\r\n---\r\n\r\n## Abstract\r\n\r\n[150-300 word summary of the research question, methodology, key findings, and conclusions.]\r\n\r\n**Keywords:** [keyword1, keyword2, keyword3, keyword4]\r\n\r\n## 1. Introduction\r\n\r\n[Introduce the research topic, state the problem, explain its significance, and outline the paper's structure.]\r\n\r\n## 2. Literature Review\r\n\r\n[Survey existing research. Identify gaps in current knowledge that your research addresses.]\r\n\r\n## 3. Methodology\r\n\r\n[Describe your research design, data collection methods, sample size, tools, and analysis approach.]\r\n\r\n## 4. Results\r\n\r\n[Present your findings objectively. Use tables, figures, and statistical analysis as needed.]\r\n\r\n## 5. Discussion\r\n\r\n[Interpret your results. How do they compare to existing literature? What are the implications? What are the limitations?]\r\n\r\n## 6. Conclusion\r\n\r\n[Summarize key findings, state contributions to the field, and suggest directions for future research.]\r\n\r\n## References\r\n\r\n1. [Author(s), Year. Title. Journal, Volume(Issue), Pages.]\r\n2. [Author(s), Year. Title. Journal, Volume(Issue), Pages.]\r\n3. [Author(s), Year. Title. Journal, Volume(Issue), Pages.]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE82D"
        },
        new()
        {
            Name = "Lab Report",
            Description = "Scientific lab report with methods and results",
            Content = "# Lab Report: [Experiment Title]\r\n\r\n**Course:** [Course Name/Number]\r\n**Instructor:** [Name]\r\n**Student:** [Your Name]\r\n**Date:** [Date]\r\n\r\n---\r\n\r\n## Abstract\r\n\r\n[Brief summary of the experiment's purpose, methods, key results, and conclusions.]\r\n\r\n## 1. Introduction\r\n\r\n[Background information and theory. State the hypothesis being tested.]\r\n\r\n**Hypothesis:** [Your hypothesis]\r\n\r\n## 2. Materials and Methods\r\n\r\n### Materials\r\n- [Material/Equipment 1]\r\n- [Material/Equipment 2]\r\n- [Material/Equipment 3]\r\n\r\n### Procedure\r\n1. [Step 1]\r\n2. [Step 2]\r\n3. [Step 3]\r\n\r\n## 3. Results\r\n\r\n[Present data in tables, graphs, or narrative form. Do not interpret yet.]\r\n\r\n| Trial | [Variable 1] | [Variable 2] | [Result] |\r\n|-------|-------------|-------------|---------|\r\n| 1 | [Value] | [Value] | [Value] |\r\n| 2 | [Value] | [Value] | [Value] |\r\n| 3 | [Value] | [Value] | [Value] |\r\n\r\n## 4. Discussion\r\n\r\n[Interpret results. Was the hypothesis supported? What sources of error existed? How do results compare to expected values?]\r\n\r\n## 5. Conclusion\r\n\r\n[Summarize findings and their significance. Suggest improvements for future experiments.]\r\n\r\n## References\r\n\r\n1. [Source 1]\r\n2. [Source 2]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE9D9"
        },
        new()
        {
            Name = "Technical Documentation",
            Description = "Software or product documentation with API reference",
            Content = "# [Project/Product Name]\r\n\r\n**Version:** [X.Y.Z]\r\n**Last Updated:** [Date]\r\n\r\n---\r\n\r\n## Overview\r\n\r\n[Brief description of what this project/product does and its primary use cases.]\r\n\r\n## Prerequisites\r\n\r\n- [Requirement 1 (e.g., Node.js 18+)]\r\n- [Requirement 2 (e.g., PostgreSQL 14+)]\r\n- [Requirement 3]\r\n\r\n## Installation\r\n\r\n```\r\n[Installation commands]\r\n```\r\n\r\n## Configuration\r\n\r\n| Variable | Description | Default |\r\n|----------|-------------|---------|\r\n| `[VAR_1]` | [Description] | `[default]` |\r\n| `[VAR_2]` | [Description] | `[default]` |\r\n\r\n## Usage\r\n\r\n### Basic Usage\r\n\r\n```\r\n[Example code or command]\r\n```\r\n\r\n### Advanced Usage\r\n\r\n```\r\n[Example code or command with options]\r\n```\r\n\r\n## API Reference\r\n\r\n### `[function/endpoint name]`\r\n\r\n**Description:** [What it does]\r\n**Parameters:**\r\n- `[param1]` ([type]) — [description]\r\n- `[param2]` ([type]) — [description]\r\n\r\n**Returns:** [Return type and description]\r\n\r\n## Troubleshooting\r\n\r\n### [Common Issue 1]\r\n**Cause:** [Why it happens]\r\n**Solution:** [How to fix it]\r\n\r\n### [Common Issue 2]\r\n**Cause:** [Why it happens]\r\n**Solution:** [How to fix it]\r\n\r\n## Contributing\r\n\r\n[Instructions for contributing to the project.]\r\n\r\n## License\r\n\r\n[License type]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE943"
        },
        new()
        {
            Name = "Changelog",
            Description = "Version history with categorized changes",
            Content = "# Changelog\r\n\r\nAll notable changes to this project will be documented in this file.\r\n\r\nThe format is based on [Keep a Changelog](https://keepachangelog.com/).\r\n\r\n---\r\n\r\n## [Unreleased]\r\n\r\n### Added\r\n- [New feature or capability]\r\n\r\n### Changed\r\n- [Modification to existing functionality]\r\n\r\n### Fixed\r\n- [Bug fix description]\r\n\r\n---\r\n\r\n## [X.Y.Z] - [YYYY-MM-DD]\r\n\r\n### Added\r\n- [New feature 1]\r\n- [New feature 2]\r\n\r\n### Changed\r\n- [Changed behavior 1]\r\n\r\n### Deprecated\r\n- [Feature that will be removed in a future version]\r\n\r\n### Removed\r\n- [Feature that was removed]\r\n\r\n### Fixed\r\n- [Bug fix 1]\r\n- [Bug fix 2]\r\n\r\n### Security\r\n- [Security-related fix]\r\n\r\n---\r\n\r\n## [X.Y.Z] - [YYYY-MM-DD]\r\n\r\n### Added\r\n- [Initial release features]",
            DocumentType = DocumentType.Markdown,
            Icon = "\uE70F"
        },
        new()
        {
            Name = "Social Media Post Pack",
            Description = "Multi-platform social media content variations",
            Content = "SOCIAL MEDIA POST PACK\r\nTopic: [Topic/Campaign]\r\nDate: [Date]\r\n\r\n=============================================\r\nTWITTER / X (280 characters max)\r\n=============================================\r\n\r\n[Concise, punchy message. Include a hook, key point, and CTA. Use 1-2 hashtags.]\r\n\r\n#[hashtag1] #[hashtag2]\r\n\r\n=============================================\r\nLINKEDIN (professional tone)\r\n=============================================\r\n\r\n[Opening hook line that stops the scroll.]\r\n\r\n[2-3 paragraphs with professional insight, personal experience, or industry commentary. Use line breaks for readability.]\r\n\r\n[Call to action: question to spark discussion, link to content, or invitation to connect.]\r\n\r\n#[hashtag1] #[hashtag2] #[hashtag3]\r\n\r\n=============================================\r\nINSTAGRAM (visual-first, caption below)\r\n=============================================\r\n\r\n[Visual description / image concept: What should the image or graphic show?]\r\n\r\nCaption:\r\n[Engaging opening line]\r\n\r\n[Body: storytelling, tips, or value-driven content. Use emojis sparingly for visual breaks.]\r\n\r\n[CTA: \"Save this for later\" / \"Tag someone who needs this\" / \"Link in bio\"]\r\n\r\n.\r\n.\r\n.\r\n#[hashtag1] #[hashtag2] #[hashtag3] #[hashtag4] #[hashtag5]\r\n\r\n=============================================\r\nFACEBOOK (community-focused)\r\n=============================================\r\n\r\n[Conversational opening that invites engagement.]\r\n\r\n[Body: provide value, tell a story, or share an update. Longer form is fine.]\r\n\r\n[CTA: Ask a question to drive comments.]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE725"
        },
        new()
        {
            Name = "Email Sequence",
            Description = "Multi-email nurture sequence for marketing",
            Content = "EMAIL SEQUENCE: [Sequence Name]\r\nGoal: [What this sequence should achieve]\r\nTrigger: [What event starts this sequence]\r\n\r\n=============================================\r\nEMAIL 1: WELCOME (Send immediately)\r\n=============================================\r\n\r\nSubject: [Welcome subject line]\r\n\r\nHi [First Name],\r\n\r\n[Welcome message — thank them, set expectations for what they'll receive.]\r\n\r\n[Deliver the promised value: link to download, resource, or next step.]\r\n\r\n[Brief introduction to who you are and what you do.]\r\n\r\n[CTA: one clear next action]\r\n\r\n[Sign-off]\r\n\r\n=============================================\r\nEMAIL 2: VALUE (Send Day 2)\r\n=============================================\r\n\r\nSubject: [Value-driven subject line]\r\n\r\nHi [First Name],\r\n\r\n[Provide genuinely useful content: a tip, insight, or resource related to their interest.]\r\n\r\n[Expand on the value with a brief story or example.]\r\n\r\n[CTA: link to blog post, video, or resource]\r\n\r\n[Sign-off]\r\n\r\n=============================================\r\nEMAIL 3: ENGAGEMENT (Send Day 4)\r\n=============================================\r\n\r\nSubject: [Curiosity-driven subject line]\r\n\r\nHi [First Name],\r\n\r\n[Share a case study, testimonial, or social proof.]\r\n\r\n[Connect their problem to your solution without being salesy.]\r\n\r\n[CTA: reply to this email, take a quiz, or watch a video]\r\n\r\n[Sign-off]\r\n\r\n=============================================\r\nEMAIL 4: CONVERSION (Send Day 7)\r\n=============================================\r\n\r\nSubject: [Urgency or benefit-driven subject line]\r\n\r\nHi [First Name],\r\n\r\n[Recap the value you've provided so far.]\r\n\r\n[Present your offer clearly: what they get, the price, the benefit.]\r\n\r\n[Address common objections.]\r\n\r\n[CTA: clear purchase/signup link with urgency if applicable]\r\n\r\n[Sign-off]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE715"
        },
        new()
        {
            Name = "Ad Copy",
            Description = "Advertising copy for multiple platforms",
            Content = "AD COPY BRIEF\r\nProduct/Service: [Name]\r\nTarget Audience: [Description]\r\nKey Benefit: [Primary value proposition]\r\nCTA: [Desired action]\r\n\r\n=============================================\r\nGOOGLE SEARCH AD\r\n=============================================\r\n\r\nHeadline 1 (30 chars): [Headline]\r\nHeadline 2 (30 chars): [Headline]\r\nHeadline 3 (30 chars): [Headline]\r\nDescription 1 (90 chars): [Description with key benefit and CTA]\r\nDescription 2 (90 chars): [Supporting description with social proof or feature]\r\n\r\n=============================================\r\nFACEBOOK / INSTAGRAM AD\r\n=============================================\r\n\r\nPrimary Text:\r\n[Hook: attention-grabbing first line]\r\n\r\n[Body: 2-3 sentences about the benefit and what makes it unique]\r\n\r\n[CTA: clear action with link]\r\n\r\nHeadline: [Short, punchy headline]\r\nLink Description: [Supporting text below headline]\r\n\r\n=============================================\r\nLINKEDIN SPONSORED POST\r\n=============================================\r\n\r\n[Professional hook relevant to the target audience's role or industry]\r\n\r\n[Value proposition: what problem does this solve for professionals?]\r\n\r\n[Social proof: stats, client names, or results]\r\n\r\n[CTA: Register / Download / Learn More]\r\n\r\n=============================================\r\nYOUTUBE PRE-ROLL (15 sec script)\r\n=============================================\r\n\r\n[0-3s] HOOK: [Attention-grabbing question or statement]\r\n[3-10s] VALUE: [What you offer and why it matters]\r\n[10-15s] CTA: [Visit URL / Click below / Sign up now]",
            DocumentType = DocumentType.PlainText,
            Icon = "\uE783"
        }
    };
}
