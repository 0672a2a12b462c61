/*
 * Finds a file's relative path by file name within a workspace, or returns null.
 */
namespace TorreTix.Core.Services;

public interface IDocumentIndexLookup
{
    Task<string?> FindRelativePathByFileNameAsync(int workspaceId, string fileName);
}
