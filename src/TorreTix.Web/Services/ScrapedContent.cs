/*
 * Immutable record holding a page's title, cleaned content and URL, whether it came from cache,
 * and the outcome.
 */
namespace TorreTix.Web.Services
{
    public record ScrapedContent(
        string Title,
        string CleanedContent,
        string Url,
        bool IsFromCache,
        bool IsSuccess,
        string ErrorMessage);
}
