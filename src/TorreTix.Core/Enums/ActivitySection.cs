/*
 * Lists the thirteen app sections as enum values, from Editor through Settings.
 */
namespace TorreTix.Core.Enums;

public enum ActivitySection
{
    Editor,
    Spintax,
    EmailMarketing,
    Resume,
    Thesaurus,
    Pdf,
    News,
    Browser,
    Scraper,
    Templates,
    Ai,
    WordPress,
    Settings
}
