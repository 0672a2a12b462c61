/*
 * Seven starter email template types, with Blank as the zero default.
 */
namespace TorreTix.Core.Enums;

public enum EmailTemplateType
{
    Blank,
    Newsletter,
    Promotional,
    FollowUp,
    Welcome,
    ReEngagement,
    ColdOutreach
}
