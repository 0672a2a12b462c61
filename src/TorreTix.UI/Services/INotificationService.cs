/*
 * Contract for showing a notification made of a title and a message.
 */
using TorreTix.UI.ViewModels;
using TorreTix.UI.Services;
namespace TorreTix.UI.Services;

public interface INotificationService
{
    void Notify(string title, string message);
}
