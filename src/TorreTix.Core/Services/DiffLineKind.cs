/*
 * Marks a diff line as unchanged, removed or added.
 */
namespace TorreTix.Core.Services;

public enum DiffLineKind
{
    Unchanged,
    Removed,
    Added
}
