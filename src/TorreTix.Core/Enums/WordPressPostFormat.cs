/*
 * The ten WordPress post formats, with Standard first as the zero default.
 */
namespace TorreTix.Core.Enums;

public enum WordPressPostFormat
{
    Standard,
    Aside,
    Gallery,
    Link,
    Image,
    Quote,
    Status,
    Video,
    Audio,
    Chat
}
