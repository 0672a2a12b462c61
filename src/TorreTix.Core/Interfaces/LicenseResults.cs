/*
 * Outcome records for license activation and validation: success flag, tier, expiry and error
 * text.
 */
namespace TorreTix.Core.Interfaces;

public sealed record LicenseActivationResult(bool Success, string? Tier, DateTime? ExpiresAt, string? ErrorMessage);

public sealed record LicenseValidationResult(bool IsValid, string? Tier, DateTime? ExpiresAt, string? ErrorMessage);
