/*
 * Immutable record holding a lookup's heading, abstract, definition, image link and related
 * content items.
 */
using TorreTix.Core.Models;

namespace TorreTix.Web.Services;

public record DuckDuckGoResult(
    string Heading,
    string AbstractText,
    string AbstractUrl,
    string AbstractSource,
    string Definition,
    string DefinitionUrl,
    string ImageUrl,
    IReadOnlyList<ContentItem> RelatedTopics
    );
