/*
 * Six resume template identifiers, with Classic as the zero default.
 */
namespace TorreTix.Core.Enums;

public enum ResumeTemplateId
{
    Classic,
    Modern,
    Minimal,
    Professional,
    TechFocused,
    Executive
}
