/*
 * Four WordPress post statuses, draft, publish, pending and private; Draft is zero.
 */
namespace TorreTix.Core.Enums;

public enum WordPressPostStatus
{
    Draft,
    Publish,
    Pending,
    Private
}
