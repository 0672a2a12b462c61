/*
 * Twenty-two kinds of LLM request, spanning text editing, email, resume, WordPress, thesaurus,
 * inline completion and image analysis tasks.
 */
namespace TorreTix.Core.Enums;

public enum LlmTask
{
    Rewrite,
    Expand,
    Summarize,
    GrammarFix,
    SpintaxGenerate,
    Listicle,
    Translate,
    ToneAdjust,
    Custom,
    EmailSubjectLine,
    EmailBody,
    ResumeOptimize,
    ResumeTailor,
    WordPressPost,
    WordPressSeo,
    ArticleSummarize,
    ThesaurusContext,
    InlineCompletion,
    DescribeImage,
    OcrImage,
    AnalyzeChart,
    Brainstorm
}
