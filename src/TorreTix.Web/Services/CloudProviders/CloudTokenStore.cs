/*
 * Stores and reads small text files by name in a per-user application data folder. Save turns the
 * text into UTF-8 bytes, on Windows tries to protect them for the current user, and writes them.
 * Load reads the bytes back, on Windows tries to unprotect them, and decodes them as UTF-8. Save,
 * Load and Delete each build their path through PathFor, and each logs and swallows any error
 * instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TorreTix.Core.Logging;

namespace TorreTix.Web.Services.CloudProviders;

/// <summary>
/// Persists OAuth tokens per provider under
/// <c>{AppData}/TorreTix/cloud/&lt;provider&gt;.json</c>.
/// On Windows the file is DPAPI-encrypted to the current user.
/// On other platforms it stores plain JSON.
/// </summary>
internal static class CloudTokenStore
{
    public static string CloudDirectory
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix", "cloud");
            // CreateDirectory does nothing when the folder already exists, so every path lookup
            // also makes sure the folder is there before a write.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string PathFor(string fileName) => Path.Combine(CloudDirectory, fileName);

    public static void Save(string fileName, string contents)
    {
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(contents);
            byte[] toWrite;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try { toWrite = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
                catch { toWrite = data; }   // fall back to plaintext rather than losing the token
            }
            else
            {
                toWrite = data;
            }
            File.WriteAllBytes(PathFor(fileName), toWrite);
        }
        catch (Exception ex) { FileLogger.LogError(ex, "CloudTokenStore.Save(" + fileName + ")"); }
    }

    public static string? Load(string fileName)
    {
        try
        {
            string path = PathFor(fileName);
            if (!File.Exists(path)) return null;
            byte[] raw = File.ReadAllBytes(path);
            byte[] data;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try { data = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser); }
                catch { data = raw; } // written as plaintext (or by another user)
            }
            else
            {
                data = raw;
            }
            // Load returns null both for a missing file and for any logged error, so callers
            // cannot tell the two cases apart.
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) { FileLogger.LogError(ex, "CloudTokenStore.Load(" + fileName + ")"); return null; }
    }

    public static void Delete(string fileName)
    {
        try
        {
            string path = PathFor(fileName);
            // A missing file is not an error here, and Delete then does nothing.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) { FileLogger.LogError(ex, "CloudTokenStore.Delete(" + fileName + ")"); }
    }
}
