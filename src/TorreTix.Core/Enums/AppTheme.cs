/*
 * Two UI themes, Dark and Light; Dark is the zero default.
 */
namespace TorreTix.Core.Enums;

public enum AppTheme
{
    Dark,
    Light
}
