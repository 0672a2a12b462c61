/*
 * Document template categories: five named kinds plus Custom.
 */
namespace TorreTix.Core.Enums;

public enum DocumentTemplateCategory
{
    BlogPost,
    EmailNewsletter,
    PressRelease,
    ProductDescription,
    MeetingNotes,
    Custom
}
