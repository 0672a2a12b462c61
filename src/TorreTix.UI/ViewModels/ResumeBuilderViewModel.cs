/*
 * Holds the editable fields and section collections of one resume at a time, turns them into a
 * Resume for saving, preview, export, job-description analysis and AI prompts, and writes a loaded
 * Resume back into them. Changes to the text fields, the template and section membership mark the
 * form dirty and restart a two-second dispatcher timer whose tick saves a resume that already has
 * a stored id; loading suppresses that timer. Selecting a resume in the list loads it, so the
 * commands that create, duplicate, delete or list resumes load one by setting the selection. AI
 * optimization and tailoring share one cancellation source: a new run cancels the old one, and
 * only the run whose source is still current may update the UI. Tailoring records a camelCase JSON
 * snapshot with a match score before and after the rewrite, and restoring parses such a snapshot
 * back and saves it over the current resume.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;

namespace TorreTix.UI.ViewModels;

public partial class ResumeBuilderViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The repository, render, export and dialog services can be null under the test constructors.
    /// The methods that use them check for null first, and the exports stop early when the dialog
    /// call yields null.
    /// </summary>
    private readonly ResumeRepository _repository;
    private readonly ResumeRenderService _renderService;
    private readonly ResumeExportService _exportService;
    private readonly ResumeTemplateRegistry _templateRegistry;
    private readonly IFileDialogService _fileDialogService;
    private readonly JobDescriptionAnalyzerService _analyzerService;

    /// <summary>
    /// Both models are passed to LlmPromptBuilder.SelectActive on every read of ActiveLlmService;
    /// when that yields null, no AI run starts and the status reports that no model is loaded.
    /// </summary>
    private readonly ILlmService _builtInLlm;
    private readonly ILlmService _ollamaLlm;

    /// <summary>
    /// Null when the main constructor receives no version repository; each use below checks for
    /// null first.
    /// </summary>
    private readonly ResumeVersionRepository _versionRepository;

    /// <summary>
    /// Identifies the one AI generation allowed to update the UI. RunAiAsync and TailorForJobAsync
    /// both cancel the previous source before storing their own, and each run compares its source
    /// with this field by reference before writing results.
    /// </summary>
    private CancellationTokenSource? _aiCts;

    public IReadOnlyList<ResumeTemplate> AvailableTemplates { get; }

    public event EventHandler<string>? SendToEditorRequested;

    private ILlmService? ActiveLlmService =>
        LlmPromptBuilder.SelectActive(_builtInLlm, _ollamaLlm);

    // ── Resume list & metadata ──

    public ObservableCollection<Resume> Resumes { get; } = new();

    /// <summary>
    /// Decides whether loading a resume or changing the template re-renders the preview; other tabs
    /// skip rendering until NavigateToTab switches to Preview.
    /// </summary>
    [ObservableProperty]
    private ResumeEditorTab _activeTab;

    [ObservableProperty]
    private Resume? _selectedResume;

    [ObservableProperty]
    private string _resumeName = string.Empty;

    [ObservableProperty]
    private string _targetRole = string.Empty;

    /// <summary>
    /// Stored in a resume as the template's Name and resolved back through the registry's GetByName
    /// when a resume is populated.
    /// </summary>
    [ObservableProperty]
    private ResumeTemplate _selectedTemplate;

    // ── Personal Info ──

    [ObservableProperty]
    private string _fullName = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _location = string.Empty;

    [ObservableProperty]
    private string _linkedInUrl = string.Empty;

    [ObservableProperty]
    private string _websiteUrl = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    // ── Work Experience ──

    public ObservableCollection<WorkExperience> WorkExperiences { get; } = new();

    // ── Education ──

    public ObservableCollection<Education> EducationEntries { get; } = new();

    // ── Skills ──

    public ObservableCollection<Skill> Skills { get; } = new();

    // ── Certifications ──

    public ObservableCollection<Certification> Certifications { get; } = new();

    // ── Projects ──

    public ObservableCollection<Project> Projects { get; } = new();

    // ── Resume Preview ──

    [ObservableProperty]
    private string _previewHtml = string.Empty;

    // ── Job Description Analyzer ──

    [ObservableProperty]
    private string _statusText = "Ready";

    /// <summary>
    /// Set by MarkDirty on each edit and cleared after a load or save; the auto-save tick reads the
    /// backing field directly.
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private string _jobDescriptionText = string.Empty;

    /// <summary>
    /// Raw percentage from the analyzer; MatchDisplay shows it with no decimals, so 72.6 appears as
    /// "73%".
    /// </summary>
    [ObservableProperty]
    private double _matchPercentage;

    [ObservableProperty]
    private string _matchDisplay = string.Empty;

    /// <summary>
    /// True after AnalyzeJobDescription produces results, false again after ClearAnalysis.
    /// </summary>
    [ObservableProperty]
    private bool _hasAnalysisResults;

    public ObservableCollection<KeywordMatch> AnalyzedKeywords { get; } = new();

    public ObservableCollection<string> OptimizationSuggestions { get; } = new();

    // ── AI Rewrite Assistant ──
    [ObservableProperty]
    private bool _isAiGenerating;

    [ObservableProperty]
    private string _aiStatusText = string.Empty;

    [ObservableProperty]
    private string _aiResultText = string.Empty;

    /// <summary>
    /// Versions of the current resume only; LoadVersionsAsync replaces the whole contents.
    /// </summary>
    public ObservableCollection<ResumeVersionEntity> Versions { get; } = new();
    public event EventHandler<ResumeDiffRequest>? DiffVersionsRequested;

    /// <summary>
    /// MatchScore and PreviousMatchScore are set only by TailorForJobAsync: both start at the
    /// pre-tailor score, then MatchScore moves to the score of the rewritten resume.
    /// </summary>
    [ObservableProperty]
    private int _matchScore;

    [ObservableProperty]
    private int _previousMatchScore;

    /// <summary>
    /// Indexing AvailableTemplates[0] requires the registry to return at least one template, which
    /// becomes the default selection.
    /// </summary>
    public ResumeBuilderViewModel(
        ResumeRepository repository,
        ResumeRenderService renderService,
        ResumeExportService exportService,
        ResumeTemplateRegistry templateRegistry,
        IFileDialogService fileDialogService,
        JobDescriptionAnalyzerService analyzerService,
        LlamaSharpLlmService builtInLlm,
        OllamaLlmService ollamaLlm,
        ResumeVersionRepository? versionRepository = null)
    {
        _repository = repository;
        _renderService = renderService;
        _exportService = exportService;
        _templateRegistry = templateRegistry;
        _fileDialogService = fileDialogService;
        _analyzerService = analyzerService;
        _builtInLlm = builtInLlm;
        _ollamaLlm = ollamaLlm;
        // The null-forgiving operator only silences the compiler; the field stays null when no
        // version repository is given.
        _versionRepository = versionRepository!;
        AvailableTemplates = templateRegistry.GetAll();
        _selectedTemplate = AvailableTemplates[0];

        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // The tick stops the timer so it fires once per burst of edits, then saves only if the
        // form is still dirty and the resume has a stored id; a resume with id 0 is never
        // auto-saved.
        _autoSaveTimer.Tick += async (_, _) =>
        {
            _autoSaveTimer.Stop();
            if (_isDirty && _currentResumeId > 0)
                await SaveResumeAsync();
        };
    }

    // Parameterless constructor for ViewModel tests
    public ResumeBuilderViewModel()
    {
        // With a null repository, the persistence methods return early, and this timer gets no
        // Tick handler, so starting it never triggers a save.
        _repository = null!;
        _renderService = null!;
        _exportService = null!;
        _templateRegistry = new ResumeTemplateRegistry();
        _fileDialogService = null!;
        _analyzerService = new JobDescriptionAnalyzerService();
        _versionRepository = null!;
        AvailableTemplates = _templateRegistry.GetAll();
        _selectedTemplate = AvailableTemplates[0];
        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
    }

    // Test-friendly constructor: supplies a fake ILlmService and version repository
    // (2-arg overload). Persistence stores are optional and default to null so existing
    // 2-arg test calls keep working.
    internal ResumeBuilderViewModel(ILlmService llm, ResumeVersionRepository versionRepository, ResumeRepository? repository = null)
    {
        // Only the built-in model is set; persistence stays inactive unless a repository is
        // passed, and this timer also has no Tick handler.
        _repository = repository!;
        _renderService = null!;
        _exportService = null!;
        _templateRegistry = new ResumeTemplateRegistry();
        _fileDialogService = null!;
        _analyzerService = new JobDescriptionAnalyzerService();
        _builtInLlm = llm;
        _ollamaLlm = null!;
        _versionRepository = versionRepository;
        AvailableTemplates = _templateRegistry.GetAll();
        _selectedTemplate = AvailableTemplates[0];
        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
    }

    /// <summary>
    /// The blank form is saved at once so it gets a repository id; assigning SelectedResume then
    /// runs LoadResume through OnSelectedResumeChanged, which refills the form from the saved copy
    /// and fetches its versions.
    /// </summary>
    [RelayCommand]
    private async Task NewResumeAsync()
    {
        _suppressAutoSave = true; // prevent auto-save while the form is reset
        ClearForm();
        ResumeName = "Untitled Resume";
        // Resetting the id before assembling means the new resume is saved with Id 0, and the id
        // that SaveAsync returns replaces it.
        _currentResumeId = 0;
        // Save immediately so the new resume gets an id and appears in the list
        if (_repository is not null)
        {
            var resume = AssembleCurrentResume();
            var saved = await _repository.SaveAsync(resume);
            _currentResumeId = saved.Id;
            Resumes.Insert(0, saved);
            SelectedResume = saved;
        }
        IsDirty = false;
        // LoadResume has already cleared both flags when a repository exists; these lines cover
        // the path without one, where ClearForm's edits left the form dirty.
        _suppressAutoSave = false;
        StatusText = "New resume created";
    }

    /// <summary>
    /// Saves the assembled form under the current id, keeps the id SaveAsync returns, swaps the
    /// listed copy and clears IsDirty. The status uses local time, e.g. "Saved at 3:07 PM". The
    /// auto-save tick also calls this.
    /// </summary>
    [RelayCommand]
    public async Task SaveResumeAsync()
    {
        if (_repository is null) return;
        var resume = AssembleCurrentResume();
        resume.Id = _currentResumeId;
        var saved = await _repository.SaveAsync(resume);
        _currentResumeId = saved.Id;
        ReplaceListed(saved);
        StatusText = $"Saved at {DateTime.Now:h:mm tt}";
    }

    // Puts the saved copy in the list (so re-selecting it shows what was saved) and clears the dirty flag.
    private void ReplaceListed(Resume saved)
    {
        // If no listed resume has the id, the list is left unchanged but IsDirty is still cleared.
        // Writing through the indexer replaces the entry at its existing position.
        var existing = Resumes.FirstOrDefault(r => r.Id == saved.Id);
        if (existing is not null)
        {
            var index = Resumes.IndexOf(existing);
            Resumes[index] = saved;
        }
        IsDirty = false;
    }

    [RelayCommand]
    private async Task DeleteResumeAsync()
    {
        // Id 0 means the form has never been saved, so there is nothing to delete.
        if (_repository is null || _currentResumeId == 0) return;
        await _repository.DeleteAsync(_currentResumeId);
        var existing = Resumes.FirstOrDefault(r => r.Id == _currentResumeId);
        if (existing is not null) Resumes.Remove(existing);
        // Selecting the first remaining resume loads it and sets the current id. When none remain,
        // the form is cleared and the id reset to 0, so the save that ClearForm's edits schedule
        // finds id 0 and is skipped.
        if (Resumes.Count > 0)
        {
            SelectedResume = Resumes[0];
        }
        else
        {
            SelectedResume = null;
            ClearForm();
            _currentResumeId = 0;
        }
        StatusText = "Resume deleted";
    }

    [RelayCommand]
    private async Task DuplicateResumeAsync()
    {
        if (_repository is null || _currentResumeId == 0) return;
        // The copy is put at the top and selected, which loads it into the form through
        // OnSelectedResumeChanged.
        var duplicated = await _repository.DuplicateAsync(_currentResumeId);
        Resumes.Insert(0, duplicated);
        SelectedResume = duplicated;
        StatusText = "Resume duplicated";
    }

    [RelayCommand]
    public void LoadResume(Resume? resume)
    {
        // Auto-save is suppressed so filling the fields does not schedule a save; the dirty flag
        // raised by PopulateFromResume's property changes is cleared afterwards.
        if (resume is null) return;
        _suppressAutoSave = true;
        PopulateFromResume(resume);
        _currentResumeId = resume.Id;
        IsDirty = false;
        _suppressAutoSave = false;
        if (ActiveTab == ResumeEditorTab.Preview) RefreshPreview();
        // Versions load in the background without being awaited; LoadVersionsAsync drops its
        // result if another resume is opened in the meantime.
        if (_versionRepository is not null) _ = LoadVersionsAsync();
        StatusText = $"Loaded: {resume.Name}";
    }

    public async Task LoadResumesAsync()
    {
        // Replaces the list from the repository and selects the first entry, which loads it; an
        // empty result leaves the form as it was.
        if (_repository is null) return;
        var resumes = await _repository.GetAllAsync();
        Resumes.Clear();
        foreach (var r in resumes)
            Resumes.Add(r);
        if (Resumes.Count > 0)
            SelectedResume = Resumes[0];
    }

    [RelayCommand]
    public void NavigateToTab(ResumeEditorTab tab)
    {
        ActiveTab = tab;
        if (tab == ResumeEditorTab.Preview) RefreshPreview();
    }

    [RelayCommand]
    public void AddWorkExperience()
    {
        // A new job entry starts dated today; the other sections add default-constructed items.
        WorkExperiences.Add(new WorkExperience { StartDate = DateTime.Today });
        MarkDirty();
    }

    [RelayCommand]
    private void RemoveWorkExperience(WorkExperience? item)
    {
        // MarkDirty runs only when the item was actually in the collection, so a null or unknown
        // item leaves the dirty flag and timer untouched.
        if (item is not null && WorkExperiences.Remove(item))
        {
            MarkDirty();
        }
    }

    [RelayCommand]
    public void AddEducation()
    {
        EducationEntries.Add(new Education());
        MarkDirty();
    }

    [RelayCommand]
    private void RemoveEducation(Education? item)
    {
        if (item is not null && EducationEntries.Remove(item))
        {
            MarkDirty();
        }
    }

    [RelayCommand]
    public void AddSkill()
    {
        Skills.Add(new Skill());
        MarkDirty();
    }

    [RelayCommand]
    private void RemoveSkill(Skill? item)
    {
        if (item is not null && Skills.Remove(item))
        {
            MarkDirty();
        }
    }

    [RelayCommand]
    private void AddCertification()
    {
        Certifications.Add(new Certification());
        MarkDirty();
    }

    [RelayCommand]
    private void RemoveCertification(Certification? item)
    {
        if (item is not null && Certifications.Remove(item))
        {
            MarkDirty();
        }
    }

    [RelayCommand]
    private void AddProject()
    {
        Projects.Add(new Project());
        MarkDirty();
    }

    [RelayCommand]
    private void RemoveProject(Project? item)
    {
        if (item is not null && Projects.Remove(item))
        {
            MarkDirty();
        }
    }

    [RelayCommand]
    public void RefreshPreview()
    {
        // Renders the assembled form rather than the stored copy, so unsaved edits appear in the
        // preview.
        if (_renderService is null) return;
        var resume = AssembleCurrentResume();
        PreviewHtml = _renderService.RenderToHtml(resume);
    }

    [RelayCommand]
    private void ExportPdf()
    {
        // The suggested file name is the resume name plus the extension, e.g. "Untitled
        // Resume.pdf". A null path, whether from a missing dialog service or from the dialog
        // itself, ends the command before anything is exported.
        var filePath = _fileDialogService?.ShowSaveFileDialog(
            "PDF Files (*.pdf)|*.pdf",
            ResumeName + ".pdf");
        if (filePath is null) return;

        var resume = AssembleCurrentResume();
        _exportService.Export(resume, ResumeExportFormat.Pdf, filePath);
        StatusText = "Exported as PDF";
    }

    [RelayCommand]
    private void ExportDocx()
    {
        var filePath = _fileDialogService?.ShowSaveFileDialog(
            "Word Documents (*.docx)|*.docx",
            ResumeName + ".docx");
        if (filePath is null) return;

        // Like the other exports, this writes the current form whether or not it has been saved.
        var resume = AssembleCurrentResume();
        _exportService.Export(resume, ResumeExportFormat.Docx, filePath);
        StatusText = "Exported as DOCX";
    }

    [RelayCommand]
    private void ExportPlainText()
    {
        var filePath = _fileDialogService?.ShowSaveFileDialog(
            "Text Files (*.txt)|*.txt",
            ResumeName + ".txt");
        if (filePath is null) return;

        var resume = AssembleCurrentResume();
        _exportService.Export(resume, ResumeExportFormat.PlainText, filePath);
        StatusText = "Exported as Plain Text";
    }

    [RelayCommand]
    private void SendToEditor()
    {
        // The event fires only for non-empty text, so an empty rendering leaves the status
        // unchanged.
        if (_renderService is null) return;
        var resume = AssembleCurrentResume();
        var plainText = _renderService.RenderToPlainText(resume);
        if (!string.IsNullOrEmpty(plainText))
        {
            SendToEditorRequested?.Invoke(this, plainText);
            StatusText = "Resume sent to editor";
        }
    }

    [RelayCommand]
    public void AnalyzeJobDescription()
    {
        // A blank description returns early and keeps any earlier results on screen.
        if (string.IsNullOrWhiteSpace(JobDescriptionText)) return;

        var resume = AssembleCurrentResume();
        var result = _analyzerService.Analyze(JobDescriptionText, resume);

        MatchPercentage = result.MatchPercentage;
        MatchDisplay = $"{result.MatchPercentage:F0}%";
        HasAnalysisResults = true;

        // Both lists are cleared before refilling, so results from an earlier analysis never mix
        // with the new ones.
        AnalyzedKeywords.Clear();
        foreach (var kw in result.Keywords) AnalyzedKeywords.Add(kw);

        OptimizationSuggestions.Clear();
        foreach (var s in result.Suggestions) OptimizationSuggestions.Add(s);

        StatusText = $"Analysis complete: {result.MatchPercentage:F0}% match";
    }

    [RelayCommand]
    public void ClearAnalysis()
    {
        // MatchScore and PreviousMatchScore from tailoring are left as they are.
        JobDescriptionText = string.Empty;
        MatchPercentage = 0;
        MatchDisplay = string.Empty;
        HasAnalysisResults = false;
        AnalyzedKeywords.Clear();
        OptimizationSuggestions.Clear();
        StatusText = "Analysis cleared";
    }

    // ── Internal Methods ──

    public Resume AssembleCurrentResume()
    {
        // Builds a new Resume on each call. ToList copies each section into a new list, but the
        // items are the same objects held by the collections, so a change to an item through the
        // result is seen by the form.
        return new Resume
        {
            Id = _currentResumeId,
            Name = ResumeName,
            TargetRole = TargetRole,
            TemplateId = SelectedTemplate.Name,
            PersonalInfo = new PersonalInfo
            {
                FullName = FullName,
                Email = Email,
                Phone = Phone,
                Location = Location,
                LinkedInUrl = LinkedInUrl,
                WebsiteUrl = WebsiteUrl
            },
            Summary = Summary,
            WorkExperiences = WorkExperiences.ToList(),
            EducationEntries = EducationEntries.ToList(),
            Skills = Skills.ToList(),
            Certifications = Certifications.ToList(),
            Projects = Projects.ToList()
        };
    }

    /// <summary>
    /// Each assignment fires its On…Changed handler, which marks the form dirty while the suppress
    /// flag keeps the timer from starting. The flag is set to false at the end whatever its earlier
    /// value, and IsDirty is left true for the caller to clear.
    /// </summary>
    public void PopulateFromResume(Resume resume)
    {
        _suppressAutoSave = true;
        ResumeName = resume.Name;
        TargetRole = resume.TargetRole;
        SelectedTemplate = _templateRegistry.GetByName(resume.TemplateId);

        FullName = resume.PersonalInfo.FullName;
        Email = resume.PersonalInfo.Email;
        Phone = resume.PersonalInfo.Phone;
        Location = resume.PersonalInfo.Location;
        LinkedInUrl = resume.PersonalInfo.LinkedInUrl;
        WebsiteUrl = resume.PersonalInfo.WebsiteUrl;
        Summary = resume.Summary;

        // The collections receive the resume's own item objects, not copies.
        WorkExperiences.Clear();
        foreach (var item in resume.WorkExperiences)
            WorkExperiences.Add(item);

        EducationEntries.Clear();
        foreach (var item in resume.EducationEntries)
            EducationEntries.Add(item);

        Skills.Clear();
        foreach (var item in resume.Skills)
            Skills.Add(item);

        Certifications.Clear();
        foreach (var item in resume.Certifications)
            Certifications.Add(item);

        Projects.Clear();
        foreach (var item in resume.Projects)
            Projects.Add(item);

        _suppressAutoSave = false;
    }

    /// <summary>
    /// Leaves the current id, analysis results and version list untouched, so callers reset the id
    /// themselves; the template falls back to the first registered one.
    /// </summary>
    private void ClearForm()
    {
        ResumeName = string.Empty;
        TargetRole = string.Empty;
        FullName = string.Empty;
        Email = string.Empty;
        Phone = string.Empty;
        Location = string.Empty;
        LinkedInUrl = string.Empty;
        WebsiteUrl = string.Empty;
        Summary = string.Empty;
        WorkExperiences.Clear();
        EducationEntries.Clear();
        Skills.Clear();
        Certifications.Clear();
        Projects.Clear();
        PreviewHtml = string.Empty;
        SelectedTemplate = AvailableTemplates[0];
    }

    // ── Auto-save ──
    private int _currentResumeId;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread, so auto-save runs on the same thread
    /// as the bound collections.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// While true, MarkDirty still sets IsDirty but does not start the timer.
    /// </summary>
    private bool _suppressAutoSave;

    /// <summary>
    /// Stop followed by Start restarts the two-second interval, so one save follows the last edit:
    /// edits at 0 s, 1 s and 1.5 s lead to a single save at about 3.5 s.
    /// </summary>
    private void MarkDirty()
    {
        IsDirty = true;
        if (_suppressAutoSave) return;
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// A null selection is ignored, so clearing the selection leaves the form as it is.
    /// </summary>
    partial void OnSelectedResumeChanged(Resume? value)
    {
        if (value is not null)
            LoadResume(value);
    }

    /// <summary>
    /// Each change to a bound text field marks the form dirty and, unless suppressed, restarts the
    /// auto-save timer.
    /// </summary>
    partial void OnResumeNameChanged(string value) => MarkDirty();
    partial void OnTargetRoleChanged(string value) => MarkDirty();
    partial void OnFullNameChanged(string value) => MarkDirty();
    partial void OnEmailChanged(string value) => MarkDirty();
    partial void OnPhoneChanged(string value) => MarkDirty();
    partial void OnLocationChanged(string value) => MarkDirty();
    partial void OnLinkedInUrlChanged(string value) => MarkDirty();
    partial void OnWebsiteUrlChanged(string value) => MarkDirty();
    partial void OnSummaryChanged(string value) => MarkDirty();
    /// <summary>
    /// A template change also re-renders the preview when it is visible, so it reflects the new
    /// template at once.
    /// </summary>
    partial void OnSelectedTemplateChanged(ResumeTemplate value)
    {
        MarkDirty();
        if (ActiveTab == ResumeEditorTab.Preview) RefreshPreview();
    }

    // ── AI Rewrite / Tailor + Version History ───────────────────────────────

    // Builds a plain-text outline of the resume (plus the job description, if any)
    // and streams an AI optimization of it into AiResultText.
    [RelayCommand]
    private async Task AiOptimizeResumeAsync()
    {
        // The outline has one Summary line and one Experience line per job, with bullet points
        // joined by "; ".
        var resume = AssembleCurrentResume();
        var resumeText = "Summary: " + resume.Summary + "\n";
        foreach (var we in resume.WorkExperiences)
            resumeText += $"Experience: {we.JobTitle} at {we.Company} — {string.Join("; ", we.BulletPoints)}\n";
        // With a blank summary and no jobs the text is just "Summary: \n", which becomes empty
        // once the label is removed and trimmed, so the command stops with a hint.
        if (string.IsNullOrWhiteSpace(resumeText.Replace("Summary: ", "").Trim()))
        {
            AiStatusText = "Add resume content first";
            return;
        }
        if (!string.IsNullOrWhiteSpace(JobDescriptionText))
            resumeText += "\nTarget job description: " + JobDescriptionText;
        await RunAiAsync(resumeText, LlmTask.ResumeOptimize);
    }

    [RelayCommand]
    private void CancelAi()
    {
        // Cancels only the current run; its OperationCanceledException handler then sets the
        // cancelled status.
        _aiCts?.Cancel();
    }

    /// <summary>
    /// Starting a run cancels the previous one before replacing _aiCts, so at most one run is
    /// current. A superseded run still ends its loop or throws, but every UI write below is skipped
    /// once _aiCts points elsewhere.
    /// </summary>
    private async Task RunAiAsync(string inputText, LlmTask task)
    {
        var llm = ActiveLlmService;
        if (llm is null)
        {
            AiStatusText = "No AI model loaded";
            return;
        }

        var cts = new CancellationTokenSource();
        _aiCts?.Cancel();
        _aiCts = cts;

        IsAiGenerating = true;
        AiStatusText = "Generating...";
        AiResultText = string.Empty;

        try
        {
            var prompt = LlmPromptBuilder.Build(task, inputText, null, null);
            // Progress<T> captures the synchronization context of the thread that creates it, here
            // the UI thread, so reports made from the worker task are posted back to that thread.
            var progress = new Progress<string>(text =>
            {
                if (ReferenceEquals(_aiCts, cts))
                    AiResultText = text;
            });

            // Task.Run keeps the token enumeration off the UI thread.
            var finalText = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                var lastFlush = Environment.TickCount64;
                await foreach (var token in llm.GenerateStreamingAsync(prompt, cts.Token))
                {
                    sb.Append(token);
                    var now = Environment.TickCount64;
                    // Reports are throttled to one per 80 ms of Environment.TickCount64, and
                    // tokens arriving within that window wait in the builder: tokens at 10, 50 and
                    // 90 ms after the start give a single report at 90 ms holding all three.
                    if (now - lastFlush >= 80)
                    {
                        ((IProgress<string>)progress).Report(sb.ToString());
                        lastFlush = now;
                    }
                }
                return sb.ToString();
            });

            // The final text is written after the loop because tokens that arrived after the last
            // report were never flushed.
            if (ReferenceEquals(_aiCts, cts))
            {
                AiResultText = finalText;
                AiStatusText = string.IsNullOrWhiteSpace(AiResultText) ? "No output" : "Done";
            }
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_aiCts, cts))
                AiStatusText = "Cancelled";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_aiCts, cts))
                AiStatusText = "Error: " + ex.Message;
        }
        finally
        {
            // Only the current run clears the shared source and the busy flag, so a superseded run
            // cannot turn off the indicator of the run that replaced it; each run disposes its own
            // source.
            if (ReferenceEquals(_aiCts, cts))
            {
                _aiCts = null;
                IsAiGenerating = false;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Autonomously rewrites the resume for <see cref="JobDescriptionText"/>:
    /// snapshots the pre-tailor version, streams an AI rewrite, parses the
    /// returned JSON, saves it and records the post-tailor version.
    /// </summary>
    [RelayCommand]
    public async Task TailorForJobAsync()
    {
        if (string.IsNullOrWhiteSpace(JobDescriptionText))
        {
            AiStatusText = "Paste a job description first";
            return;
        }
        // Tailoring saves over the stored resume, so it needs a repository and a resume that
        // already has an id.
        if (_repository is null || _currentResumeId == 0)
        {
            AiStatusText = "Save the resume before tailoring";
            return;
        }
        var llm = ActiveLlmService;
        if (llm is null)
        {
            AiStatusText = "No AI model loaded";
            return;
        }

        var resume = AssembleCurrentResume();
        var currentJson = SerializeResume(resume);
        // Captured so the rewrite can be discarded if another resume is loaded during generation.
        var resumeId = _currentResumeId;

        // a) Snapshot the pre-tailor version (best-effort).
        var before = ComputeMatchScore(JobDescriptionText, resume);
        // Both scores start at the pre-tailor value so the final status can show the change, e.g.
        // "Tailored. Match: 45% -> 70%".
        PreviousMatchScore = before;
        MatchScore = before;
        if (_versionRepository is not null)
        {
            try
            {
                // A failure to store the snapshot is swallowed so it does not block tailoring.
                await _versionRepository.SaveVersionAsync(
                    _currentResumeId, currentJson, "Pre-tailor",
                    JobDescriptionText, before);
            }
            catch { /* best-effort */ }
        }

        // b) Stream the AI rewrite into AiResultText (guarded by ReferenceEquals).
        var cts = new CancellationTokenSource();
        _aiCts?.Cancel();
        _aiCts = cts;

        IsAiGenerating = true;
        AiStatusText = "Tailoring resume...";
        AiResultText = string.Empty;

        string finalText;
        var superseded = false;
        try
        {
            // The prompt receives the resume as camelCase JSON together with the job description.
            var prompt = LlmPromptBuilder.Build(LlmTask.ResumeTailor, currentJson, JobDescriptionText, null);
            var progress = new Progress<string>(text =>
            {
                if (ReferenceEquals(_aiCts, cts))
                    AiResultText = text;
            });

            finalText = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                var lastFlush = Environment.TickCount64;
                await foreach (var token in llm.GenerateStreamingAsync(prompt, cts.Token))
                {
                    sb.Append(token);
                    var now = Environment.TickCount64;
                    if (now - lastFlush >= 80)
                    {
                        ((IProgress<string>)progress).Report(sb.ToString());
                        lastFlush = now;
                    }
                }
                return sb.ToString();
            });

            if (ReferenceEquals(_aiCts, cts))
                AiResultText = finalText;
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_aiCts, cts))
                AiStatusText = "Tailoring cancelled";
            return;
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_aiCts, cts))
                AiStatusText = "Tailoring failed: " + ex.Message;
            return;
        }
        finally
        {
            // The finally block also runs for the returns in both catch blocks; the flag matters
            // only on the success path, where a run replaced by a newer one stops without touching
            // the form.
            superseded = !ReferenceEquals(_aiCts, cts);
            if (!superseded)
            {
                _aiCts = null;
                IsAiGenerating = false;
            }
            cts.Dispose();
        }

        if (superseded) return;
        // LoadResume changes _currentResumeId, so a mismatch with the captured id means another
        // resume was opened during generation.
        if (_currentResumeId != resumeId)
        {
            AiStatusText = "Another resume was opened while tailoring; left it unchanged";
            return;
        }

        // c) Parse the rewritten resume JSON defensively.
        var rewritten = TryParseRewrittenResume(finalText);
        if (rewritten is null)
        {
            AiStatusText = "AI rewrite returned non-JSON; left resume unchanged";
            return;
        }
        // Id, name, target role and template come from the form, so only content is taken from the
        // AI output; any values for them in the JSON are overwritten.
        rewritten.Id = _currentResumeId;
        rewritten.Name = ResumeName;
        rewritten.TargetRole = TargetRole;
        rewritten.TemplateId = SelectedTemplate.Name;

        // d) Persist the rewritten resume and the post-tailor version.
        PopulateFromResume(rewritten);
        // The form is filled before saving so it shows the rewrite; ReplaceListed then clears the
        // dirty flag that filling raised.
        var saved = await _repository.SaveAsync(rewritten);
        ReplaceListed(saved);

        if (_versionRepository is not null)
        {
            try
            {
                var afterJson = SerializeResume(rewritten);
                var after = ComputeMatchScore(JobDescriptionText, rewritten);
                MatchScore = after;
                // The post-tailor version is stored under the id returned by the save, with the
                // score of the rewritten resume.
                await _versionRepository.SaveVersionAsync(
                    saved.Id, afterJson, "AI tailored",
                    JobDescriptionText, after);
            }
            catch { /* best-effort */ }
        }
        else
        {
            // Still compute the match score even without persistence.
            MatchScore = ComputeMatchScore(JobDescriptionText, rewritten);
        }

        // Reloading shows both new versions in the list.
        await LoadVersionsAsync();
        AiStatusText = $"Tailored. Match: {PreviousMatchScore}% -> {MatchScore}%";
    }

    /// <summary>
    /// Reloads <see cref="Versions"/> from the version repository for the
    /// current resume. Clears the list when there is no repository or no
    /// saved resume.
    /// </summary>
    [RelayCommand]
    public async Task LoadVersionsAsync()
    {
        if (_versionRepository is null || _currentResumeId == 0)
        {
            Versions.Clear();
            return;
        }
        var resumeId = _currentResumeId;
        // The id is read before the await so the check below can detect a switch of resume while
        // fetching.
        var versions = await _versionRepository.GetVersionsForResumeAsync(resumeId);
        if (_currentResumeId != resumeId) return; // another resume was opened meanwhile
        Versions.Clear();
        foreach (var v in versions)
            Versions.Add(v);
    }

    /// <summary>
    /// Restores a saved version: parses its JSON snapshot, retargets it onto
    /// the current selection, saves it, and reloads the version list.
    /// </summary>
    [RelayCommand]
    public async Task RestoreVersionAsync(ResumeVersionEntity? version)
    {
        if (version is null || _repository is null || _currentResumeId == 0)
            return;

        // Snapshots go through the same parser as AI output, so one whose personal info or section
        // lists are null is rejected.
        var resume = TryParseRewrittenResume(version.ContentJson);
        if (resume is null)
        {
            AiStatusText = "Cannot restore: snapshot JSON is invalid";
            return;
        }
        // As in tailoring, the current name, target role and template are kept, so only content is
        // restored; restoring itself records no new version.
        resume.Id = _currentResumeId;
        resume.Name = ResumeName;
        resume.TargetRole = TargetRole;
        resume.TemplateId = SelectedTemplate.Name;

        PopulateFromResume(resume);
        ReplaceListed(await _repository.SaveAsync(resume));
        await LoadVersionsAsync();
        StatusText = $"Restored: {version.Label}";
    }

    [RelayCommand]
    public void DiffVersions(ResumeVersionEntity? version)
    {
        if (version is null)
            return;

        // The right-hand side is the unsaved form serialized with the snapshot options, labelled
        // "Current" and stamped with the current UTC time.
        var currentJson = SerializeResume(AssembleCurrentResume());
        DiffVersionsRequested?.Invoke(
            this,
            new ResumeDiffRequest(
                version.Label, version.CreatedAt, version.ContentJson,
                "Current", DateTime.UtcNow, currentJson));
    }

    private int ComputeMatchScore(string jd, Resume resume)
    {
        var analysis = _analyzerService.Analyze(jd, resume);
        // Math.Round rounds midpoints to the even neighbour by default, so 72.5 gives 72 and 73.5
        // gives 74.
        return (int)Math.Round(analysis.MatchPercentage);
    }

    private static string SerializeResume(Resume resume)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Serialize(resume, JsonOptions);
        }
        catch
        {
            // A serialization failure yields "{}", so callers always get a string to store, send
            // or compare.
            return "{}";
        }
    }

    // Serializer options for resume snapshots and the AI rewrite JSON parsing path.
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Defensively extracts the first '{' .. last '}' substring of an LLM
    /// response and deserializes it into a <see cref="Resume"/>. Returns null
    /// when no JSON object is found, deserialization fails or the JSON sets the
    /// personal info or a section list to null.
    /// </summary>
    private static Resume? TryParseRewrittenResume(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // Rejects text without braces and text such as "} {" whose last closing brace comes before
        // the first opening one.
        if (start < 0 || end <= start) return null;

        // The slice runs from the first '{' to the last '}', so prose around a single object is
        // dropped, e.g. "Here it is: {…} Hope this helps"; two separate objects give a slice
        // spanning both, which fails to deserialize.
        var json = text[start..(end + 1)];
        try
        {
            // JsonOptions applies the camelCase policy when reading too, and names match
            // case-sensitively by default, so keys in any other casing are ignored.
            var resume = System.Text.Json.JsonSerializer.Deserialize<Resume>(json, JsonOptions);
            return resume is { PersonalInfo: not null, WorkExperiences: not null, EducationEntries: not null,
                Skills: not null, Certifications: not null, Projects: not null } ? resume : null;
        }
        catch
        {
            // Any deserialization exception becomes null instead of reaching the caller.
            return null;
        }
    }

    private bool _disposed;

    public void Dispose()
    {
        // The flag makes repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        // Failures while stopping the timer or cancelling the current AI run are swallowed so
        // disposal completes.
        try { _autoSaveTimer?.Stop(); } catch { }
        try
        {
            _aiCts?.Cancel();
            _aiCts?.Dispose();
        }
        catch { }
    }
}
