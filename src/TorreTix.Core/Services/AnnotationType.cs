/*
 * Three annotation kinds: Insert, Delete and Comment; Insert is zero.
 */
namespace TorreTix.Core.Services;

public enum AnnotationType
{
    Insert,
    Delete,
    Comment
}
