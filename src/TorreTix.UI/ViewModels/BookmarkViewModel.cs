/*
 * Copies a bookmark entity's id, title, URL and optional folder name into read-only properties
 * when it is constructed.
 */
namespace TorreTix.UI.ViewModels;

public class BookmarkViewModel
{
    public int Id { get; }
    public string Title { get; }
    public string Url { get; }
    public string? FolderName { get; }

    public BookmarkViewModel(Data.Entities.BookmarkEntity entity)
    {
        Id = entity.Id;
        Title = entity.Title;
        Url = entity.Url;
        FolderName = entity.FolderName;
    }
}
