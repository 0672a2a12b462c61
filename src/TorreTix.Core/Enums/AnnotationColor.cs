/*
 * Four annotation highlight colors: yellow, green, blue and pink.
 */
namespace TorreTix.Core.Enums;

public enum AnnotationColor
{
    Yellow,
    Green,
    Blue,
    Pink
}
