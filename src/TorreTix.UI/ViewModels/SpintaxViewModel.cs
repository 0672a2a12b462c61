/*
 * Drives a spintax editing panel. Text typed into SpintaxText is re-analysed after a 300 ms pause,
 * which fills diagnostics, the variant count, the length range, five preview variants and a list
 * of conditionals from one SpintaxEngine. Commands generate batches, either plain or one output
 * per row loaded from a CSV or JSON file. They also sample how often the first top-level spin
 * group's options are picked, normalize weights, insert templates, and copy text or hand it to
 * another editor through events. An AI panel streams a completion from whichever service
 * ActiveLlmService selects and holds it as a pending result until it is accepted or discarded.
 * Long work runs in Task.Run on snapshots of the text, and results are written back to observable
 * properties after the await.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Services;
using TorreTix.Spintax;
using TorreTix.Spintax.Generator;
using TorreTix.Spintax.Parser.Ast;
using TorreTix.Spintax.Validation;

namespace TorreTix.UI.ViewModels;

public partial class SpintaxViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// One engine shared by analysis, previews, Respin and variable batches;
    /// BuildDistributionReport creates its own instead.
    /// </summary>
    private readonly SpintaxEngine _engine = new();
    /// <summary>
    /// Debounce timer: every text edit restarts it, and its tick runs UpdateAnalysis once, after
    /// 300 ms without further edits.
    /// </summary>
    private readonly DispatcherTimer _parseTimer;
    /// <summary>
    /// These two stay null when the parameterless constructor is used, since only the DI
    /// constructor assigns them.
    /// </summary>
    private readonly ILlmService _builtInLlm;
    private readonly ILlmService _ollamaLlm;
    private readonly IFileDialogService? _fileDialog;
    /// <summary>
    /// Exists only while RunAiAsync is running; CancelAi and Dispose cancel through it, and
    /// RunAiAsync disposes and clears it when done.
    /// </summary>
    private CancellationTokenSource? _aiCts;
    /// <summary>
    /// Lets Dispose run its cleanup only once.
    /// </summary>
    private bool _disposed;

    // ── Observable properties ──────────────────────────────────────────
    /// <summary>All generation modes for the UI dropdown.</summary>
    public GenerationMode[] AvailableGenerationModes { get; } = Enum.GetValues<GenerationMode>();

    /// <summary>
    /// Every change restarts the debounce timer through OnSpintaxTextChanged, including changes
    /// made by Clear, NormalizeWeights, InsertExample and AcceptAiResult.
    /// </summary>
    [ObservableProperty] private string _spintaxText = string.Empty;
    [ObservableProperty] private string _previewText = string.Empty;
    [ObservableProperty] private GenerationMode _generationMode;
    [ObservableProperty] private string _variantCountDisplay = "0 variants";
    [ObservableProperty] private string _lengthRangeDisplay = string.Empty;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _warningCount;
    [ObservableProperty] private string _statusText = "Ready";
    public ObservableCollection<Diagnostic> Diagnostics { get; } = [];
    public ObservableCollection<string> PreviewVariants { get; } = [];
    public ObservableCollection<string> BatchVariants { get; } = [];
    /// <summary>
    /// Count and duplicate setting handed to BatchGenerationService by GenerateBatchAsync.
    /// </summary>
    [ObservableProperty] private int _batchCount = 100;
    [ObservableProperty] private bool _skipDuplicates = true;
    [ObservableProperty] private bool _isBatchGenerating;
    [ObservableProperty] private int _batchProgress;
    [ObservableProperty] private string _batchStatusText = string.Empty;
    [ObservableProperty] private bool _isBatchMode;
    /// <summary>
    /// Present only while GenerateBatchAsync runs; CancelBatch cancels through it.
    /// </summary>
    private CancellationTokenSource? _batchCts;
    /// <summary>
    /// Rows from the last successful variable file load, each mapping a column name to a value;
    /// reset to empty when a load fails.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> VariableRows { get; private set; } = Array.Empty<Dictionary<string, string>>();
    [ObservableProperty] private int _variableRowCount;
    [ObservableProperty] private bool _hasVariableRows;
    [ObservableProperty] private bool _isSamplingDistribution;
    [ObservableProperty] private string _distributionReport = string.Empty;
    [ObservableProperty] private bool _hasDistributionReport;
    public ObservableCollection<SpintaxConditionalSummary> Conditionals { get; } = [];
    [ObservableProperty] private bool _hasConditionals;
    [ObservableProperty] private bool _showDiagnostics;

    // ── AI agent panel state ───────────────────────────────────────────
    [ObservableProperty] private bool _isAiGenerating;
    [ObservableProperty] private string _aiStatusText = string.Empty;
    [ObservableProperty] private string _aiResultText = string.Empty;
    /// <summary>
    /// Holds the AI answer until AcceptAiResult copies it into SpintaxText or DiscardAiResult drops
    /// it.
    /// </summary>
    [ObservableProperty] private string _pendingAiResult = string.Empty;
    [ObservableProperty] private bool _hasPendingAiResult;

    /// <summary>
    /// Raised with the single preview, or with all batch variants joined by newlines; the handler
    /// decides where the text goes.
    /// </summary>
    public event EventHandler<string>? SendToEditorRequested;
    public event EventHandler? ImportFromEditorRequested;
    [ObservableProperty] private string? _pendingImportText;

    // ── DI constructor ─────────────────────────────────────────────────
    public SpintaxViewModel(LlamaSharpLlmService builtInLlm, OllamaLlmService ollamaLlm, IFileDialogService? fileDialog = null) : this()
    {
        // The chained parameterless constructor has already run at this point and set up the parse
        // timer.
        _builtInLlm = builtInLlm;
        _ollamaLlm = ollamaLlm;
        _fileDialog = fileDialog;
    }

    /// <summary>Active model: built-in if loaded, otherwise Ollama.</summary>
    private ILlmService? ActiveLlmService => LlmPromptBuilder.SelectActive(_builtInLlm, _ollamaLlm);

    public SpintaxViewModel()
    {
        // Created on the constructing thread, so ticks run on that thread's dispatcher, where
        // UpdateAnalysis can update the bound collections.
        _parseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _parseTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot; without it, analysis would repeat every 300
            // ms.
            _parseTimer.Stop();
            UpdateAnalysis();
        };
    }

    // ── Changed partial methods ────────────────────────────────────────
    partial void OnSpintaxTextChanged(string value)
    {
        // Stop followed by Start resets the interval, so continuous typing defers analysis until
        // 300 ms after the last change.
        _parseTimer.Stop();
        _parseTimer.Start();
    }

    partial void OnGenerationModeChanged(GenerationMode value)
    {
        // A mode change re-analyses at once rather than waiting for the timer, because preview
        // generation depends on the mode; empty text has nothing to preview.
        if (!string.IsNullOrEmpty(SpintaxText))
            UpdateAnalysis();
    }

    partial void OnVariableRowCountChanged(int value)
    {
        HasVariableRows = value > 0;
    }

    partial void OnDistributionReportChanged(string value)
    {
        HasDistributionReport = !string.IsNullOrEmpty(value);
    }

    // ── Commands ────────────────────────────────────────────────────────

    [RelayCommand]
    private void Respin()
    {
        if (string.IsNullOrEmpty(SpintaxText)) return;
        try
        {
            // Re-parses the current text instead of reusing the last analysis, so edits still
            // waiting on the timer are picked up; any failure replaces the preview with an error
            // marker.
            var doc = _engine.Parse(SpintaxText);
            GeneratePreviews(doc);
        }
        catch
        {
            PreviewText = "[Error generating preview]";
        }
    }

    [RelayCommand]
    private void CopyPreview()
    {
        if (!string.IsNullOrEmpty(PreviewText))
        {
            // Clipboard failures are swallowed so the command never throws.
            try { Clipboard.SetText(PreviewText); }
            catch { /* clipboard unavailable in headless/test */ }
        }
    }

    [RelayCommand]
    private void CopyAllPreviews()
    {
        if (PreviewVariants.Count == 0) return;
        // The blank padding entries added by GeneratePreviews end up as empty lines in the copied
        // text.
        var all = string.Join(Environment.NewLine, PreviewVariants);
        try { Clipboard.SetText(all); }
        catch { /* clipboard unavailable in headless/test */ }
    }

    [RelayCommand]
    private void Clear()
    {
        // Emptying the text starts the debounce timer, and its later tick takes UpdateAnalysis's
        // empty-text branch, which clears these fields again.
        SpintaxText = string.Empty;
        PreviewText = string.Empty;
        VariantCountDisplay = "0 variants";
        LengthRangeDisplay = string.Empty;
        ErrorCount = 0;
        WarningCount = 0;
        StatusText = "Ready";
        Diagnostics.Clear();
        Conditionals.Clear();
        HasConditionals = false;
        PreviewVariants.Clear();
        BatchVariants.Clear();
        BatchStatusText = string.Empty;
        BatchProgress = 0;
        DistributionReport = string.Empty;
    }

    [RelayCommand]
    private void Validate()
    {
        // Stopping a pending tick avoids a second, identical analysis right after this one.
        _parseTimer.Stop();
        UpdateAnalysis();
        ShowDiagnostics = true;
    }

    /// <summary>
    /// Normalize sibling weights so each spin group's declared percentages
    /// sum to 100. Groups with partial weights (non-zero sum but not 100)
    /// get scaled up to fill 100; all-zero groups are left alone.
    /// </summary>
    [RelayCommand]
    private void NormalizeWeights()
    {
        if (string.IsNullOrEmpty(SpintaxText)) return;
        var result = WeightNormalizer.Normalize(SpintaxText);
        // Text is replaced only when at least one group changed and the result actually differs;
        // assigning SpintaxText then schedules re-analysis through the timer.
        if (result.GroupsNormalized > 0
            && !string.Equals(result.Text, SpintaxText, StringComparison.Ordinal))
        {
            SpintaxText = result.Text;
            StatusText = $"Normalized {result.GroupsNormalized} group(s)";
        }
        else
        {
            StatusText = "All weights already balanced";
        }
    }

    /// <summary>
    /// Sample-based distribution report: parse + clone + generate N seeded variants,
    /// count which options are actually picked in each top-level spin group, and
    /// show a table of declared weight vs observed frequency.
    /// </summary>
    [RelayCommand]
    private async Task SampleDistributionAsync()
    {
        // The flag blocks overlapping runs from repeated clicks.
        if (string.IsNullOrEmpty(SpintaxText) || IsSamplingDistribution) return;
        IsSamplingDistribution = true;
        DistributionReport = "Sampling…";

        try
        {
            // Snapshot taken on the UI thread so the background work never reads the bound
            // property.
            var text = SpintaxText;
            // Run off the UI thread — 100+ spintax pipelines add up.
            DistributionReport = await Task.Run(() => BuildDistributionReport(text));
        }
        catch (Exception ex)
        {
            DistributionReport = $"Error: {ex.Message}";
        }
        finally
        {
            IsSamplingDistribution = false;
        }
    }

    /// <summary>
    /// Static, with its own engine, so it shares no state with the view model when run off the UI
    /// thread; the seed fixes the random sequence it uses.
    /// </summary>
    internal static string BuildDistributionReport(string spintaxText, int sampleSize = 100, int seed = 42)
    {
        if (string.IsNullOrEmpty(spintaxText)) return string.Empty;

        var engine = new SpintaxEngine();
        DocumentNode doc;
        try
        {
            // Parse failures come back as report text rather than as an exception.
            doc = engine.Parse(spintaxText);
        }
        catch (Exception ex)
        {
            return $"Parse error: {ex.Message}";
        }

        // Find the first spin group at the document level — summarize the top-level
        // choice the user probably cares about. Deeper groups appear as sub-samples
        // inside each top-level option's rendered output.
        SpinGroupNode? topLevel = null;
        foreach (var node in doc.Children)
        {
            if (node is SpinGroupNode sg)
            {
                topLevel = sg;
                break;
            }
        }

        // A document with no spin group at top level, or whose first group is empty, gets a
        // message instead of a table.
        if (topLevel is null || topLevel.Options.Count == 0)
            return "No top-level spin group found.";

        var labels = new List<string>(topLevel.Options.Count);
        var declaredWeights = new List<int?>(topLevel.Options.Count);
        // Declared weights follow the same inference as PickIndex: whatever remains of 100 is
        // split evenly, by integer division, among unweighted options. Example: {40%A|B|C} gives
        // 40 declared and 2 unweighted, so each gets 30; once declared weights reach or pass 100,
        // the inferred share is 0.
        int totalDeclared = topLevel.Options.OfType<WeightedOptionNode>().Sum(w => w.WeightPercent);
        int unweightedCount = topLevel.Options.Count(o => o is not WeightedOptionNode);
        int inferred = unweightedCount > 0
            ? Math.Max(0, 100 - totalDeclared) / unweightedCount
            : 0;

        foreach (var opt in topLevel.Options)
        {
            labels.Add(StringifyOption(opt));
            if (opt is WeightedOptionNode w)
            {
                declaredWeights.Add(w.WeightPercent);
            }
            else if (totalDeclared > 0)
            {
                // In a mixed group, unweighted options show their inferred share.
                declaredWeights.Add(inferred);
            }
            else
            {
                // All unweighted → uniform; no declared weight to show.
                declaredWeights.Add(null);
            }
        }

        // One Random feeds both PickIndex and the generator, so the seed fixes the whole draw
        // sequence.
        var rng = new Random(seed);
        var counts = new int[topLevel.Options.Count];
        var gen = new SpintaxGenerator(rng);

        // Walk the top-level group pick ourselves (without re-rendering) to avoid
        // sub-group randomisation diluting the signal. We'll generate the full
        // output purely to confirm the engine doesn't throw on each sample.
        for (int i = 0; i < sampleSize; i++)
        {
            // The tally comes from PickIndex alone; the output of Generate is discarded.
            int index = PickIndex(topLevel, rng);
            gen.Generate(doc);
            counts[index]++;
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("Sampled ").Append(sampleSize).Append(" variants (seed=")
          .Append(seed).AppendLine(")");
        for (int i = 0; i < topLevel.Options.Count; i++)
        {
            // Integer percentage, truncated toward zero: 37 picks out of 100 report 37%, and 2 out
            // of 3 would report 66%.
            int pct = counts[i] * 100 / sampleSize;
            sb.Append("Option '")
              .Append(Truncate(labels[i], 30))
              .Append("': ");
            if (declaredWeights[i] is int d)
            {
                sb.Append("declared ").Append(d).Append("%, ");
            }
            else
            {
                sb.Append("declared n/a, ");
            }
            sb.Append("observed ").Append(pct)
              .Append("% (").Append(counts[i]).Append("/").Append(sampleSize).AppendLine(")");
        }

        // Removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Cumulative-weight pick: rolls in [0, total) and returns the first option whose running
    /// weight sum exceeds the roll.
    /// </summary>
    private static int PickIndex(SpinGroupNode group, Random rng)
    {
        // Mirrors SpintaxGenerator.PickOption but returns the index so we can
        // tally counts (and doesn't need PickOption's visibility).
        if (group.Options.Any(o => o is WeightedOptionNode))
        {
            int totalDeclared = group.Options.OfType<WeightedOptionNode>().Sum(w => w.WeightPercent);
            int unweightedCount = group.Options.Count(o => o is not WeightedOptionNode);
            int remainder = Math.Max(0, 100 - totalDeclared);
            int inferred = unweightedCount > 0 ? remainder / unweightedCount : 0;

            // Example: {40%Hello|30%Hi|20%Hey|10%Greetings} totals 100; a roll of 55 passes 40 and
            // falls under 70 at index 1, so Hi is picked. With {50%A|B|C|D}, the remainder of 50
            // splits into 16 each, so the roll range is 50 + 48 = 98.
            int roll = rng.Next(totalDeclared + inferred * unweightedCount);
            int cumulative = 0;
            for (int i = 0; i < group.Options.Count; i++)
            {
                int w = group.Options[i] is WeightedOptionNode wo ? wo.WeightPercent : inferred;
                cumulative += w;
                if (roll < cumulative) return i;
            }
            // Reached only when the roll never falls under the running sum, for instance when
            // every weight is 0 and Random.Next(0) returns 0; the last option is then returned.
            return group.Options.Count - 1;
        }
        // Groups without any weighted option are picked uniformly.
        return rng.Next(group.Options.Count);
    }

    private static string StringifyOption(OptionNode opt)
    {
        // Flatten the option's children back to a readable label so users
        // recognise which report row corresponds to which option.
        var sb = new System.Text.StringBuilder();
        // Recursive walk that rebuilds source-like syntax: text as is, nested groups in braces
        // with bars, conditionals in their if form, and variables between percent signs. Option
        // weights are not printed, and node kinds the switch does not match add nothing to the
        // label.
        void Walk(IEnumerable<SpintaxNode> nodes)
        {
            foreach (var n in nodes)
            {
                switch (n)
                {
                    case TextNode t: sb.Append(t.Text); break;
                    case SpinGroupNode sg:
                        sb.Append('{');
                        for (int i = 0; i < sg.Options.Count; i++)
                        {
                            if (i > 0) sb.Append('|');
                            Walk(sg.Options[i].Children);
                        }
                        sb.Append('}');
                        break;
                    case ConditionalNode c:
                        sb.Append("{if:").Append(c.Variable).Append('=').Append(c.Value).Append('>');
                        Walk(c.TrueOption.Children);
                        sb.Append('|');
                        Walk(c.FalseOption.Children);
                        sb.Append('}');
                        break;
                    case VariableNode v:
                        sb.Append('%').Append(v.Name).Append('%');
                        break;
                }
            }
        }
        Walk(opt.Children);
        return sb.ToString();
    }

    /// <summary>
    /// Keeps the result at max characters including the ellipsis: a 40-character label with max 30
    /// becomes 29 characters followed by the ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s.Substring(0, max - 1) + "…" : s;

    /// <summary>
    /// Inserts a curated spintax template at the top of the editor.
    /// Keys: "weighted-greeting", "conditional-tone", "ab-test-subject", "weighted-cta".
    /// </summary>
    [RelayCommand]
    private void InsertExample(string key)
    {
        if (string.IsNullOrEmpty(key)) return;

        var example = key switch
        {
            "weighted-greeting" => "{40%Hello|30%Hi|20%Hey|10%Greetings}, friend.",
            "conditional-tone" => "{if:tone=formal>Dear Sir|Hey there}",
            "ab-test-subject" => "Subject: {50%Save 20%% today|50%Limited-time offer inside}",
            "weighted-cta" => "{60%Sign up now|30%Get started|10%Learn more}",
            _ => string.Empty
        };

        // Unknown keys map to an empty string and leave the editor unchanged.
        if (string.IsNullOrEmpty(example)) return;

        // Prepend so existing content survives.
        SpintaxText = string.IsNullOrEmpty(SpintaxText)
            ? example
            : example + Environment.NewLine + SpintaxText;
    }

    [RelayCommand]
    private void ImportFromEditor()
    {
        // Only raises the event; this class never reads the other editor itself.
        ImportFromEditorRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SendToEditor()
    {
        if (!string.IsNullOrEmpty(PreviewText))
            SendToEditorRequested?.Invoke(this, PreviewText);
    }

    [RelayCommand]
    private async Task GenerateBatchAsync()
    {
        // Ignored while a batch is already running or when the text is empty.
        if (string.IsNullOrEmpty(SpintaxText) || IsBatchGenerating) return;

        IsBatchGenerating = true;
        BatchProgress = 0;
        BatchStatusText = "Generating...";
        BatchVariants.Clear();
        // Created for each run and disposed in finally, so CancelBatch has a token only while a
        // batch runs.
        _batchCts = new CancellationTokenSource();

        try
        {
            var service = new BatchGenerationService();
            var options = new BatchGenerationService.BatchOptions
            {
                Count = BatchCount,
                Mode = GenerationMode,
                SkipDuplicates = SkipDuplicates
            };

            // Progress is created on the UI thread and captures its synchronization context, so
            // reports from the service update BatchProgress there.
            var progress = new Progress<int>(p => BatchProgress = p);
            var result = await service.GenerateAsync(SpintaxText, options, progress, _batchCts.Token);

            // Variants are added only once the whole batch has returned.
            foreach (var v in result.Variants) BatchVariants.Add(v);

            BatchStatusText = $"{result.Variants.Count} variants | {result.DuplicatesSkipped} dupes skipped | Avg: {result.AvgLength:F0} chars | {result.Elapsed.TotalSeconds:F1}s";
            BatchProgress = 100;
        }
        catch (OperationCanceledException)
        {
            BatchStatusText = $"Cancelled — {BatchVariants.Count} variants generated";
        }
        catch (Exception ex)
        {
            BatchStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsBatchGenerating = false;
            // Disposed and cleared together, so a later CancelBatch finds null rather than a
            // disposed source.
            _batchCts?.Dispose();
            _batchCts = null;
        }
    }

    [RelayCommand]
    private void CancelBatch()
    {
        _batchCts?.Cancel();
    }

    [RelayCommand]
    private void ExportBatchToClipboard()
    {
        if (BatchVariants.Count == 0) return;
        var all = string.Join(Environment.NewLine, BatchVariants);
        try { Clipboard.SetText(all); }
        catch { /* clipboard unavailable in headless/test */ }
    }

    [RelayCommand]
    private void SendBatchToEditor()
    {
        if (BatchVariants.Count == 0) return;
        var all = string.Join(Environment.NewLine, BatchVariants);
        SendToEditorRequested?.Invoke(this, all);
    }

    /// <summary>
    /// Load variable data (CSV or JSON) from a file.
    /// CSV columns are treated as variable names; each row is a variable set.
    /// JSON array entries map directly to Dictionary&lt;string,string&gt; rows.
    /// </summary>
    [RelayCommand]
    private async Task LoadVariablesFromFile()
    {
        // Without a dialog service, only LoadVariablesFromPathAsync can load variables.
        if (_fileDialog is null)
        {
            StatusText = "File dialog not available";
            return;
        }

        var path = _fileDialog.ShowOpenFileDialog(
            filter: "Variable data (*.csv;*.json)|*.csv;*.json|CSV files (*.csv)|*.csv|JSON files (*.json)|*.json|All files (*.*)|*.*",
            title: null);

        // A cancelled dialog yields no path and leaves the current rows untouched.
        if (string.IsNullOrEmpty(path)) return;

        await LoadVariablesFromPathAsync(path);
    }

    /// <summary>
    /// Reads variable rows from an absolute path. Public so it can be used
    /// without going through a dialog service.
    /// CSV: first row = variable names; each subsequent row = one variable set.
    /// JSON: array of objects, or single object keyed by variable name.
    /// </summary>
    public async Task LoadVariablesFromPathAsync(string path)
    {
        try
        {
            var content = await File.ReadAllTextAsync(path);
            IReadOnlyList<Dictionary<string, string>> rows;

            // The extension check ignores case; only .json goes to the JSON reader, and every
            // other extension, not just .csv, is parsed as CSV.
            if (Path.GetExtension(path).ToLowerInvariant() == ".json")
            {
                rows = TorreTix.Core.Utilities.VariableDataReader.ParseJson(content);
            }
            else
            {
                rows = TorreTix.Core.Utilities.VariableDataReader.Parse(content);
            }

            VariableRows = rows;
            VariableRowCount = rows.Count;

            // Column names are taken from the first row only.
            var columns = rows.Count > 0
                ? string.Join(", ", rows[0].Keys)
                : "(none)";
            StatusText = $"Loaded {rows.Count} row(s); columns: {columns}";
        }
        catch (Exception ex)
        {
            // A failed load clears earlier rows, so later variable batches cannot use stale data.
            VariableRows = Array.Empty<Dictionary<string, string>>();
            VariableRowCount = 0;
            StatusText = $"Failed to load variables: {ex.Message}";
        }
    }

    /// <summary>
    /// Generate one output per loaded variable row and populate BatchVariants.
    /// Each row is used as the SpintaxEngine variables dictionary.
    /// </summary>
    [RelayCommand]
    private async Task GenerateBatchWithVariables()
    {
        // Needs text, at least one loaded row and no batch in progress.
        if (string.IsNullOrEmpty(SpintaxText) || VariableRows.Count == 0 || IsBatchGenerating)
            return;

        IsBatchGenerating = true;
        IsBatchMode = true;
        BatchStatusText = $"Generating {VariableRows.Count} variable variants...";
        BatchVariants.Clear();
        BatchProgress = 0;

        try
        {
            // The background loop reads these snapshots taken on the UI thread, together with one
            // Random shared by every row.
            var spintax = SpintaxText;
            var rows = VariableRows;
            var rng = new Random();

            var results = await Task.Run(() =>
            {
                var list = new List<string>(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    // Each row is copied into a fresh dictionary, so whatever the engine does with
                    // its variables touches only the copy and not VariableRows.
                    var output = _engine.Generate(spintax, random: rng, variables: new Dictionary<string, string>(rows[i]));
                    list.Add(output);
                }
                return list;
            });

            // A --- separator goes between outputs but not after the last one, so 3 rows give 5
            // entries.
            for (int i = 0; i < results.Count; i++)
            {
                BatchVariants.Add(results[i]);
                if (i < results.Count - 1)
                    BatchVariants.Add("---");
            }

            BatchStatusText = $"{results.Count} variant(s) generated from variable rows";
            BatchProgress = 100;
        }
        catch (Exception ex)
        {
            BatchStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsBatchGenerating = false;
        }
    }

    // ── Analysis ────────────────────────────────────────────────────────

    public void UpdateAnalysis()
    {
        // Empty text resets every analysis field and the previews instead of running the engine.
        if (string.IsNullOrEmpty(SpintaxText))
        {
            Diagnostics.Clear();
            Conditionals.Clear();
            HasConditionals = false;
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
            // The steps run in order: validate, count, length range, parse with previews, then
            // conditionals. An exception at any step keeps the results of earlier steps and only
            // sets the status.
            var diags = _engine.Validate(SpintaxText);

            Diagnostics.Clear();
            foreach (var d in diags) Diagnostics.Add(d);
            ErrorCount = diags.Count(d => d.Severity == DiagnosticSeverity.Error);
            WarningCount = diags.Count(d => d.Severity == DiagnosticSeverity.Warning);

            var variantCount = _engine.GetVariantCount(SpintaxText);
            VariantCountDisplay = FormatVariantCount(variantCount);

            var (min, max) = _engine.GetLengthRange(SpintaxText);
            // A fixed-length text shows one number; otherwise the range is shown as min–max.
            LengthRangeDisplay = min == max
                ? $"{min} chars"
                : $"{min}–{max} chars";

            var doc = _engine.Parse(SpintaxText);
            GeneratePreviews(doc);

            // ── Conditionals panel refresh ─────────────────────────────
            Conditionals.Clear();
            foreach (var c in SpintaxConditionalSummary.Collect(doc))
                Conditionals.Add(c);
            HasConditionals = Conditionals.Count > 0;

            // Errors take precedence in the status, then warnings, then the valid message.
            StatusText = ErrorCount > 0
                ? $"{ErrorCount} error(s), {WarningCount} warning(s)"
                : WarningCount > 0 ? $"{WarningCount} warning(s)" : "Valid spintax";
        }
        catch (Exception ex)
        {
            StatusText = $"Parse error: {ex.Message}";
        }
    }

    /// <summary>
    /// Fills PreviewText and the five preview slots according to GenerationMode; modes without
    /// their own case, Random included, fall through to default.
    /// </summary>
    private void GeneratePreviews(DocumentNode doc)
    {
        PreviewVariants.Clear();

        switch (GenerationMode)
        {
            case GenerationMode.Sequential:
            {
                var gen = new SequentialGenerator();
                // The count is capped at 5 before the int cast, so the conversion cannot overflow
                // however large the count is; a count of 0 leaves PreviewText as it was.
                var count = (int)BigInteger.Min(_engine.GetVariantCount(doc), 5);
                if (count > 0) PreviewText = gen.Generate(doc, variantIndex: 0);
                for (int i = 0; i < count; i++)
                    PreviewVariants.Add(gen.Generate(doc, variantIndex: i));
                break;
            }
            case GenerationMode.UniqueRandom:
            {
                // A null result ends the list, as the generator then found no new variant within
                // its retries.
                var gen = new UniqueRandomGenerator(maxRetries: 100);
                var first = gen.Generate(doc);
                PreviewText = first ?? string.Empty;
                if (first is not null) PreviewVariants.Add(first);
                for (int i = 1; i < 5; i++)
                {
                    var v = gen.Generate(doc);
                    if (v is null) break;
                    PreviewVariants.Add(v);
                }
                break;
            }
            case GenerationMode.Exhaustive:
            {
                // At most 100 combinations are built; the first becomes PreviewText and up to five
                // are listed.
                var variants = _engine.GenerateAll(doc, maxCount: 100);
                PreviewText = variants.Count > 0 ? variants[0] : string.Empty;
                foreach (var v in variants.Take(5))
                    PreviewVariants.Add(v);
                break;
            }
            default:
            {
                // PreviewText is drawn separately, so it need not match any of the five listed
                // variants.
                PreviewText = _engine.Generate(doc);
                for (int i = 0; i < 5; i++)
                    PreviewVariants.Add(_engine.Generate(doc));
                break;
            }
        }

        // Padding leaves exactly five entries, because every case above adds at most five.
        while (PreviewVariants.Count < 5)
            PreviewVariants.Add(string.Empty);
    }

    /// <summary>
    /// BigInteger division truncates: 12,345 shows as 12K+ and 2,500,000 as 2M+, while anything
    /// from a billion up stays in B.
    /// </summary>
    private static string FormatVariantCount(BigInteger count)
    {
        if (count < 1_000) return $"{count} variants";
        if (count < 1_000_000) return $"{count / 1_000}K+ variants";
        if (count < 1_000_000_000) return $"{count / 1_000_000}M+ variants";
        return $"{count / 1_000_000_000}B+ variants";
    }

    // ── AI commands ─────────────────────────────────────────────────────

    [RelayCommand]
    private async Task AiGenerateSpintaxAsync()
    {
        // Whitespace-only text counts as empty here, unlike the IsNullOrEmpty checks in the other
        // commands.
        if (string.IsNullOrWhiteSpace(SpintaxText))
        {
            AiStatusText = "Enter text first";
            return;
        }

        // Hold the result until the user accepts or discards it
        if (await RunAiAsync(SpintaxText, LlmTask.SpintaxGenerate) && !string.IsNullOrWhiteSpace(AiResultText))
        {
            // Leading whitespace from the stream is trimmed before the result is offered.
            PendingAiResult = AiResultText.TrimStart();
            HasPendingAiResult = true;
        }
    }

    [RelayCommand]
    private void AcceptAiResult()
    {
        // Applying the pending text restarts the analysis timer through SpintaxText.
        if (!HasPendingAiResult) return;
        SpintaxText = PendingAiResult;
        PendingAiResult = string.Empty;
        HasPendingAiResult = false;
        AiStatusText = "AI spintax applied";
    }

    [RelayCommand]
    private void DiscardAiResult()
    {
        PendingAiResult = string.Empty;
        HasPendingAiResult = false;
        AiStatusText = "AI result discarded";
    }

    [RelayCommand]
    private void CancelAi()
    {
        // Does nothing when no AI run is active, since _aiCts is null then.
        _aiCts?.Cancel();
    }

    // ── Static descriptions ─────────────────────────────────────────────

    public static string GetGenerationModeDescription(GenerationMode mode) => mode switch
    {
        GenerationMode.Random => "Pick random options each time",
        GenerationMode.Sequential => "Cycle through options in order",
        GenerationMode.UniqueRandom => "Random, no repeats within batch",
        GenerationMode.Exhaustive => "Generate every possible combination",
        GenerationMode.SeededRandom => "Reproducible random (same seed = same output)",
        GenerationMode.Weighted => "Prefer earlier options in each group",
        GenerationMode.MaxDiversity => "Maximize difference between outputs",
        _ => string.Empty
    };

    // True when the whole answer came; a cancelled or failed run leaves only part of it in AiResultText.
    private async Task<bool> RunAiAsync(string inputText, LlmTask task)
    {
        // A second request while a stream is running returns false and leaves the current run
        // alone.
        if (IsAiGenerating) return false;

        var llm = ActiveLlmService;
        if (llm is null)
        {
            AiStatusText = "No AI model loaded";
            return false;
        }

        // A fresh source for each run; the finally block disposes it and clears the field.
        _aiCts = new CancellationTokenSource();
        IsAiGenerating = true;
        AiStatusText = "Generating...";
        // Clearing first means a cancelled or failed run leaves only text streamed during this
        // run.
        AiResultText = string.Empty;

        try
        {
            var prompt = LlmPromptBuilder.Build(task, inputText);

            // Throttle UI updates: flush at most every 80 ms to keep the typewriter smooth
            // without flooding the dispatcher.
            var progress = new Progress<string>(text => AiResultText = text);

            // The stream is drained on a pool thread; Progress posts each flush back to the UI
            // thread, so only the StringBuilder is touched off that thread.
            var result = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                long lastFlush = Environment.TickCount64;
                // CancelAi stops the stream by cancelling this token.
                var enumerator = llm.GenerateStreamingAsync(prompt, _aiCts.Token).GetAsyncEnumerator();

                try
                {
                    while (await enumerator.MoveNextAsync())
                    {
                        sb.Append(enumerator.Current);

                        long now = Environment.TickCount64;
                        if (now - lastFlush >= 80)
                        {
                            ((IProgress<string>)progress).Report(sb.ToString());
                            lastFlush = now;
                        }
                    }
                }
                finally
                {
                    // Disposing in finally ends the stream even when cancellation or an error
                    // stops the loop.
                    await enumerator.DisposeAsync();
                }

                return sb.ToString();
            });

            // Assigning the full text after the loop shows tokens that arrived within the last 80
            // ms, which no flush reported.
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
            _aiCts?.Dispose();
            _aiCts = null;
        }
        return false;
    }

    public void Dispose()
    {
        // Repeat calls return at once.
        if (_disposed) return;
        _disposed = true;

        // Each step has its own try so that one failure does not skip the rest.
        try { _parseTimer?.Stop(); }
        catch { /* best-effort cleanup */ }

        try { _batchCts?.Cancel(); _batchCts?.Dispose(); }
        catch { /* best-effort cleanup */ }

        try { _aiCts?.Cancel(); _aiCts?.Dispose(); }
        catch { /* best-effort cleanup */ }
    }
}
