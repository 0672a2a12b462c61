/*
 * Immutable settings choosing an AI provider, with optional model identifiers and endpoint.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

public record AiProviderConfig(
    AiProvider Provider,
    string? ModelId = null,
    string? ModelPath = null,
    string? OllamaEndpoint = "http://localhost:11434"
);
