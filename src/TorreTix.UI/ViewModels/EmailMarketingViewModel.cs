/*
 * Backs an email campaign editor: it keeps subject and body spintax text, analyses and previews
 * them through one shared spintax engine, scores deliverability, and stores campaigns through an
 * optional repository. Edits to the texts restart two debounce timers, so validation and preview
 * run 300 ms after body typing pauses and spam scoring runs one second after either text stops
 * changing. The form's own campaign object is tracked apart from the list selection, and Save,
 * Score and the send log all act on that object. AI drafting streams tokens from whichever
 * language model service is active. Bulk sending parses the recipient box, removes duplicates and
 * hands the work to the sending service; both AI and send runs have their own cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Core.Interfaces;
using TorreTix.Data.Services;
using TorreTix.Spintax;
using TorreTix.Spintax.Validation;
using System.Windows.Threading;
using TorreTix.Core.Utilities;

namespace TorreTix.UI.ViewModels;

public partial class EmailMarketingViewModel : ObservableObject, IDisposable
{
    private readonly DispatcherTimer _parseTimer;
    private readonly DispatcherTimer _scoreTimer;
    /// <summary>
    /// The two model services are passed to the prompt builder's selection on each AI run, so the
    /// choice between built-in and Ollama is made per request, not fixed at construction.
    /// </summary>
    private readonly ILlmService _builtInLlm;
    private readonly ILlmService _ollamaLlm;
    private readonly EmailCampaignRepository? _repository;
    private readonly SpamScoreService _spamScoreService;
    private readonly PluginLoaderService? _pluginLoader;
    private readonly EmailSendingService? _sendingService;
    private readonly EmailSendLogRepository? _sendLogRepo;
    private bool _disposed;

    /// <summary>
    /// One engine instance serves validation, counting, length range, parsing and generation for
    /// both the subject and the body texts.
    /// </summary>
    private readonly SpintaxEngine _engine = new();
    /// <summary>
    /// AI and send runs each get their own cancellation source, so cancelling an AI draft leaves a
    /// running send untouched and the reverse.
    /// </summary>
    private readonly RestartableCancellation _aiCancellation = new();
    private readonly RestartableCancellation _sendCancellation = new();

    private ILlmService ActiveLlmService => Core.Services.LlmPromptBuilder.SelectActive(_builtInLlm, _ollamaLlm);

    /// <summary>
    /// Chains to the single-service constructor first, so the timers and scorer exist before
    /// anything here can set a text property and restart them. The first sender offered by the
    /// plugin loader becomes the default selection.
    /// </summary>
    public EmailMarketingViewModel(
        LlamaSharpLlmService builtInLlm,
        OllamaLlmService ollamaLlm,
        EmailCampaignRepository repository,
        PluginLoaderService? pluginLoader = null,
        EmailSendingService? sendingService = null,
        EmailSendLogRepository? sendLogRepo = null,
        SpamScoreService? spamScoreService = null)
        : this(spamScoreService)
    {
        _builtInLlm = builtInLlm;
        _ollamaLlm = ollamaLlm;
        _repository = repository;
        _pluginLoader = pluginLoader;
        _sendingService = sendingService;
        _sendLogRepo = sendLogRepo;

        // Started without awaiting; the campaign list fills in once the repository answers, and
        // failures are absorbed inside the method.
        _ = LoadCampaignsAsync();

        if (_pluginLoader != null)
        {
            foreach (var sender in _pluginLoader.EmailSenders)
            {
                AvailableSenders.Add(sender);
            }
            if (AvailableSenders.Count > 0)
                SelectedSender = AvailableSenders[0];
        }
    }

    // Parameterless overload for callers without DI wiring.
    public EmailMarketingViewModel() : this(spamScoreService: null) { }

    [ObservableProperty]
    private EmailEditorTab _activeTab;

    public ObservableCollection<EmailCampaign> Campaigns { get; } = [];

    [ObservableProperty]
    private string _subjectSpintaxText = string.Empty;

    [ObservableProperty]
    private string _subjectVariantCountDisplay = "0 variants";

    public ObservableCollection<string> SubjectLineVariants { get; } = [];

    [ObservableProperty]
    private string _spintaxText = string.Empty;

    [ObservableProperty]
    private string _previewText = string.Empty;

    [ObservableProperty]
    private string _variantCountDisplay = "0 variants";

    [ObservableProperty]
    private string _lengthRangeDisplay = string.Empty;

    public ObservableCollection<Diagnostic> Diagnostics { get; } = [];
    public ObservableCollection<string> PreviewVariants { get; } = [];

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private int _errorCount;

    [ObservableProperty]
    private int _warningCount;

    [ObservableProperty]
    private int _deliverabilityScore = 100;

    [ObservableProperty]
    private string _deliverabilityScoreLabel = "100";

    [ObservableProperty]
    private string _deliverabilityScoreBand = "Excellent";

    [ObservableProperty]
    private bool _isScoring;

    public ObservableCollection<SpamFinding> SpamFindings { get; } = [];

    [ObservableProperty]
    private string _previewSubject = string.Empty;

    [ObservableProperty]
    private string _previewBody = string.Empty;

    [ObservableProperty]
    private EmailTemplateType _selectedTemplate = EmailTemplateType.ColdOutreach;

    [ObservableProperty]
    private EmailCampaign? _selectedCampaign;

    // The campaign the form holds (set by Load, New and Save); the list's selection may point at another.
    private EmailCampaign? _loadedCampaign;

    [ObservableProperty]
    private string _campaignName = string.Empty;

    [ObservableProperty]
    private string _fromName = string.Empty;

    [ObservableProperty]
    private bool _isAiGenerating;

    [ObservableProperty]
    private string _aiStatusText = string.Empty;

    [ObservableProperty]
    private string _aiResultText = string.Empty;

    [ObservableProperty]
    private string _recipientsText = string.Empty;

    [ObservableProperty]
    private string _fromEmail = string.Empty;

    [ObservableProperty]
    private IEmailSenderPlugin? _selectedSender;

    [ObservableProperty]
    private int _sendDelayMs = 1000;

    [ObservableProperty]
    private bool _isSending;

    [ObservableProperty]
    private int _sendProgress;

    [ObservableProperty]
    private int _sendTotal;

    [ObservableProperty]
    private string _sendStatusText = string.Empty;

    [ObservableProperty]
    private string _sendReportText = string.Empty;

    [ObservableProperty]
    private string _smtpHost = string.Empty;

    [ObservableProperty]
    private string _smtpPort = "587";

    [ObservableProperty]
    private string _smtpUsername = string.Empty;

    [ObservableProperty]
    private string _smtpPassword = string.Empty;

    [ObservableProperty]
    private bool _smtpUseSsl = true;

    public ObservableCollection<IEmailSenderPlugin> AvailableSenders { get; } = [];

    /// <summary>
    /// Builds the scorer and both debounce timers; a null service falls back to a new
    /// SpamScoreService. Each timer stops itself in its tick handler, so it fires once per pause in
    /// typing instead of repeating every interval.
    /// </summary>
    public EmailMarketingViewModel(SpamScoreService spamScoreService)
    {
        _spamScoreService = spamScoreService ?? new SpamScoreService();
        _parseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _parseTimer.Tick += (s, e) =>
        {
            _parseTimer.Stop();
            UpdateAnalysis();
        };
        _scoreTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _scoreTimer.Tick += (s, e) =>
        {
            _scoreTimer.Stop();
            ScoreCampaign();
        };
    }

    /// <summary>
    /// Only scoring depends on the subject; the parse analysis covers the body alone, so a subject
    /// edit restarts just the score timer.
    /// </summary>
    partial void OnSubjectSpintaxTextChanged(string value)
    {
        _scoreTimer.Stop();
        _scoreTimer.Start();
    }

    /// <summary>
    /// Stop then Start resets the countdown, so during steady typing neither timer fires until
    /// input pauses for its full interval.
    /// </summary>
    partial void OnSpintaxTextChanged(string value)
    {
        _parseTimer.Stop();
        _parseTimer.Start();
        _scoreTimer.Stop();
        _scoreTimer.Start();
    }

    [RelayCommand]
    private void NavigateToTab(EmailEditorTab tab)
    {
        ActiveTab = tab;
    }

    [RelayCommand]
    private void NewCampaign()
    {
        CampaignName = string.Empty;
        FromName = string.Empty;
        SubjectSpintaxText = string.Empty;
        SpintaxText = string.Empty;
        SelectedTemplate = EmailTemplateType.ColdOutreach;
        SelectedCampaign = null;
        _loadedCampaign = null;
        PreviewText = string.Empty;
        PreviewVariants.Clear();
        SubjectLineVariants.Clear();
        Diagnostics.Clear();
        ErrorCount = 0;
        WarningCount = 0;
        StatusText = "Ready";
    }

    [RelayCommand]
    private async Task SaveCampaignAsync()
    {
        // An already loaded campaign is updated in place; because the list holds the same object,
        // the list shows the edits even if the repository save below fails.
        if (_loadedCampaign != null)
        {
            _loadedCampaign.Name = CampaignName;
            _loadedCampaign.FromName = FromName;
            _loadedCampaign.SubjectLine = SubjectSpintaxText;
            _loadedCampaign.BodyContent = SpintaxText;
            _loadedCampaign.TemplateType = SelectedTemplate;
            _loadedCampaign.ModifiedAt = DateTime.UtcNow;
        }
        else
        {
            var campaign = new EmailCampaign
            {
                Name = string.IsNullOrWhiteSpace(CampaignName) ? "Untitled Campaign" : CampaignName,
                FromName = FromName,
                SubjectLine = SubjectSpintaxText,
                BodyContent = SpintaxText,
                TemplateType = SelectedTemplate
            };
            Campaigns.Add(campaign);
            // Both references point at the new campaign, so later saves update it instead of
            // adding another copy.
            _loadedCampaign = SelectedCampaign = campaign;
        }

        if (_repository != null)
        {
            try
            {
                // With no repository the campaign lives only in memory and the status still
                // reports it as saved.
                await _repository.SaveAsync(_loadedCampaign);
            }
            catch (Exception ex)
            {
                StatusText = $"Save failed: {ex.Message}";
                return;
            }
        }

        StatusText = "Campaign saved";
    }

    [RelayCommand]
    private void LoadCampaign(EmailCampaign? campaign)
    {
        // Setting the two text properties below restarts the debounce timers when the text
        // changes, so body analysis follows 300 ms later; scoring is also run right away so the
        // score matches the loaded campaign at once.
        if (campaign == null) return;
        _loadedCampaign = SelectedCampaign = campaign;
        CampaignName = campaign.Name;
        FromName = campaign.FromName;
        SubjectSpintaxText = campaign.SubjectLine;
        SpintaxText = campaign.BodyContent;
        SelectedTemplate = campaign.TemplateType;
        StatusText = "Loaded: " + campaign.Name;
        ScoreCampaign();
    }

    [RelayCommand]
    private void ScoreCampaign()
    {
        IsScoring = true;
        try
        {
            var result = _spamScoreService.Score(SubjectSpintaxText ?? string.Empty, SpintaxText ?? string.Empty);

            DeliverabilityScore = result.Score;
            DeliverabilityScoreLabel = result.Score.ToString();
            DeliverabilityScoreBand = result.Score >= 80 ? "Excellent"
                                   : result.Score >= 50 ? "Needs Work"
                                   : "At Risk";

            SpamFindings.Clear();
            foreach (var finding in result.Findings)
                SpamFindings.Add(finding);

            // The score is written onto the form's campaign, not the list selection; only a
            // campaign with a positive Id has it saved, and that save runs without being awaited.
            if (_loadedCampaign != null)
            {
                _loadedCampaign.DeliverabilityScore = result.Score;
                _loadedCampaign.LastScoredAt = DateTime.UtcNow;
                if (_repository != null && _loadedCampaign.Id > 0)
                    _ = PersistScoreAsync(_loadedCampaign);
            }
        }
        catch (Exception)
        {
            // Never surface scorer errors to the user from the UI thread.
        }
        finally
        {
            IsScoring = false;
        }
    }

    /// <summary>
    /// Errors are swallowed, so a failed score save leaves the in-memory score set and gives no
    /// status message.
    /// </summary>
    private async Task PersistScoreAsync(EmailCampaign campaign)
    {
        if (_repository == null) return;
        try { await _repository.SaveAsync(campaign); }
        catch (Exception) { }
    }

    [RelayCommand]
    private async Task DeleteCampaignAsync(EmailCampaign? campaign)
    {
        if (campaign == null) return;

        if (_repository != null && campaign.Id > 0)
        {
            try
            {
                await _repository.DeleteAsync(campaign.Id);
            }
            catch (Exception ex)
            {
                StatusText = $"Delete failed: {ex.Message}";
                return;
            }
        }

        Campaigns.Remove(campaign);
        // Deleting the selected campaign also clears the form, so a later save cannot write back
        // into the deleted object.
        if (SelectedCampaign == campaign)
        {
            SelectedCampaign = null;
            NewCampaign();
        }
        StatusText = "Campaign deleted";
    }

    public async Task LoadCampaignsAsync()
    {
        // The list is cleared only after the fetch succeeds, so a failure keeps whatever entries
        // were already shown.
        if (_repository == null) return;
        try
        {
            var campaigns = await _repository.GetAllAsync();
            Campaigns.Clear();
            foreach (var c in campaigns)
            {
                Campaigns.Add(c);
            }
        }
        catch (Exception)
        {
            // Non-fatal, list stays empty
        }
    }

    [RelayCommand]
    private void ApplyTemplate()
    {
        // An empty template leaves the body unchanged instead of blanking it; a non-empty one
        // replaces the whole body and triggers analysis through the change handler.
        var template = EmailTemplates.GetTemplate(SelectedTemplate);
        if (!string.IsNullOrEmpty(template))
            SpintaxText = template;
    }

    [RelayCommand]
    private void GenerateSubjectVariations()
    {
        SubjectLineVariants.Clear();
        if (string.IsNullOrEmpty(SubjectSpintaxText)) return;
        try
        {
            var ast = _engine.Parse(SubjectSpintaxText);
            var count = _engine.GetVariantCount(SubjectSpintaxText);
            SubjectVariantCountDisplay = FormatVariantCount(count);
            var genCount = Math.Min(10, (int)System.Numerics.BigInteger.Min(count, 10));
            for (int i = 0; i < genCount; i++)
            {
                SubjectLineVariants.Add(_engine.Generate(ast));
            }
        }
        catch
        {
            SubjectLineVariants.Add("[Error generating subject variations]");
        }
    }

    [RelayCommand]
    private void GeneratePreview()
    {
        // Empty body leaves the previous preview text as it was.
        if (string.IsNullOrEmpty(SpintaxText)) return;
        try
        {
            PreviewText = _engine.Generate(SpintaxText);
        }
        catch
        {
            PreviewText = "[Error generating preview]";
        }
    }

    [RelayCommand]
    private void GenerateMultiplePreviews()
    {
        PreviewVariants.Clear();
        if (string.IsNullOrEmpty(SpintaxText)) return;
        try
        {
            var ast = _engine.Parse(SpintaxText);
            for (int i = 0; i < 5; i++)
            {
                PreviewVariants.Add(_engine.Generate(ast));
            }
        }
        catch
        {
            PreviewVariants.Add("[Error generating previews]");
        }
    }

    [RelayCommand]
    private void Respin()
    {
        GeneratePreview();
        GenerateMultiplePreviews();
    }

    [RelayCommand]
    private void GenerateEmailPreview()
    {
        try
        {
            PreviewSubject = !string.IsNullOrEmpty(SubjectSpintaxText)
                ? _engine.Generate(SubjectSpintaxText)
                : "(No subject line)";

            PreviewBody = !string.IsNullOrEmpty(SpintaxText)
                ? _engine.Generate(SpintaxText)
                : "(No body content)";
        }
        catch
        {
            PreviewSubject = "[Error]";
            PreviewBody = "[Error generating preview]";
        }
    }

    public void UpdateAnalysis()
    {
        if (string.IsNullOrEmpty(SpintaxText))
        {
            Diagnostics.Clear();
            ErrorCount = 0;
            WarningCount = 0;
            VariantCountDisplay = "0 variants";
            LengthRangeDisplay = string.Empty;
            PreviewText = string.Empty;
            PreviewVariants.Clear();
            StatusText = "Ready";
            return;
        }

        try
        {
            var diagnostics = _engine.Validate(SpintaxText);
            Diagnostics.Clear();
            foreach (var d in diagnostics)
                Diagnostics.Add(d);

            ErrorCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Error);
            WarningCount = diagnostics.Count(d => d.Severity == DiagnosticSeverity.Warning);

            System.Numerics.BigInteger variantCount = _engine.GetVariantCount(SpintaxText);
            VariantCountDisplay = FormatVariantCount(variantCount);

            var (lo, hi) = _engine.GetLengthRange(SpintaxText);
            // A range of 120 to 180 shows "120–180 chars"; equal ends show a single figure such as
            // "150 chars".
            LengthRangeDisplay = lo == hi ? $"{lo} chars" : $"{lo}–{hi} chars";

            PreviewText = _engine.Generate(SpintaxText);
            var ast = _engine.Parse(SpintaxText);
            PreviewVariants.Clear();
            for (int i = 0; i < 5; i++)
            {
                PreviewVariants.Add(_engine.Generate(ast));
            }

            // Errors take priority in the status; warnings are named only when there are no
            // errors.
            StatusText = ErrorCount > 0
                ? $"{ErrorCount} error(s), {WarningCount} warning(s)"
                : WarningCount > 0
                    ? $"{WarningCount} warning(s)"
                    : "Valid spintax";
        }
        catch (Exception ex)
        {
            StatusText = $"Parse error: {ex.Message}";
        }
    }

    /// <summary>
    /// Integer division truncates: 999 gives "999 variants", 2,500 gives "2K+ variants",
    /// 3,200,000,000 gives "3B+ variants". Billions are the largest unit, so 5 trillion shows
    /// "5000B+ variants".
    /// </summary>
    private static string FormatVariantCount(System.Numerics.BigInteger count)
    {
        if (count < 1_000) return $"{count} variants";
        if (count < 1_000_000) return $"{count / 1_000}K+ variants";
        if (count < 1_000_000_000) return $"{count / 1_000_000}M+ variants";
        return $"{count / 1_000_000_000}B+ variants";
    }

    [RelayCommand]
    private async Task AiGenerateSubjectLinesAsync()
    {
        // Uses the body as the model's input when present, otherwise the campaign name.
        string input = !string.IsNullOrWhiteSpace(SpintaxText)
            ? SpintaxText
            : CampaignName;

        if (string.IsNullOrWhiteSpace(input))
        {
            AiStatusText = "Enter campaign content or name first";
            return;
        }

        // The subject is replaced only after a complete, non-blank answer; a cancelled or failed
        // run leaves the subject untouched, and leading whitespace is trimmed off the answer.
        if (await RunAiAsync(input, LlmTask.EmailSubjectLine) && !string.IsNullOrWhiteSpace(AiResultText))
        {
            SubjectSpintaxText = AiResultText.TrimStart();
        }
    }

    [RelayCommand]
    private async Task AiGenerateEmailBodyAsync()
    {
        // With a subject present the prompt carries both subject and campaign name on separate
        // lines; otherwise only the name is used.
        string input = !string.IsNullOrWhiteSpace(SubjectSpintaxText)
            ? $"Subject: {SubjectSpintaxText}\nCampaign: {CampaignName}"
            : CampaignName;

        if (string.IsNullOrWhiteSpace(input))
        {
            AiStatusText = "Enter a subject line or campaign name first";
            return;
        }

        if (await RunAiAsync(input, LlmTask.EmailBody) && !string.IsNullOrWhiteSpace(AiResultText))
        {
            // Assigning the body restarts both timers, so the new draft is analysed and scored
            // once the debounce intervals pass.
            SpintaxText = AiResultText.TrimStart();
        }
    }

    [RelayCommand]
    private void CancelAi()
    {
        _aiCancellation.Cancel();
    }

    // True when the whole answer came; a cancelled or failed run leaves only part of it in AiResultText.
    private async Task<bool> RunAiAsync(string inputText, LlmTask task)
    {
        // A null service means no model is ready; the run stops before touching the cancellation
        // source or the busy flag.
        ILlmService? llm = ActiveLlmService;
        if (llm == null)
        {
            AiStatusText = "No AI model loaded";
            return false;
        }

        // The token is taken before the busy flag is set, and CancelAi cancels through the same
        // source, so the stop button acts on this run.
        CancellationToken ct = _aiCancellation.Restart();
        IsAiGenerating = true;
        AiStatusText = "Generating...";
        AiResultText = string.Empty;

        try
        {
            string prompt = Core.Services.LlmPromptBuilder.Build(
                task: task,
                inputText: inputText);

            // Buffer streaming tokens and flush Progress reports at ~80ms
            // intervals — otherwise the UI thread is posting one message
            // per token, which on a fast model can flood the dispatcher
            // queue and drop redraws between tokens.
            var progress = new Progress<string>(text => AiResultText = text);
            string result = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                long lastFlush = Environment.TickCount64;
                await foreach (string token in llm.GenerateStreamingAsync(prompt, ct))
                {
                    sb.Append(token);
                    long now = Environment.TickCount64;
                    // Reports are sent at most every 80 ms of elapsed ticks; tokens arriving after
                    // the last report appear only when the full result is assigned below.
                    if (now - lastFlush >= 80)
                    {
                        ((IProgress<string>)progress).Report(sb.ToString());
                        lastFlush = now;
                    }
                }
                return sb.ToString();
            });

            AiResultText = result;
            AiStatusText = string.IsNullOrWhiteSpace(AiResultText) ? "No output" : "Done";
            return true;
        }
        catch (OperationCanceledException)
        {
            AiStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            AiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsAiGenerating = false;
        }
        return false;
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Only the selected plugin is tested; the SMTP fields on the form matter only after they
        // are saved into the plugin's settings.
        if (SelectedSender == null)
        {
            SendStatusText = "No email sender selected";
            return;
        }

        SendStatusText = "Testing connection...";
        try
        {
            bool connected = await SelectedSender.TestConnectionAsync();
            SendStatusText = connected ? "Connection successful!" : "Connection failed";
        }
        catch (Exception ex)
        {
            SendStatusText = $"Connection error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SendCampaignEmailsAsync()
    {
        // Checks run in order: sending service and sender, then at least one recipient, then a
        // from address; the first failure stops the send before any state changes.
        if (_sendingService == null || SelectedSender == null)
        {
            SendStatusText = "Email sending not available";
            return;
        }

        var (recipients, duplicatesRemoved) = ParseRecipients(RecipientsText);
        if (recipients.Count == 0)
        {
            SendStatusText = "No valid recipients";
            return;
        }
        if (duplicatesRemoved > 0)
            StatusText = $"Removed {duplicatesRemoved} duplicate recipient{(duplicatesRemoved == 1 ? "" : "s")}";

        if (string.IsNullOrWhiteSpace(FromEmail))
        {
            SendStatusText = "From email is required";
            return;
        }

        CancellationToken sendCt = _sendCancellation.Restart();
        IsSending = true;
        // SendTotal is set before sending starts so the progress bar has its maximum ready for the
        // first report.
        SendProgress = 0;
        SendTotal = recipients.Count;
        SendStatusText = $"Sending to {recipients.Count} recipients...";
        SendReportText = string.Empty;

        try
        {
            var progress = new Progress<EmailSendProgress>(p =>
            {
                // Progress counts failures as well as successes, so the bar reaches SendTotal even
                // when some messages fail.
                SendProgress = p.Sent + p.Failed;
                SendStatusText = $"Sending... {p.Sent + p.Failed}/{p.Total} ({p.CurrentRecipient})";
            });

            // Task.Run takes the async delegate and unwraps its task, so the awaited result is the
            // send report, not a nested task.
            var report = await Task.Run(() =>
                _sendingService.SendCampaignAsync(
                    SelectedSender,
                    FromEmail,
                    FromName,
                    SubjectSpintaxText,
                    SpintaxText,
                    recipients,
                    SendDelayMs,
                    progress,
                    sendCt));

            // Duration prints as minutes and seconds, so 75 seconds shows as "01:15".
            SendReportText = $"Sent: {report.TotalSent}, Failed: {report.TotalFailed}, Duration: {report.Duration:mm\\:ss}";
            SendStatusText = report.TotalFailed == 0 ? "All emails sent!" : $"{report.TotalSent} sent, {report.TotalFailed} failed";

            // Results are logged only for a loaded campaign with a positive Id; a logging failure
            // is ignored and the completed send status stays.
            if (_sendLogRepo != null && _loadedCampaign != null && _loadedCampaign.Id > 0)
            {
                try
                {
                    await _sendLogRepo.LogBatchAsync(_loadedCampaign.Id, report.Results);
                }
                catch { }
            }
        }
        catch (OperationCanceledException)
        {
            SendStatusText = "Send cancelled";
        }
        catch (Exception ex)
        {
            SendStatusText = $"Send error: {ex.Message}";
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void CancelSend()
    {
        _sendCancellation.Cancel();
    }

    [RelayCommand]
    private void SaveSmtpSettings()
    {
        // Without a plugin loader there is nowhere to store settings, so nothing happens and no
        // status is shown.
        if (_pluginLoader == null) return;
        var settings = new Dictionary<string, string>
        {
            ["Host"] = SmtpHost,
            ["Port"] = SmtpPort,
            ["Username"] = SmtpUsername,
            ["Password"] = SmtpPassword,
            ["UseSsl"] = SmtpUseSsl.ToString()
        };
        _pluginLoader.ConfigurePlugin("builtin-smtp", settings);
        SendStatusText = "SMTP settings saved";
    }

    [RelayCommand]
    private void LoadSmtpSettings()
    {
        if (_pluginLoader == null) return;
        // Keys missing from the stored settings leave the form's current values, so the port keeps
        // its default "587" until one is saved.
        var settings = _pluginLoader.GetPluginSettings("builtin-smtp");
        if (settings.TryGetValue("Host", out var host)) SmtpHost = host;
        if (settings.TryGetValue("Port", out var port)) SmtpPort = port;
        if (settings.TryGetValue("Username", out var user)) SmtpUsername = user;
        if (settings.TryGetValue("Password", out var pass)) SmtpPassword = pass;
        // An unparsable UseSsl value is ignored and the checkbox keeps its state.
        if (settings.TryGetValue("UseSsl", out var ssl) && bool.TryParse(ssl, out var sslBool))
            SmtpUseSsl = sslBool;
    }

    /// <summary>
    /// Each line reads "email, name, key=value, ...". Trimming also removes the carriage return
    /// from Windows line endings. Lines with a blank first field are skipped. A field with no '='
    /// or one that starts with '=' adds no variable; only the first '=' splits, so "code=a=b" gives
    /// "code" the value "a=b", and a repeated key keeps its last value.
    /// </summary>
    private static (List<EmailRecipient> Recipients, int DuplicatesRemoved) ParseRecipients(string text)
    {
        var recipients = new List<EmailRecipient>();
        if (string.IsNullOrWhiteSpace(text)) return (recipients, 0);

        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length < 1 || string.IsNullOrWhiteSpace(parts[0])) continue;

            var recipient = new EmailRecipient { Email = parts[0] };
            if (parts.Length > 1) recipient.Name = parts[1];
            for (int i = 2; i < parts.Length; i++)
            {
                var kv = parts[i].IndexOf('=');
                if (kv > 0)
                    recipient.Variables[parts[i][..kv].Trim()] = parts[i][(kv + 1)..].Trim();
            }
            recipients.Add(recipient);
        }

        int before = recipients.Count;
        recipients = recipients
            .GroupBy(r => r.Email, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        int duplicatesRemoved = before - recipients.Count;

        return (recipients, duplicatesRemoved);
    }

    public void Dispose()
    {
        // The flag makes repeated calls harmless; each step has its own try so one failure cannot
        // skip the rest.
        if (_disposed) return;
        _disposed = true;

        try { _parseTimer?.Stop(); } catch { }
        try { _scoreTimer?.Stop(); } catch { }
        try { _aiCancellation.Dispose(); } catch { }
        try { _sendCancellation.Dispose(); } catch { }
    }
}
