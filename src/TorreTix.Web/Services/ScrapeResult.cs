/*
 * Immutable outcome of fetching a page: its HTML, title, text, success flag and error message.
 */
namespace TorreTix.Web.Services;

public record ScrapeResult(
    string Html,
    string Title,
    string Text,
    bool IsSuccess,
    string ErrorMessage);
