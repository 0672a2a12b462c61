namespace TorreTix.Core.Interfaces;

/// <summary>
/// A resolved snippet body plus its Id, returned by an <see cref="ISnippetSource"/>.
/// </summary>
public sealed record SnippetLookupResult(int Id, string Body);
