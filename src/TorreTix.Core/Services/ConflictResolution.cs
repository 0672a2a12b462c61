/*
 * Outcomes of resolving a conflict: keep local, keep remote, keep both, or merged.
 */
namespace TorreTix.Core.Services;

public enum ConflictResolution
{
    KeepLocal,
    KeepRemote,
    KeepBoth,
    Merged
}
