/*
 * Six resume section kinds, Summary through Projects, with no personal info entry.
 */
namespace TorreTix.Core.Enums;

public enum ResumeSectionType
{
    Summary,
    Experience,
    Education,
    Skills,
    Certifications,
    Projects
}
