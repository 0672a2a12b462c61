namespace TorreTix.Core.Interfaces;

/// <summary>A file kept by a cloud storage provider.</summary>
public sealed record CloudFileInfo(string Path, string Name, long Size, DateTime ModifiedAt, string Etag);
