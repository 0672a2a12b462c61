/*
 * Two WordPress view tabs, Main and Publish, with Main as zero.
 */
namespace TorreTix.Core.Enums;

public enum WordPressTab
{
    Main,
    Publish
}
