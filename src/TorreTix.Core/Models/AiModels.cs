namespace TorreTix.Core.Models;

/// <summary>An image sent to a vision-capable model with the prompt.</summary>
public sealed record LlmImageAttachment(byte[] Data, string MediaType, string FileName)
{
    public string ToBase64() => Convert.ToBase64String(Data);
}

/// <summary>The machine's graphics card, for local model offloading.</summary>
public sealed record GpuInfo(string Name, long VramBytes, bool IsNvidia)
{
    private const long Gb = 1024L * 1024 * 1024;

    /// <summary>
    /// Rounds to whole GB: 7.8 GB of VRAM shows as "8 GB".
    /// </summary>
    public string VramLabel => VramBytes <= 0 ? "unknown VRAM" : $"{Math.Round((double)VramBytes / Gb)} GB";

    /// <summary>Layers to offload to the GPU: about four per GB of VRAM, keeping 1 GB free.</summary>
    public int SuggestedGpuLayers => VramBytes <= Gb ? 0 : (int)Math.Min(99, (VramBytes - Gb) * 4 / Gb);
}

/// <summary>A local model the user can download.</summary>
public class ModelCatalogEntry
{
    public string Id { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string SizeLabel { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public string DownloadUrl { get; init; } = string.Empty;

    public int RecommendedRamGb { get; init; }
}
