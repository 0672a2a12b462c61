/*
 * Carries one feed health check's outcome, timing, item count and error.
 */
namespace TorreTix.Web.Services;

public record FeedHealthResult(
    bool IsHealthy,
    int ResponseTimeMs,
    int ItemCount,
    string? ErrorMessage);
