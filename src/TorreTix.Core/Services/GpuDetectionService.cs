/*
 * Reports the machine's main graphics adapter by running a Win32_VideoController query in a
 * PowerShell child process, and checks the application folder for GPU backend libraries. DetectGpu
 * parses a "name|bytes" line from the query output. When the memory size is unusable or capped, it
 * replaces it with an estimate taken from the adapter name. Any failure becomes null or false
 * instead of an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

public static class GpuDetectionService
{
    public static GpuInfo? DetectGpu()
    {
        try
        {
            // An NVIDIA card is taken first: a laptop lists its integrated graphics before it.
            var output = RunPowerShell(
                "Get-CimInstance Win32_VideoController | Sort-Object { $_.Name -notmatch 'NVIDIA' } | Select-Object -First 1 Name, AdapterRAM | ForEach-Object { $_.Name + '|' + $_.AdapterRAM }");

            if (string.IsNullOrWhiteSpace(output))
                return null;

            // Splitting at the first '|' only keeps any later '|' in the memory part, which then
            // fails to parse and counts as 0.
            var parts = output.Trim().Split('|', 2);
            if (parts.Length < 2)
                return null;

            var name = parts[0].Trim();
            var ramStr = parts[1].Trim();
            // A missing or unparseable size becomes 0 and so triggers the name estimate. Math.Max
            // then keeps the reported size unless the name gives a larger one: a capped value for
            // a name containing "4090" becomes 24 GiB, while an unknown model keeps the capped
            // value.
            if (!long.TryParse(ramStr, out var ram))
                ram = 0;

            // AdapterRAM is a 32-bit value that tops out near 4 GB, so a larger card is estimated from its name
            if (ram <= 0 || ram >= 0xFFF00000)
                ram = Math.Max(ram, EstimateVramFromName(name));

            var isNvidia = name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
            return new GpuInfo(name, ram, isNvidia);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when the base directory holds ggml-cuda.dll or any cublas64_*.dll. A llama.dll
    /// match alone never decides the result, and an IO error gives false.
    /// </summary>
    public static bool IsCudaBackendAvailable()
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var pattern in new[] { "llama.dll", "ggml-cuda.dll", "cublas64_*.dll" })
            {
                var files = Directory.GetFiles(baseDir, pattern);
                if (pattern != "llama.dll" && files.Length > 0)
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static string RunPowerShell(string command)
    {
        // The command is placed inside double quotes, so it must use only single quotes itself, as
        // the query above does.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = $"-NoProfile -NonInteractive -Command \"{command}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        });

        if (process is null)
            return string.Empty;

        // Standard output is read to the end before waiting, because ReadToEnd returns only when
        // the process closes the stream.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(5000);
        return output;
    }

    private static long EstimateVramFromName(string name)
    {
        var match = Regex.Match(name, @"(\d+)\s*GB", RegexOptions.IgnoreCase);
        // An explicit size in the name wins: "6 GB" gives 6 × 1024³ = 6442450944, and the long
        // cast keeps sizes above 2 GB from overflowing int. Without an explicit size, model
        // numbers are checked in order, and 0 means unknown.
        if (match.Success && int.TryParse(match.Groups[1].Value, out var gb))
            return (long)gb * 1024 * 1024 * 1024;

        if (name.Contains("4090"))
            return 24L * 1024 * 1024 * 1024;
        if (name.Contains("4080"))
            return 16L * 1024 * 1024 * 1024;
        if (name.Contains("4070"))
            return 12L * 1024 * 1024 * 1024;
        if (name.Contains("4060"))
            return 8L * 1024 * 1024 * 1024;
        if (name.Contains("3090"))
            return 24L * 1024 * 1024 * 1024;
        if (name.Contains("3080"))
            return 10L * 1024 * 1024 * 1024;
        if (name.Contains("3070"))
            return 8L * 1024 * 1024 * 1024;
        if (name.Contains("3060"))
            return 12L * 1024 * 1024 * 1024;

        return 0;
    }
}
