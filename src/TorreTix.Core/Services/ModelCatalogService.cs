/*
 * Holds a fixed list of four downloadable model entries and maps each entry to a file under a
 * per-user application-data folder. The list is static, so every instance shares it, and
 * GetCatalog hands out that same list. GetModelPath joins the folder with an entry's FileName.
 * IsDownloaded looks an entry up by Id and checks whether that file exists. ModelDownloadService
 * writes its finished files through GetModelPath, so both classes agree on where an installed
 * model lives.
 */
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>
/// The local GGUF models offered for download (small instruction-tuned models, 4-bit
/// quantized) and where they are kept: $AppData/TorreTix/models.
/// </summary>
public class ModelCatalogService
{
    /// <summary>
    /// Id is the key IsDownloaded matches on and FileName fixes the path on disk, so changing
    /// either makes an already downloaded file read as missing.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogEntry> Catalog =
    [
        new ModelCatalogEntry
        {
            Id = "llama-3.2-1b-instruct",
            DisplayName = "Llama 3.2 1B Instruct",
            Description = "Smallest and fastest; fine for rewording, summaries and subject lines.",
            SizeLabel = "0.8 GB",
            FileName = "Llama-3.2-1B-Instruct-Q4_K_M.gguf",
            DownloadUrl = "https://huggingface.co/bartowski/Llama-3.2-1B-Instruct-GGUF/resolve/main/Llama-3.2-1B-Instruct-Q4_K_M.gguf",
            RecommendedRamGb = 4
        },
        new ModelCatalogEntry
        {
            Id = "qwen2.5-1.5b-instruct",
            DisplayName = "Qwen 2.5 1.5B Instruct",
            Description = "Small multilingual model; good for translation and short drafts.",
            SizeLabel = "1.1 GB",
            FileName = "qwen2.5-1.5b-instruct-q4_k_m.gguf",
            DownloadUrl = "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf",
            RecommendedRamGb = 4
        },
        new ModelCatalogEntry
        {
            Id = "llama-3.2-3b-instruct",
            DisplayName = "Llama 3.2 3B Instruct",
            Description = "Balanced quality and speed for everyday writing tasks.",
            SizeLabel = "2.0 GB",
            FileName = "Llama-3.2-3B-Instruct-Q4_K_M.gguf",
            DownloadUrl = "https://huggingface.co/bartowski/Llama-3.2-3B-Instruct-GGUF/resolve/main/Llama-3.2-3B-Instruct-Q4_K_M.gguf",
            RecommendedRamGb = 8
        },
        new ModelCatalogEntry
        {
            Id = "phi-3-mini-4k-instruct",
            DisplayName = "Phi-3 Mini 4K Instruct",
            Description = "Strong reasoning for its size; longer answers and blog posts.",
            SizeLabel = "2.4 GB",
            FileName = "Phi-3-mini-4k-instruct-q4.gguf",
            DownloadUrl = "https://huggingface.co/microsoft/Phi-3-mini-4k-instruct-gguf/resolve/main/Phi-3-mini-4k-instruct-q4.gguf",
            RecommendedRamGb = 8
        }
    ];

    /// <summary>
    /// Worked out once per instance; the folder is not created here, and DownloadModelAsync creates
    /// it before writing.
    /// </summary>
    public string ModelsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TorreTix", "models");

    public IReadOnlyList<ModelCatalogEntry> GetCatalog() => Catalog;

    public string GetModelPath(ModelCatalogEntry entry) => Path.Combine(ModelsDirectory, entry.FileName);

    /// <summary>
    /// An unknown id gives false, as does a download still under its ".download" name, since only
    /// the final file name is checked; with duplicate Ids the first entry wins.
    /// </summary>
    public bool IsDownloaded(string id)
        => Catalog.FirstOrDefault(e => e.Id == id) is { } entry && File.Exists(GetModelPath(entry));
}
