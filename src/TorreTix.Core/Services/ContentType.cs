/*
 * Five content genres, with General as the zero default, followed by technical, fiction, news and
 * academic.
 */
namespace TorreTix.Core.Services;

public enum ContentType
{
    General,
    Technical,
    Fiction,
    News,
    Academic
}
