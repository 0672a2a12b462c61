/*
 * Three severity levels, ordered Error (0), Warning (1), Info (2).
 */
namespace TorreTix.Core.Enums;

public enum GrammarSeverity
{
    Error,
    Warning,
    Info
}
