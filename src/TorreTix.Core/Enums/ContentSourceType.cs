/*
 * Nine content source kinds, from RSS feeds and news services to web scraping.
 */
namespace TorreTix.Core.Enums;

public enum ContentSourceType
{
    RssFeed,
    GoogleNews,
    GoogleTrends,
    HackerNews,
    Reddit,
    NewsApi,
    Wikipedia,
    DuckDuckGo,
    WebScrape
}
