/*
 * Drives the AI writing assistant panel: it picks one of four language-model backends from
 * SelectedProvider, downloads, loads and deletes local models, and connects to Ollama models.
 * RunTask turns the input text, the chosen task and an optional persona into a prompt, then
 * streams the reply into the Messages transcript. When a ChatRepository is supplied, each exchange
 * is also stored as a conversation that can be listed, reopened or deleted. Selections such as GPU
 * layers, target language, tone and last persona are written to ISettingsService as they change
 * and read back in the constructor or when personas load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Core.Utilities;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using System.IO;

namespace TorreTix.UI.ViewModels;

public partial class AiViewModel : ObservableObject
{
    /// <summary>
    /// Backends that ActiveService chooses between; the built-in one is also used directly for
    /// loading, unloading and GPU layer settings.
    /// </summary>
    private readonly LlamaSharpLlmService _builtInService;
    private readonly OllamaLlmService _ollamaService;
    private readonly OpenAiLlmService _openAiService;
    private readonly AnthropicLlmService _anthropicService;
    private readonly ModelCatalogService _catalogService;
    private readonly ModelDownloadService _downloadService;
    private readonly IFileDialogService _fileDialogService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Both repositories are optional; when null, persona and conversation features quietly do
    /// nothing.
    /// </summary>
    private readonly ChatRepository? _chatRepository;
    private readonly LlmPersonaRepository? _personaRepository;
    /// <summary>
    /// Zero means no stored conversation yet; EnsureConversationAsync creates one on the next
    /// RunTask, and clearing, starting new or deleting the active conversation resets it to zero.
    /// </summary>
    private int _activeConversationId;
    /// <summary>
    /// Set only while LoadPersonasAsync restores the saved persona, so OnSelectedPersonaChanged
    /// does not write the same id straight back to settings.
    /// </summary>
    private bool _suppressPersonaPersist;

    public ObservableCollection<AiMessage> Messages { get; } = new();
    public ObservableCollection<ModelCatalogItemViewModel> CatalogModels { get; } = new();
    public ObservableCollection<string> OllamaModels { get; } = new();
    public ObservableCollection<ConversationListItem> Conversations { get; } = new();

    [ObservableProperty] private ObservableCollection<LlmPersonaEntity> _personas = new();
    [ObservableProperty] private LlmPersonaEntity? _selectedPersona;
    [ObservableProperty] private string _modelStatus = "No model loaded";
    [ObservableProperty] private ConversationListItem? _selectedConversation;
    [ObservableProperty] private bool _showConversationSidebar = false;
    /// <summary>
    /// Changing the provider runs OnSelectedProviderChanged, which refreshes the model status and
    /// whether images can be attached.
    /// </summary>
    [ObservableProperty] private AiProvider _selectedProvider = AiProvider.BuiltIn;
    [ObservableProperty] private bool _isModelLoaded;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _downloadProgress;
    [ObservableProperty] private string _downloadStatus = string.Empty;
    [ObservableProperty] private int _gpuLayerCount;
    [ObservableProperty] private string _gpuInfoText = "Detecting GPU...";
    [ObservableProperty] private string _inputText = string.Empty;
    [ObservableProperty] private string _customPrompt = string.Empty;
    [ObservableProperty] private LlmTask _selectedTask = LlmTask.Rewrite;
    [ObservableProperty] private string _targetLanguage = "Spanish";
    [ObservableProperty] private string _targetTone = "Professional";
    [ObservableProperty] private ModelCatalogItemViewModel? _selectedCatalogModel;
    [ObservableProperty] private string? _selectedOllamaModel;
    [ObservableProperty] private bool _isOllamaConnected;
    [ObservableProperty] private string _ollamaStatus = "Not connected";
    [ObservableProperty] private ObservableCollection<LlmImageAttachment> _attachedImages = new();
    [ObservableProperty] private bool _canAttachImages;
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; AttachImageAsync rejects any file longer than this.
    /// </summary>
    public const int MaxImageBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Generation and download each have their own cancellation, so cancelling one never stops the
    /// other; Restart hands out the token for a new run.
    /// </summary>
    private readonly RestartableCancellation _generationCancellation = new();
    private readonly RestartableCancellation _downloadCancellation = new();

    /// <summary>
    /// Raised by InsertToEditor with the text of the latest assistant reply.
    /// </summary>
    public event EventHandler<string>? InsertToEditorRequested;

    /// <summary>
    /// Provider values without a matching arm fall back to the built-in service.
    /// </summary>
    private ILlmService ActiveService => SelectedProvider switch
    {
        AiProvider.BuiltIn => _builtInService,
        AiProvider.Ollama => _ollamaService,
        AiProvider.OpenAi => _openAiService,
        AiProvider.Anthropic => _anthropicService,
        _ => _builtInService
    };

    public ILlmService ActiveLlmService => ActiveService;

    public AiViewModel(LlamaSharpLlmService builtInService, OllamaLlmService ollamaService, OpenAiLlmService openAiService, AnthropicLlmService anthropicService, ModelCatalogService catalogService, ModelDownloadService downloadService, IFileDialogService fileDialogService, ISettingsService settingsService, ChatRepository? chatRepository = null, LlmPersonaRepository? personaRepository = null)
    {
        _builtInService = builtInService;
        _ollamaService = ollamaService;
        _openAiService = openAiService;
        _anthropicService = anthropicService;
        _catalogService = catalogService;
        _downloadService = downloadService;
        _fileDialogService = fileDialogService;
        _settingsService = settingsService;
        _chatRepository = chatRepository;
        _personaRepository = personaRepository;

        // Each assignment also runs its change handler, so the loaded values are written back to
        // settings and GpuLayerCount is pushed to the built-in service.
        GpuLayerCount = _settingsService.Get("AiGpuLayerCount", 0);
        TargetLanguage = _settingsService.Get("AiTargetLanguage", "Spanish");
        TargetTone = _settingsService.Get("AiTargetTone", "Professional");

        RefreshCatalog();
        DetectGpu();
        UpdateCanAttachImages();

        if (_personaRepository is not null)
        {
            // Started without awaiting; LoadPersonasAsync catches its own exceptions, so a failure
            // cannot surface here.
            _ = LoadPersonasAsync();
        }
    }

    /// <summary>
    /// Replaces the Personas contents with the repository's list, then reselects the persona whose
    /// id was last saved; if no id is saved or the id is no longer present, the selection stays as
    /// it was.
    /// </summary>
    public async Task LoadPersonasAsync()
    {
        if (_personaRepository is null) return;
        try
        {
            var list = await _personaRepository.GetAllAsync();
            Personas.Clear();
            foreach (var p in list)
                Personas.Add(p);

            // Zero is the default and also what OnSelectedPersonaChanged stores when the selection
            // is cleared, so it means no persona.
            int lastId = _settingsService.Get("LastUsedPersonaId", 0);
            if (lastId > 0)
            {
                var match = Personas.FirstOrDefault(p => p.Id == lastId);
                if (match is not null)
                {
                    _suppressPersonaPersist = true;
                    SelectedPersona = match;
                    _suppressPersonaPersist = false;
                }
            }
        }
        catch (Exception)
        {
            // Persona load failed; app remains usable.
        }
    }

    /// <summary>
    /// Returns null without a persona repository; edits made in the manager trigger a reload, so
    /// this panel's list and selection stay current.
    /// </summary>
    public PersonaManagerViewModel? CreatePersonaManagerViewModel()
    {
        if (_personaRepository is null) return null;
        var vm = new PersonaManagerViewModel(_personaRepository);
        vm.PersonasChanged += async (_, _) => await LoadPersonasAsync();
        return vm;
    }

    partial void OnSelectedPersonaChanged(LlmPersonaEntity? value)
    {
        if (_suppressPersonaPersist) return;
        // Clearing the selection saves 0, which LoadPersonasAsync treats as no persona.
        _settingsService.Set("LastUsedPersonaId", value?.Id ?? 0);
    }

    /// <summary>
    /// Detection runs on the thread pool so the constructor does not wait for it. It chooses one of
    /// three messages: NVIDIA with CUDA, NVIDIA without the CUDA backend, or another GPU in CPU
    /// mode.
    /// </summary>
    private void DetectGpu()
    {
        _ = Task.Run(() =>
        {
            var gpu = GpuDetectionService.DetectGpu();
            var cudaAvailable = GpuDetectionService.IsCudaBackendAvailable();

            if (gpu is null)
            {
                GpuInfoText = "GPU: not detected";
                return;
            }

            GpuInfoText = gpu.IsNvidia && cudaAvailable
                ? $"GPU: {gpu.Name} ({gpu.VramLabel}) — CUDA ready"
                : gpu.IsNvidia
                    ? $"GPU: {gpu.Name} ({gpu.VramLabel}) — install CUDA backend for GPU accel"
                    : $"GPU: {gpu.Name} ({gpu.VramLabel}) — CPU mode (NVIDIA required for GPU)";

            // The suggestion is applied only while the layer count is still 0, so a non-zero value
            // the user saved earlier is kept; the assignment is itself saved through
            // OnGpuLayerCountChanged.
            if (gpu.IsNvidia && cudaAvailable && GpuLayerCount == 0)
            {
                GpuLayerCount = gpu.SuggestedGpuLayers;
            }
        });
    }

    /// <summary>
    /// Rebuilds the catalog list, marking each entry with its download state; the first entry is
    /// selected only when nothing is selected.
    /// </summary>
    public void RefreshCatalog()
    {
        CatalogModels.Clear();
        var catalog = _catalogService.GetCatalog();
        foreach (var entry in catalog)
        {
            var isDownloaded = _catalogService.IsDownloaded(entry.Id);
            CatalogModels.Add(new ModelCatalogItemViewModel(entry, isDownloaded));
        }

        if (CatalogModels.Count > 0 && SelectedCatalogModel is null)
            SelectedCatalogModel = CatalogModels[0];
    }

    [RelayCommand]
    private async Task DownloadModel()
    {
        // Returns early when nothing is selected, the model is already on disk, or another
        // download is running.
        if (SelectedCatalogModel is null || SelectedCatalogModel.IsDownloaded || IsDownloading)
            return;

        var entry = SelectedCatalogModel.Entry;
        IsDownloading = true;
        DownloadProgress = 0;
        DownloadStatus = $"Downloading {entry.DisplayName}...";

        // Restart supplies the token that CancelDownload later cancels.
        var ct = _downloadCancellation.Restart();
        try
        {
            // Progress runs its callback on the context it was created on, so these property
            // updates reach the UI thread. For example, 250 of 1000 bytes gives 25.0 and shows
            // "25%". With an unknown total of 0, the previous percentage stays and only the text
            // is refreshed.
            var progress = new Progress<(long downloaded, long total)>(p =>
            {
                if (p.total > 0)
                {
                    DownloadProgress = (double)p.downloaded / p.total * 100;
                }
                DownloadStatus = $"Downloading {entry.DisplayName}... {DownloadProgress:F0}%";
            });

            await _downloadService.DownloadModelAsync(entry, progress, ct);
            // Reached only when the download completes; cancellation and failure skip it, so the
            // item stays marked as not downloaded.
            SelectedCatalogModel.IsDownloaded = true;
            DownloadStatus = $"{entry.DisplayName} downloaded!";
        }
        catch (OperationCanceledException)
        {
            DownloadStatus = "Download cancelled";
        }
        catch (Exception ex)
        {
            DownloadStatus = $"Download failed: {ex.Message}";
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the download command becomes
            // usable again.
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        _downloadCancellation.Cancel();
    }

    [RelayCommand]
    private async Task LoadBuiltInModel()
    {
        // Only models already on disk can be loaded; their path comes from the catalog service.
        if (SelectedCatalogModel is null || !SelectedCatalogModel.IsDownloaded) return;

        var entry = SelectedCatalogModel.Entry;
        var path = _catalogService.GetModelPath(entry);

        IsLoading = true;
        ModelStatus = $"Loading {entry.DisplayName}...";
        try
        {
            await _builtInService.LoadModelAsync(path);
            // If the provider was already BuiltIn, setting it raises no change event, so
            // UpdateModelStatus is called explicitly.
            SelectedProvider = AiProvider.BuiltIn;
            UpdateModelStatus();
        }
        catch (Exception ex)
        {
            ModelStatus = $"Failed to load: {ex.Message}";
            IsModelLoaded = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void DeleteModel()
    {
        if (SelectedCatalogModel is null || !SelectedCatalogModel.IsDownloaded) return;

        // The loaded model is identified by file name without extension, so "model.gguf" matches a
        // loaded name of "model"; it is unloaded before the file is deleted.
        if (_builtInService.IsModelLoaded && _builtInService.LoadedModelName == Path.GetFileNameWithoutExtension(SelectedCatalogModel.Entry.FileName))
        {
            _builtInService.UnloadModel();
            UpdateModelStatus();
        }

        _downloadService.DeleteModel(SelectedCatalogModel.Entry);
        SelectedCatalogModel.IsDownloaded = false;
    }

    [RelayCommand]
    private void LoadCustomModel()
    {
        var path = _fileDialogService.ShowOpenFileDialog(
            "GGUF Model Files (*.gguf)|*.gguf|All Files (*.*)|*.*");

        // A null path means the dialog was cancelled; the load then runs without the command
        // awaiting it.
        if (path is null) return;
        _ = LoadCustomModelAsync(path);
    }

    /// <summary>
    /// Same flow as LoadBuiltInModel, but for any file path the user picked.
    /// </summary>
    private async Task LoadCustomModelAsync(string path)
    {
        IsLoading = true;
        ModelStatus = "Loading custom model...";
        try
        {
            await _builtInService.LoadModelAsync(path);
            SelectedProvider = AiProvider.BuiltIn;
            UpdateModelStatus();
        }
        catch (Exception ex)
        {
            ModelStatus = $"Failed to load: {ex.Message}";
            IsModelLoaded = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void UnloadModel()
    {
        // Unloads only the active provider's model; other backends keep theirs.
        ActiveService.UnloadModel();
        UpdateModelStatus();
    }

    [RelayCommand]
    private async Task RefreshOllamaModels()
    {
        // The list is cleared first, so stale names disappear even when the connection check
        // fails.
        OllamaModels.Clear();
        var connected = await _ollamaService.CheckConnectionAsync();
        IsOllamaConnected = connected;

        if (connected)
        {
            OllamaStatus = "Connected";
            var models = await _ollamaService.GetAvailableModelsAsync();
            foreach (var m in models)
                OllamaModels.Add(m);
            // The first model is auto-selected only when nothing is selected, so an earlier choice
            // survives a refresh.
            if (OllamaModels.Count > 0 && SelectedOllamaModel is null)
                SelectedOllamaModel = OllamaModels[0];
        }
        else
        {
            OllamaStatus = "Ollama not running. Start Ollama and click Refresh.";
        }
    }

    [RelayCommand]
    private async Task ConnectOllamaModel()
    {
        if (SelectedOllamaModel is null) return;

        IsLoading = true;
        ModelStatus = $"Connecting to {SelectedOllamaModel}...";
        try
        {
            // On success the provider switches to Ollama, and the status is refreshed as in
            // LoadBuiltInModel.
            await _ollamaService.LoadModelAsync(SelectedOllamaModel);
            SelectedProvider = AiProvider.Ollama;
            UpdateModelStatus();
        }
        catch (Exception ex)
        {
            ModelStatus = $"Failed: {ex.Message}";
            IsModelLoaded = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RunTask()
    {
        // The status is refreshed first because the active service's loaded state can change
        // outside this view model.
        UpdateModelStatus();
        if (!IsModelLoaded || string.IsNullOrWhiteSpace(InputText) || IsGenerating)
            return;

        var service = ActiveService;
        var task = SelectedTask;
        var hasImages = AttachedImages.Count > 0;

        // Images cannot be sent when the active provider does not accept them; the run stops
        // before anything is added to the transcript.
        if (hasImages && !CanAttachImages)
        {
            StatusText = $"Active provider ({service.ProviderType}) does not support images. Switch to Anthropic or OpenAI, or remove the attachments.";
            return;
        }

        // The extra argument is the target language for Translate, the tone for ToneAdjust, and
        // the custom prompt text for every other task.
        var extra = task switch
        {
            LlmTask.Translate => TargetLanguage,
            LlmTask.ToneAdjust => TargetTone,
            _ => CustomPrompt
        };
        // A persona with a non-blank system prompt replaces the service's own prompt builder.
        var basePrompt = !string.IsNullOrWhiteSpace(SelectedPersona?.SystemPrompt)
            ? LlmPromptBuilder.Build(task, InputText, extra, SelectedPersona.SystemPrompt)
            : service.BuildPrompt(task, InputText, extra);

        // The label prefixes the user message and starts the conversation title; tasks without an
        // arm use their enum name.
        var taskLabel = task switch
        {
            LlmTask.Rewrite => "Rewrite",
            LlmTask.Expand => "Expand",
            LlmTask.Summarize => "Summarize",
            LlmTask.GrammarFix => "Grammar Fix",
            LlmTask.SpintaxGenerate => "Spintax",
            LlmTask.Listicle => "Listicle",
            LlmTask.Translate => "Translate",
            LlmTask.ToneAdjust => "Tone",
            LlmTask.Custom => "Custom",
            LlmTask.EmailSubjectLine => "Email Subject",
            LlmTask.EmailBody => "Email Body",
            LlmTask.ResumeOptimize => "Resume",
            LlmTask.WordPressPost => "WP Post",
            LlmTask.WordPressSeo => "WP SEO",
            LlmTask.ArticleSummarize => "Article Summary",
            LlmTask.ThesaurusContext => "Thesaurus",
            LlmTask.InlineCompletion => "Completion",
            LlmTask.DescribeImage => "Describe Image",
            LlmTask.OcrImage => "OCR Image",
            LlmTask.AnalyzeChart => "Analyze Chart",
            _ => task.ToString()
        };

        // For example, GrammarFix with input "their going" gives "[Grammar Fix] their going".
        var userContent = $"[{taskLabel}] {InputText}";
        Messages.Add(new AiMessage { Role = "user", Content = userContent });

        // The conversation must exist before the user message is stored, because the message is
        // saved under its id.
        await EnsureConversationAsync(taskLabel);

        // Storage failures are ignored; the message is still kept in memory.
        try
        {
            if (_chatRepository is not null && _activeConversationId > 0)
                await _chatRepository.AddMessageAsync(_activeConversationId, "user", userContent);
        }
        catch (Exception) { }

        // The empty reply is added before generation so streamed text updates it in place.
        var assistantMessage = new AiMessage { Role = "assistant", Content = "" };
        Messages.Add(assistantMessage);

        var ct = _generationCancellation.Restart();
        IsGenerating = true;

        // A copy, so attachments removed during generation do not change the request; null selects
        // the text-only overload.
        var imagesSnapshot = hasImages
            ? (IReadOnlyList<LlmImageAttachment>)AttachedImages.ToList()
            : null;

        try
        {
            // Created here, on the calling context, so streamed updates reach the UI thread.
            var progress = new Progress<string>(text =>
            {
                assistantMessage.Content = text;
            });

            // The stream is read on the thread pool to keep the UI responsive while chunks arrive.
            var result = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                var lastFlush = Environment.TickCount64;

                var generator = imagesSnapshot is not null
                    ? service.GenerateStreamingAsync(basePrompt, imagesSnapshot, ct)
                    : service.GenerateStreamingAsync(basePrompt, ct);

                await foreach (var item in generator)
                {
                    sb.Append(item);
                    var now = Environment.TickCount64;
                    // Updates are throttled to at most one per 80 ms. With a chunk every 10 ms,
                    // roughly every eighth chunk triggers a report, and each report carries the
                    // full text so far, not just the new part.
                    if (now - lastFlush >= 80)
                    {
                        ((IProgress<string>)progress).Report(sb.ToString());
                        lastFlush = now;
                    }
                }

                return sb.ToString();
            });

            // Sets the complete text, including chunks that arrived after the last throttled
            // report.
            assistantMessage.Content = result;
        }
        catch (OperationCanceledException)
        {
            // On cancel or error, a marker is appended to whatever partial text was already shown.
            assistantMessage.Content += "\n[Cancelled]";
        }
        catch (Exception ex)
        {
            assistantMessage.Content += $"\n[Error: {ex.Message}]";
        }
        finally
        {
            IsGenerating = false;
        }

        // The reply is stored even after cancellation or error, markers included.
        try
        {
            if (_chatRepository is not null && _activeConversationId > 0)
                await _chatRepository.AddMessageAsync(_activeConversationId, "assistant", assistantMessage.Content);
        }
        catch (Exception) { }
    }

    [RelayCommand]
    private void CancelGeneration()
    {
        _generationCancellation.Cancel();
    }

    /// <summary>
    /// Matches the extension without regard to case, so "Photo.JPG" gives "image/jpeg"; unknown or
    /// missing extensions give "image/png".
    /// </summary>
    internal static string GuessMediaType(string fileName)
    {
        var ext = Path.GetExtension(fileName)?.TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "webp" => "image/webp",
            "gif" => "image/gif",
            _ => "image/png"
        };
    }

    [RelayCommand]
    private async Task AttachImageAsync()
    {
        // Checked again here because the command can run while the active provider does not accept
        // images.
        if (!CanAttachImages)
        {
            StatusText = "Active provider does not support image attachments.";
            return;
        }

        var path = _fileDialogService.ShowOpenFileDialog(
            "Images (*.png;*.jpg;*.jpeg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif|All Files (*.*)|*.*");
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            var info = new FileInfo(path);
            // The sizes shown use integer division, so 7,500,000 bytes is reported as 7 MB.
            if (info.Length > MaxImageBytes)
            {
                StatusText = $"Image too large ({info.Length / 1024 / 1024} MB). Max is {MaxImageBytes / 1024 / 1024} MB.";
                return;
            }

            var bytes = await File.ReadAllBytesAsync(path);
            var fileName = Path.GetFileName(path);
            var mediaType = GuessMediaType(fileName);
            AttachedImages.Add(new LlmImageAttachment(bytes, mediaType, fileName));
            // Uses "image" for a count of one and "images" otherwise, e.g. "2 images queued".
            StatusText = $"Attached {fileName} ({AttachedImages.Count} image{(AttachedImages.Count == 1 ? "" : "s")} queued)";
        }
        catch (Exception ex)
        {
            StatusText = $"Failed to attach image: {ex.Message}";
        }
    }

    [RelayCommand]
    private void RemoveImage(LlmImageAttachment? attachment)
    {
        if (attachment is null) return;
        // Removing an attachment that is not in the list leaves the list unchanged; the status
        // text is still refreshed.
        AttachedImages.Remove(attachment);
        StatusText = AttachedImages.Count == 0
            ? "No images attached."
            : $"{AttachedImages.Count} image{(AttachedImages.Count == 1 ? "" : "s")} queued";
    }

    [RelayCommand]
    private void InsertToEditor()
    {
        // Scans from the newest message for the latest assistant reply with visible text; if there
        // is none, nothing is raised.
        for (int i = Messages.Count - 1; i >= 0; i--)
        {
            if (Messages[i].Role == "assistant" && !string.IsNullOrWhiteSpace(Messages[i].Content))
            {
                // Strips a trailing "[Cancelled]" or "[Error: …]" marker that RunTask added, so
                // "Hello\n[Cancelled]" inserts "Hello".
                var text = System.Text.RegularExpressions.Regex.Replace(Messages[i].Content, @"\n\[(Cancelled|Error: .*)\]$", "").TrimStart();
                InsertToEditorRequested?.Invoke(this, text);
                return;
            }
        }
    }

    [RelayCommand]
    private async Task ClearChat()
    {
        // Unlike NewConversation, this also deletes the stored conversation, then refreshes the
        // sidebar list.
        if (_chatRepository is not null && _activeConversationId > 0)
        {
            try { await _chatRepository.DeleteConversationAsync(_activeConversationId); }
            catch (Exception) { }
        }
        Messages.Clear();
        _activeConversationId = 0;
        SelectedConversation = null;
        await LoadConversationsAsync();
    }

    [RelayCommand]
    private Task NewConversation()
    {
        // Only the in-memory transcript is reset; the stored conversation remains, and the next
        // RunTask creates a new one.
        Messages.Clear();
        _activeConversationId = 0;
        SelectedConversation = null;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task LoadConversation(ConversationListItem? item)
    {
        if (_chatRepository is null || item is null) return;
        try
        {
            // Messages are fetched before the transcript is cleared, so a failed load leaves the
            // current chat on screen.
            var messages = await _chatRepository.GetMessagesAsync(item.Id);
            Messages.Clear();
            foreach (var msg in messages)
            {
                Messages.Add(new AiMessage { Role = msg.Role, Content = msg.Content });
            }
            _activeConversationId = item.Id;
            SelectedConversation = item;
        }
        catch (Exception ex) { StatusText = $"Failed to load conversation: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task DeleteConversation(ConversationListItem? item)
    {
        if (_chatRepository is null || item is null) return;
        try
        {
            await _chatRepository.DeleteConversationAsync(item.Id);
            Conversations.Remove(item);
            // If the deleted conversation is the open one, the transcript is cleared so new
            // messages are not saved under a removed id.
            if (_activeConversationId == item.Id)
            {
                Messages.Clear();
                _activeConversationId = 0;
                SelectedConversation = null;
            }
        }
        catch (Exception) { }
    }

    [RelayCommand]
    private async Task ToggleConversationSidebar()
    {
        ShowConversationSidebar = !ShowConversationSidebar;
        // The list is reloaded only when the sidebar opens, not when it closes.
        if (ShowConversationSidebar)
            await LoadConversationsAsync();
    }

    public async Task LoadConversationsAsync()
    {
        if (_chatRepository is null) return;
        try
        {
            // At most 50 conversations are requested; the list is replaced only after the fetch
            // succeeds.
            var list = await _chatRepository.GetConversationsAsync(limit: 50);
            Conversations.Clear();
            foreach (var c in list)
            {
                Conversations.Add(new ConversationListItem
                {
                    Id = c.Id,
                    Title = c.Title,
                    UpdatedAt = c.UpdatedAt
                });
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Creates a stored conversation only when a repository exists and none is active. Its title is
    /// the task label plus the trimmed input, cut to 100 characters with "..." added, so 103
    /// characters at most.
    /// </summary>
    private async Task EnsureConversationAsync(string taskLabel)
    {
        if (_chatRepository is null) return;
        if (_activeConversationId > 0) return;

        try
        {
            var title = $"{taskLabel}: {InputText.Trim()}";
            if (title.Length > 100) title = title[..100] + "...";
            _activeConversationId = await _chatRepository.CreateConversationAsync(title);
            await LoadConversationsAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Lets the editor set the input text and the task in one call before a run.
    /// </summary>
    public void SetInputFromEditor(string text, LlmTask task)
    {
        InputText = text;
        SelectedTask = task;
    }

    /// <summary>
    /// When the new provider cannot take images, queued attachments are dropped so a later run is
    /// not blocked.
    /// </summary>
    private void UpdateCanAttachImages()
    {
        CanAttachImages = ActiveLlmService?.SupportsImages ?? false;
        if (!CanAttachImages && AttachedImages.Count > 0)
        {
            AttachedImages.Clear();
            StatusText = "Provider does not support images. Attached images cleared.";
        }
    }

    partial void OnSelectedProviderChanged(AiProvider value)
    {
        UpdateModelStatus();
        UpdateCanAttachImages();
    }

    private void UpdateModelStatus()
    {
        var service = ActiveService;
        if (service.IsModelLoaded)
        {
            ModelStatus = $"Model: {service.LoadedModelName}";
            IsModelLoaded = true;
        }
        else
        {
            ModelStatus = "No model loaded";
            IsModelLoaded = false;
        }
    }

    partial void OnGpuLayerCountChanged(int value)
    {
        // Pushed to the built-in service and saved, whether the user changed the value or
        // DetectGpu did.
        _builtInService.GpuLayerCount = value;
        _settingsService.Set("AiGpuLayerCount", value);
    }

    partial void OnTargetLanguageChanged(string value)
    {
        _settingsService.Set("AiTargetLanguage", value);
    }

    partial void OnTargetToneChanged(string value)
    {
        _settingsService.Set("AiTargetTone", value);
    }

    /// <summary>
    /// Fixed choices for the translate language picker; the default "Spanish" is the first entry.
    /// </summary>
    public static IReadOnlyList<string> TargetLanguages { get; } = new[]
    {
        "Spanish", "French", "German", "Italian", "Portuguese",
        "Chinese", "Japanese", "Korean", "Russian", "Arabic",
        "Hindi", "Dutch", "Swedish", "Polish", "Turkish"
    };

    /// <summary>
    /// Fixed choices for the tone picker; the default "Professional" is the first entry.
    /// </summary>
    public static IReadOnlyList<string> ToneOptions { get; } = new[]
    {
        "Professional", "Casual", "Formal", "Friendly", "Persuasive",
        "Academic", "Humorous", "Empathetic", "Authoritative", "Conversational"
    };
}
