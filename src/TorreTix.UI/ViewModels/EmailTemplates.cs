/*
 * Maps each email campaign template type to a starting body written as spintax, where each {a|b}
 * group lists alternatives split by bars and %name% is a placeholder. GetTemplate is a pure lookup
 * with no shared state. A type outside the six listed cases, such as an out-of-range cast of the
 * enum, gets an empty body rather than null, even though the declared return type allows null.
 */
using TorreTix.Core.Enums;

namespace TorreTix.UI.ViewModels;

/// <summary>Starting spintax bodies for the email campaign templates.</summary>
public static class EmailTemplates
{
    /// <summary>
    /// Line breaks in the bodies are \n escapes, so every template carries LF endings whatever the
    /// platform.
    /// </summary>
    public static string? GetTemplate(EmailTemplateType type) => type switch
    {
        EmailTemplateType.Newsletter => "{Hi|Hello|Hey} %name%,\n\n{Here is|This is} {this month's|our latest} {update|newsletter}.\n\n{Thanks for reading|See you next time}",
        EmailTemplateType.Promotional => "{Hi|Hello} %name%,\n\n{For a limited time|This week only}, {get|enjoy} {a discount|special savings} on {everything|our best sellers}.\n\n{Shop now|Claim your discount} before it ends.",
        EmailTemplateType.FollowUp => "{Hi|Hello} %name%,\n\n{Just following up on|I wanted to circle back on} my {last email|previous message}. {Did you have a chance to look at it|Any thoughts}?\n\n{Best|Thanks}",
        EmailTemplateType.Welcome => "{Welcome|Hi} %name%!\n\n{Thanks for joining|We're glad you signed up}. {Here is how to get started|Your first step is simple}: ...\n\n{Cheers|Warm regards}",
        EmailTemplateType.ReEngagement => "{Hi|Hello} %name%,\n\n{We miss you|It's been a while}! {Here's what you've missed|A lot has changed since your last visit}.\n\n{Come back and see|Take a look}.",
        EmailTemplateType.ColdOutreach => "{Hi|Hello} %name%,\n\n{I noticed|I came across} your company and {thought|figured} you might {be interested in|benefit from} {what we do|our service}.\n\n{Would you be open to|Do you have time for} a {quick|short} call {this week|next week}?\n\n{Best|Regards}",
        _ => string.Empty
    };
}
