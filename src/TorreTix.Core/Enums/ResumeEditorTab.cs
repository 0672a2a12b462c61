/*
 * Ten resume editor tabs, from personal info through preview, optimize and tailor.
 */
namespace TorreTix.Core.Enums;

public enum ResumeEditorTab
{
    PersonalInfo,
    Experience,
    Education,
    Skills,
    Summary,
    Certifications,
    Projects,
    Preview,
    Optimize,
    Tailor
}
