using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sagara.FeedReader;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;
using TorreTix.Core.Services;
using TorreTix.Data;
using TorreTix.Data.Services;
using TorreTix.Licensing;
using TorreTix.UI.Services;
using TorreTix.UI.Themes;
using TorreTix.UI.ViewModels;
using TorreTix.Web.Services;
using TorreTix.Web.Services.CloudProviders;

namespace TorreTix.UI;

/// <summary>
/// The program's start: builds the services, prepares fonts, database, spell checker, thesaurus,
/// API keys, theme and licence, shows the main window, recovers auto-saved documents and starts
/// auto-save and the scraping schedules.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Built when App is constructed, so every registration exists before OnStartup runs.
    /// </summary>
    public IServiceProvider Services { get; } = ConfigureServices();

    /// <summary>
    /// Every class the start resolves is registered here, with all its constructor's dependencies,
    /// so the container never falls back to a parameterless design-time constructor.
    /// </summary>
    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddDbContextFactory<TorreTixDbContext>(o => TorreTixDbContext.Configure(o));
        services.AddHttpClient("default", c => c.DefaultRequestHeaders.UserAgent.ParseAdd("TorreTix/1.0"));
        // HttpClient's default timeout is 100 seconds, which is too short for long model
        // responses.
        services.AddHttpClient("llm", c => c.Timeout = TimeSpan.FromMinutes(10));
        // This is an open-generic registration: any Lazy<T> a constructor asks for is built as
        // LazyService<T>.
        services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));

        // Settings, dialogs, documents, theme, licence
        services.AddSingleton<ISettingsService>(_ => new SettingsService());
        services.AddSingleton<IFileDialogService, FileDialogService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IDocumentService, DocumentService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<ILicenseService>(sp => new LicenseService(
            sp.GetRequiredService<ISettingsService>(), httpClient: null, sp.GetRequiredService<IHttpClientFactory>()));

        // Writing tools
        services.AddSingleton<ISpellCheckService, HunspellSpellCheckService>();
        services.AddSingleton<IGrammarService, RuleBasedGrammarService>();
        services.AddSingleton<IThesaurusService, WordNetThesaurusService>();
        services.AddSingleton<ILanguageToolService, LanguageToolService>();
        services.AddSingleton<WordNetDataService>();
        services.AddSingleton<BulkSpintaxifyService>();
        services.AddSingleton<DocumentTemplateService>();
        services.AddSingleton<SnippetExpansionService>();

        // AI
        services.AddSingleton<LlamaSharpLlmService>();
        services.AddSingleton<OllamaLlmService>();
        services.AddSingleton<OpenAiLlmService>();
        services.AddSingleton<AnthropicLlmService>();
        services.AddSingleton<ModelCatalogService>();
        services.AddSingleton<ModelDownloadService>();

        // Email, resume, PDF, social cards
        services.AddSingleton<PluginLoaderService>();
        services.AddSingleton(sp => new ChangeAlertService(sp.GetRequiredService<PluginLoaderService>()));
        services.AddSingleton<EmailSendingService>();
        services.AddSingleton<SpamScoreService>();
        services.AddSingleton<ResumeTemplateRegistry>();
        services.AddSingleton<ResumeRenderService>();
        services.AddSingleton<ResumePdfExportService>();
        services.AddSingleton<ResumeExportService>();
        services.AddSingleton<JobDescriptionAnalyzerService>();
        services.AddSingleton<PdfEditingService>();
        services.AddSingleton<PdfAnnotationService>();
        services.AddSingleton<PdfExportService>();
        services.AddSingleton<PdfFormService>();
        services.AddSingleton(_ => new PdfOcrService());
        services.AddSingleton<TessdataDownloadService>();
        services.AddSingleton<SocialCardGeneratorService>();

        // Web
        services.AddSingleton<FeedReader>();
        services.AddSingleton<FeedReaderService>();
        services.AddSingleton<FeedValidationService>();
        services.AddSingleton<FeedRefreshService>();
        services.AddSingleton<ContentExtractionService>();
        services.AddSingleton<OpmlService>();
        services.AddSingleton<WikipediaService>();
        services.AddSingleton<ContentAggregationService>();
        services.AddSingleton<DatamuseApiService>();
        services.AddSingleton<DatamuseCacheService>();
        services.AddSingleton<WebScrapingService>();
        services.AddSingleton<WordPressApiService>();
        // One publishing provider per saved WordPress site, read when a cross-publish view model is made.
        services.AddTransient<IEnumerable<IPublishingProvider>>(sp =>
        {
            var api = sp.GetRequiredService<WordPressApiService>();
            // Task.Run keeps the repository's awaits off the UI thread while the factory blocks
            // for the result. Because the registration is transient, sites saved later appear in
            // each newly made view model.
            var sites = Task.Run(() => sp.GetRequiredService<WordPressSiteRepository>().GetAllAsync()).GetAwaiter().GetResult();
            return sites.Select(site => new WordPressPublishingProvider(site, api)).ToList();
        });

        // Repositories (one DbContext per call, through the factory)
        services.AddSingleton<AutoSaveRepository>();
        services.AddSingleton<BacklinkRepository>();
        services.AddSingleton<BibliographyRepository>();
        services.AddSingleton<ChatRepository>();
        services.AddSingleton<CloudSyncStateRepository>();
        services.AddSingleton<ContentSnapshotRepository>();
        services.AddSingleton<DocumentIndexRepository>();
        services.AddSingleton<DocumentTemplateRepository>();
        services.AddSingleton<EditorAnnotationRepository>();
        services.AddSingleton<EmailCampaignRepository>();
        services.AddSingleton<EmailSendLogRepository>();
        services.AddSingleton<LlmPersonaRepository>();
        services.AddSingleton<PdfRecentFileRepository>();
        services.AddSingleton<RecentFilesRepository>();
        services.AddSingleton<ResumeRepository>();
        services.AddSingleton<ResumeVersionRepository>();
        services.AddSingleton<ScrapingScheduleRepository>();
        services.AddSingleton<ScrapingTemplateRepository>();
        services.AddSingleton<SnippetRepository>();
        services.AddSingleton<WordPressSiteRepository>();
        services.AddSingleton<WorkspaceRepository>();
        services.AddSingleton<WritingSessionRepository>();
        services.AddSingleton<DocumentIndexerService>();

        // Shell services and adapters
        services.AddSingleton<AutoSaveService>();
        services.AddSingleton<ScrapeScheduleRunner>();
        services.AddSingleton<DictationService>();
        services.AddSingleton<CommandPaletteService>();
        services.AddSingleton<SnippetSourceAdapter>();
        // This resolves to the same SnippetSourceAdapter instance rather than a second singleton.
        services.AddSingleton<ISnippetSource>(sp => sp.GetRequiredService<SnippetSourceAdapter>());
        services.AddSingleton<ICloudSyncStateStore, CloudSyncStateStoreAdapter>();
        services.AddSingleton(sp =>
        {
            var settings = sp.GetRequiredService<ISettingsService>();
            // A missing client id or secret becomes an empty string.
            return new GoogleDriveProvider(settings.Get("GoogleDriveClientId", string.Empty),
                settings.GetSecret("GoogleDriveClientSecret") ?? string.Empty);
        });
        // Like the snippet source, this is the same GoogleDriveProvider instance under its
        // interface.
        services.AddSingleton<ICloudStorageProvider>(sp => sp.GetRequiredService<GoogleDriveProvider>());
        services.AddSingleton<CloudSyncService>();

        // View models: one per section for the whole session; the palette's is new each time it opens
        services.AddSingleton<EditorViewModel>();
        services.AddSingleton<SpintaxViewModel>();
        services.AddSingleton<EmailMarketingViewModel>();
        services.AddSingleton<ResumeBuilderViewModel>();
        services.AddSingleton<ThesaurusViewModel>();
        services.AddSingleton<PdfViewModel>();
        services.AddSingleton<NewsViewModel>();
        services.AddSingleton<BrowserViewModel>();
        services.AddSingleton<AiViewModel>();
        services.AddSingleton<WordPressViewModel>();
        services.AddSingleton<ScraperViewModel>();
        services.AddSingleton<TemplateManagerViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<GlobalSearchViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddTransient<CommandPaletteViewModel>();
        // Each call resolves the transient view model again, so every palette opens with a fresh
        // one.
        services.AddSingleton<Func<CommandPaletteViewModel>>(sp => sp.GetRequiredService<CommandPaletteViewModel>);
        services.AddSingleton<MainWindow>();

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// This is async void. An exception escaping after an await is raised on the dispatcher, where
    /// OnDispatcherUnhandledException logs it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked first so failures in the later steps are logged and shown instead of ending the
        // process.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        PdfFontSetup.EnsureInitialized();

        // A database failure is logged and reported, but startup carries on.
        try
        {
            await TorreTixDbContext.InitializeAsync(Services.GetRequiredService<IDbContextFactory<TorreTixDbContext>>());
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "App.OnStartup: database");
            Services.GetRequiredService<IDialogService>().ShowError(
                $"The database could not be opened: {ex.Message}", "TorreTix");
        }

        try
        {
            Services.GetRequiredService<ISpellCheckService>().Initialize(Path.Combine(AppContext.BaseDirectory, "Dictionaries"));
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "App.OnStartup: spell checker");
        }

        var wordNet = Services.GetRequiredService<WordNetDataService>();
        if (wordNet.IsInstalled())
        {
            var thesaurus = Services.GetRequiredService<IThesaurusService>();
            // WordNet loads on a thread-pool thread. The view model is refreshed through
            // Dispatcher.Invoke because it belongs to the UI thread.
            _ = Task.Run(() =>
            {
                try
                {
                    thesaurus.Load(wordNet.DataDirectory);
                    Dispatcher.Invoke(() => Services.GetRequiredService<ThesaurusViewModel>().RefreshWordNetStatus());
                }
                catch (Exception ex) { FileLogger.LogError(ex, "App.OnStartup: WordNet"); }
            });
        }

        // Awaited before the window is shown, so providers with keys are ready when the first view
        // appears.
        await ConfigureCloudModelsAsync(Services.GetRequiredService<ISettingsService>());

        var theme = Services.GetRequiredService<IThemeService>();
        theme.ApplyTheme(theme.CurrentTheme);

        // Not awaited: validation runs alongside startup and logs its own failures.
        _ = ValidateLicenseAsync(Services.GetRequiredService<ILicenseService>());

        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();

        var autoSave = Services.GetRequiredService<AutoSaveService>();
        // Recovery runs after Show so restored tabs open in the visible editor. Auto-save starts
        // only after recovery has finished.
        await RecoverAutoSavedAsync(autoSave, Services.GetRequiredService<EditorViewModel>());
        autoSave.Start();

        Services.GetRequiredService<ScrapeScheduleRunner>().Start();
    }

    /// <summary>
    /// Hands the saved API keys to the cloud providers and selects their saved models, so a provider
    /// with a key is ready (IsModelLoaded) without a visit to Settings.
    /// </summary>
    private async Task ConfigureCloudModelsAsync(ISettingsService settings)
    {
        try
        {
            var anthropic = Services.GetRequiredService<AnthropicLlmService>();
            var anthropicKey = settings.GetSecret("AnthropicApiKey");
            anthropic.SetApiKey(anthropicKey);
            if (!string.IsNullOrWhiteSpace(anthropicKey))
                await anthropic.LoadModelAsync(settings.Get("AnthropicModel", "claude-sonnet-4-5"));

            var openAi = Services.GetRequiredService<OpenAiLlmService>();
            var openAiKey = settings.GetSecret("OpenAiApiKey");
            openAi.SetApiKey(openAiKey);
            // Without a saved base URL, the service keeps its current one.
            openAi.BaseUrl = settings.Get("OpenAiBaseUrl", openAi.BaseUrl);
            if (!string.IsNullOrWhiteSpace(openAiKey))
                await openAi.LoadModelAsync(settings.Get("OpenAiModel", "gpt-4o-mini"));
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "App.OnStartup: cloud models");
        }
    }

    private static async Task ValidateLicenseAsync(ILicenseService license)
    {
        try
        {
            await license.ValidateAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "App.ValidateLicense");
        }
    }

    /// <summary>
    /// Opens the documents a crash left in the auto-save folder as dirty tabs, marks them
    /// recovered, and drops entries older than a week.
    /// </summary>
    private static async Task RecoverAutoSavedAsync(AutoSaveService autoSave, EditorViewModel editor)
    {
        try
        {
            foreach (var entry in await autoSave.GetRecoverableEntriesAsync())
            {
                // An entry whose file is gone is still marked recovered, so it isn't offered
                // again.
                if (File.Exists(entry.AutoSaveFilePath))
                {
                    var content = await File.ReadAllTextAsync(entry.AutoSaveFilePath);
                    editor.OpenRecoveredDocument(entry.FileName, entry.OriginalFilePath, content);
                }
                await autoSave.MarkRecoveredAsync(entry.Id);
            }
            await autoSave.CleanupAsync(TimeSpan.FromDays(7));
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "App.RecoverAutoSaved");
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        FileLogger.LogError(e.Exception, "App.DispatcherUnhandledException");
        MessageBox.Show(e.Exception.Message, "TorreTix", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message box.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        (Services as IDisposable)?.Dispose();
        base.OnExit(e);
    }
}
