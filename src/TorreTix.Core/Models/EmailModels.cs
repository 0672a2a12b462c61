/*
 * Data classes for bulk e-mail: recipients with their own variables, the result of each send,
 * progress counts, a final report, saved campaigns and the settings a plugin asks for.
 */
using TorreTix.Core.Enums;

namespace TorreTix.Core.Models;

/// <summary>
/// Variables is get-only and compares keys ignoring case, so "Name" and "name" address the same
/// value; callers fill the dictionary each instance creates.
/// </summary>
public class EmailRecipient
{
    public string Email { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>Per-recipient values for the campaign's placeholders.</summary>
    public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Subject is settable after creation while the other members are init-only, so a result can be
/// built first and given its subject later.
/// </summary>
public class EmailSendResult
{
    public bool IsSuccess { get; init; }

    public string RecipientEmail { get; init; } = string.Empty;

    /// <summary>The subject as sent (spun for this recipient), filled in by EmailSendingService.</summary>
    public string Subject { get; set; } = string.Empty;

    public string? ErrorMessage { get; init; }

    public DateTime SentAt { get; init; }
}

/// <summary>
/// Counts of sent and failed messages out of Total, plus the recipient being handled.
/// </summary>
public class EmailSendProgress
{
    public int Sent { get; init; }

    public int Failed { get; init; }

    public int Total { get; init; }

    public string CurrentRecipient { get; init; } = string.Empty;
}

public class EmailSendReport
{
    public int TotalSent { get; init; }

    public int TotalFailed { get; init; }

    public TimeSpan Duration { get; init; }

    public IReadOnlyList<EmailSendResult> Results { get; init; } = [];
}

public class EmailCampaign
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string FromName { get; set; } = string.Empty;

    public string FromEmail { get; set; } = string.Empty;

    public string SubjectLine { get; set; } = string.Empty;

    public string BodyContent { get; set; } = string.Empty;

    public EmailTemplateType TemplateType { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime ModifiedAt { get; set; }

    /// <summary>
    /// Nullable, like LastScoredAt, so a campaign can exist without a score.
    /// </summary>
    public int? DeliverabilityScore { get; set; }

    public DateTime? LastScoredAt { get; set; }
}

/// <summary>A setting a plugin asks the user for.</summary>
public class PluginSettingDefinition
{
    public string Key { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string DefaultValue { get; init; } = string.Empty;

    public bool IsSecret { get; init; }
}
