/*
 * Exposes license state (pro flag, tier, key, expiry and status text) and async activation,
 * validation and deactivation, which return result objects or a success flag.
 */
namespace TorreTix.Core.Interfaces;

public interface ILicenseService
{
    bool IsProLicensed { get; }

    string LicenseTier { get; }

    string? LicenseKey { get; }

    DateTime? ExpiresAt { get; }

    string StatusMessage { get; }

    Task<LicenseActivationResult> ActivateAsync(string licenseKey);

    Task<LicenseValidationResult> ValidateAsync();

    Task<bool> DeactivateAsync();
}
