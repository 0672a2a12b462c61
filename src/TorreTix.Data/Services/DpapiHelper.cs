using System.Security.Cryptography;
using System.Text;

namespace TorreTix.Data.Services;

/// <summary>
/// Thin wrapper around Windows DPAPI (Current-User scope) used to encrypt/decrypt
/// secrets before they are persisted.
///
/// Stored values carry the "secret::" prefix so that plaintext values without the
/// prefix are passed through unchanged on reads.
///
/// On non-Windows platforms Protect returns the value unchanged and Unprotect returns
/// an empty string for prefixed values.
/// </summary>
internal static class DpapiHelper
{
    /// <summary>
    /// This prefix is the only marker of ciphertext. A plaintext value that already starts with it
    /// is stored unencrypted by Protect, and Unprotect will try to decrypt it and return empty on
    /// failure.
    /// </summary>
    public const string CipherPrefix = "secret::";

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> using DPAPI (Current-User scope) and returns
    /// the Base64-encoded ciphertext with the <see cref="CipherPrefix"/> prefix.
    /// Returns the plaintext unchanged when it is empty or already prefixed.
    /// </summary>
    public static string Protect(string plaintext)
    {
        // Null or empty is returned as given, so nothing ever gets the prefix.
        if (string.IsNullOrEmpty(plaintext)) return plaintext;

        // Already encrypted — avoid double-wrapping.
        if (plaintext.StartsWith(CipherPrefix, StringComparison.Ordinal)) return plaintext;

        if (!OperatingSystem.IsWindows()) return plaintext; // no-op on non-Windows

        try
        {
            var raw   = Encoding.UTF8.GetBytes(plaintext);
            // CurrentUser scope with no entropy means only the same Windows user can decrypt the
            // result.
            var cipher = ProtectedData.Protect(raw, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return CipherPrefix + Convert.ToBase64String(cipher);
        }
        catch
        {
            // If DPAPI fails for any reason, fall back to plaintext so the app stays functional.
            return plaintext;
        }
    }

    /// <summary>
    /// Decrypts <paramref name="stored"/> (Base64 with <see cref="CipherPrefix"/>) back to
    /// plaintext. Returns the value unchanged when it has no prefix (plaintext or empty).
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored;

        // Unprefixed value is plaintext — return as-is.
        if (!stored.StartsWith(CipherPrefix, StringComparison.Ordinal)) return stored;

        // Any prefixed value that cannot be decrypted, here or in the catch below, becomes an
        // empty string and never the Base64 text.
        if (!OperatingSystem.IsWindows()) return string.Empty;

        try
        {
            // Malformed Base64 throws FormatException, which the catch turns into an empty string.
            var cipher = Convert.FromBase64String(stored[CipherPrefix.Length..]);
            var plain  = ProtectedData.Unprotect(cipher, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Decryption can fail if the ciphertext was created by a different user or machine.
            return string.Empty;
        }
    }
}
