/*
 * Turns an AI task, its input text and an optional task parameter into one plain-text prompt, and
 * picks which provider to use. Build maps the task to an instruction sentence. It then folds the
 * trimmed parameter either into that sentence or onto a line after it. Finally it joins an
 * optional system prompt, the instruction and the input, with blank lines between them.
 * SelectActive takes services in priority order and returns the first one whose model is loaded.
 * The three provider services in these files call Build with a null system prompt.
 */
using System.Text;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;

namespace TorreTix.Core.Services;

/// <summary>Builds the prompt for each AI task and picks the provider that is ready.</summary>
public static class LlmPromptBuilder
{
    /// <summary>
    /// Builds a prompt: the optional system prompt (persona), the task's instruction and the input.
    /// <paramref name="customPrompt"/> carries the task's parameter: the instruction for Custom,
    /// the target language, the tone, or the job description to tailor a resume to.
    /// </summary>
    public static string Build(LlmTask task, string inputText, string? customPrompt = null, string? systemPrompt = null)
    {
        // A blank or whitespace-only parameter becomes null, so the switch's defaults ("English",
        // "professional") apply and nothing is appended below; otherwise it is trimmed, so "
        // French " becomes "French".
        var extra = string.IsNullOrWhiteSpace(customPrompt) ? null : customPrompt.Trim();
        // Tasks not listed fall through to the generic instruction. For ResumeTailor with no
        // parameter, the null interpolates as empty text, so the instruction ends at "Job
        // description:" with nothing after it.
        var instruction = task switch
        {
            LlmTask.Rewrite => "Rewrite the following text so it reads clearly and naturally. Keep its meaning.",
            LlmTask.Expand => "Expand the following text with more detail and examples. Keep its tone.",
            LlmTask.Summarize => "Summarize the following text in a few sentences.",
            LlmTask.GrammarFix => "Correct the grammar, spelling and punctuation of the following text. Return only the corrected text.",
            LlmTask.SpintaxGenerate => "Rewrite the following text as spintax: put alternative words and phrases in braces separated by pipes, e.g. {Hello|Hi|Hey}. Return only the spintax.",
            LlmTask.Listicle => "Turn the following text into a list article with a title and numbered points.",
            LlmTask.Translate => $"Translate the following text into {extra ?? "English"}. Return only the translation.",
            LlmTask.ToneAdjust => $"Rewrite the following text in a {extra ?? "professional"} tone. Keep its meaning.",
            LlmTask.Custom => extra ?? "Follow the instructions in the following text.",
            LlmTask.EmailSubjectLine => "Write five short, compelling e-mail subject lines for the following e-mail, one per line.",
            LlmTask.EmailBody => "Write a clear, friendly marketing e-mail body based on the following notes.",
            LlmTask.ResumeOptimize => "Rewrite the following resume content with strong action verbs and measurable results.",
            LlmTask.ResumeTailor => $"Tailor the following resume to the job description below. Keep the same JSON structure and return only JSON.\n\nJob description:\n{extra}",
            LlmTask.WordPressPost => "Write a complete blog post in HTML (headings and paragraphs) about the following topic.",
            LlmTask.WordPressSeo => "Suggest an SEO title, a meta description (under 160 characters), a URL slug and five keywords for the following post.",
            LlmTask.ArticleSummarize => "Summarize the following article in a short paragraph followed by its key points as bullets.",
            LlmTask.ThesaurusContext => "List synonyms for the following word or phrase that fit its context, comma-separated.",
            LlmTask.InlineCompletion => "Continue the following text with the next sentence or two. Return only the continuation.",
            LlmTask.DescribeImage => "Describe the attached image in detail.",
            LlmTask.OcrImage => "Extract all the text in the attached image. Return only the text.",
            LlmTask.AnalyzeChart => "Interpret the attached chart: what it shows, its trends and notable values.",
            LlmTask.Brainstorm => "Brainstorm ideas to develop the following text further, as a bulleted list.",
            _ => "Process the following text."
        };
        // These four tasks already placed the parameter inside their instruction, so they are
        // excluded to avoid repeating it. For any other task a parameter goes on its own line:
        // Summarize with "Use bullets" gives the summary sentence, then a newline, then "Use
        // bullets".
        if (extra != null && task is not (LlmTask.Translate or LlmTask.ToneAdjust or LlmTask.Custom or LlmTask.ResumeTailor))
        {
            instruction += "\n" + extra;
        }

        var prompt = new StringBuilder();
        // Only a non-blank system prompt adds a leading block, trimmed and followed by an empty
        // line.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            prompt.AppendLine(systemPrompt.Trim()).AppendLine();
        }
        // The result reads: optional system block, instruction, empty line, input; a null input
        // leaves the prompt ending right after that empty line.
        prompt.AppendLine(instruction).AppendLine();
        prompt.Append(inputText ?? string.Empty);
        return prompt.ToString();
    }

    /// <summary>The first service with a loaded model, or null when none is ready.</summary>
    public static ILlmService? SelectActive(params ILlmService?[] services)
        => services.FirstOrDefault(s => s is { IsModelLoaded: true });
}
