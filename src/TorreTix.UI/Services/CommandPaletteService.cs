using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Services;

/// <summary>
/// Indexes every ICommand exposed by MainWindow + its ViewModel
/// children, formats the property name into a user-facing title
/// ("ShowMarkdownPreviewCommand" → "Show Markdown Preview") and exposes a
/// small search function used by the command palette.
///
/// <para>
/// Reflection happens lazily on first use and the result is cached; commands
/// are stable across the session because the VMs are long-lived singletons.
/// </para>
///
/// <para>
/// Recently used commands are persisted via the settings service
/// under the <see cref="RecentSettingKey"/> key as a JSON string list.
/// Keys are stored as "&lt;Category&gt;::&lt;PropertyName&gt;" strings.
/// </para>
/// </summary>
public sealed class CommandPaletteService
{
    private const string RecentSettingKey = "CommandPaletteRecent";
    private const int MaxRecents = 10;

    private readonly MainWindowViewModel _mainVm;
    private readonly TorreTix.Core.Interfaces.ISettingsService? _settings;
    /// <summary>
    /// Null until the first GetAllCommands call and never reset afterwards, so commands that appear
    /// on the view models later are not indexed.
    /// </summary>
    private List<PaletteCommand>? _cache;

    public CommandPaletteService(MainWindowViewModel mainVm, TorreTix.Core.Interfaces.ISettingsService? settings = null)
    {
        _mainVm = mainVm ?? throw new ArgumentNullException(nameof(mainVm));
        _settings = settings;
    }

    /// <summary>
    /// Returns every ICommand exposed on MainWindow + its direct VM children.
    /// Memoised; pay the reflection cost once per session.
    /// </summary>
    public IReadOnlyList<PaletteCommand> GetAllCommands()
    {
        if (_cache != null)
            return _cache;

        // The comparer is case-insensitive, matching the dictionary and the recents removal below.
        // When two commands share a "Category::Name" id, the first one found is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<PaletteCommand>();

        AddCommandsFromObject(_mainVm, category: "Window", list, seen);

        // Walk every property on the MainWindowViewModel that itself exposes
        // ICommand properties — these are the per-page VMs (WritingArea,
        // AiWriting, Integrations, etc.). We treat each as its own category
        // so the palette can group results the way the user mentally
        // organises the menu.
        foreach (var prop in _mainVm.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers are skipped because GetValue without index arguments would throw.
            if (prop.GetIndexParameters().Length > 0) continue;
            // Only properties named "...ViewModel" are walked, and only one level deep. The
            // children of a child view model are not visited.
            if (!prop.Name.EndsWith("ViewModel", StringComparison.Ordinal)) continue;
            if (!prop.CanRead) continue;

            object? childVm;
            try
            {
                // A getter that throws skips that one view model instead of aborting the whole
                // index.
                childVm = prop.GetValue(_mainVm);
            }
            catch
            {
                continue;
            }

            if (childVm == null) continue;
            var category = CommandTitleDeriver.DeriveCategory(prop.Name);
            AddCommandsFromObject(childVm, category, list, seen);
        }

        _cache = list;
        return list;
    }

    private static void AddCommandsFromObject(
        object instance,
        string category,
        List<PaletteCommand> list,
        HashSet<string> seen)
    {
        foreach (var p in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!p.Name.EndsWith("Command", StringComparison.Ordinal)) continue;
            // A property also needs a type assignable to IRelayCommand. A plain ICommand property
            // is ignored even when its name ends in "Command".
            if (!typeof(IRelayCommand).IsAssignableFrom(p.PropertyType)) continue;
            if (p.GetIndexParameters().Length > 0) continue;

            IRelayCommand? cmd;
            try
            {
                cmd = p.GetValue(instance) as IRelayCommand;
            }
            catch
            {
                continue;
            }
            if (cmd == null) continue;

            var id = category + "::" + p.Name;
            if (!seen.Add(id)) continue;

            var title = CommandTitleDeriver.DeriveTitle(p.Name);
            list.Add(new PaletteCommand(id, title, category, cmd));
        }
    }

    /// <summary>
    /// Filters commands by query and returns the top <paramref name="limit"/>
    /// matches sorted by score (prefix + substring + subsequence). An empty
    /// query returns the recently used commands, or the first commands when
    /// there are no recents.
    /// </summary>
    public IReadOnlyList<PaletteCommand> Filter(string? query, int limit = 10)
    {
        var all = GetAllCommands();

        if (string.IsNullOrWhiteSpace(query))
        {
            var recents = LoadRecents();
            // With no recents, or with no settings service, this returns the first commands in
            // reflection order, starting with the "Window" ones.
            if (recents.Count == 0)
                return all.Take(limit).ToList();

            // Most-recent first; ids that no longer match a command are skipped.
            var byId = all.ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase);
            var ordered = new List<PaletteCommand>();
            foreach (var id in recents)
            {
                if (byId.TryGetValue(id, out var c)) ordered.Add(c);
                // The count check comes after the add, so a limit of zero or less still returns
                // one command when any recent resolves.
                if (ordered.Count >= limit) break;
            }
            return ordered;
        }

        var q = query.Trim();
        var scored = new List<(PaletteCommand Cmd, int Score)>();
        foreach (var c in all)
        {
            var score = ScoreCommand(c, q);
            // A score of 0 means neither the title nor the category matched, so the command is
            // dropped.
            if (score > 0)
                scored.Add((c, score));
        }

        return scored
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Cmd.Title, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(x => x.Cmd)
            .ToList();
    }

    /// <summary>
    /// Score a command against a query (compared case-insensitively). Buckets:
    /// <list type="bullet">
    /// <item><description>Title prefix → 1000</description></item>
    /// <item><description>Title contains → 500</description></item>
    /// <item><description>Title subsequence → 100</description></item>
    /// <item><description>Category prefix → 400</description></item>
    /// <item><description>Category contains → 200</description></item>
    /// <item><description>Category subsequence → 40</description></item>
    /// </list>
    /// The category score counts half.
    /// </summary>
    public static int ScoreCommand(PaletteCommand cmd, string query)
    {
        // Both sides are lower-cased here, which makes the ordinal comparisons in ScoreField
        // case-insensitive.
        var q = query.ToLowerInvariant();
        var title = cmd.Title.ToLowerInvariant();
        var category = cmd.Category.ToLowerInvariant();

        var tScore = ScoreField(title, q, isTitle: true);
        var cScore = ScoreField(category, q, isTitle: false);
        // Integer halving: a title prefix plus a category substring gives 1000 + 200/2 = 1100. A
        // category subsequence alone gives 40/2 = 20, which still counts as a match.
        return tScore + cScore / 2;
    }

    private static int ScoreField(string field, string query, bool isTitle)
    {
        // An empty query scores 0. Filter never passes one, because it handles blank queries
        // before scoring.
        if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(query))
            return 0;

        // The buckets are exclusive, so only the strongest match per field counts.
        if (field.StartsWith(query, StringComparison.Ordinal))
            return isTitle ? 1000 : 400;
        if (field.Contains(query, StringComparison.Ordinal))
            return isTitle ? 500 : 200;
        if (IsSubsequence(field, query))
            return isTitle ? 100 : 40;
        return 0;
    }

    /// <summary>
    /// True if every char of <paramref name="pattern"/> appears in
    /// <paramref name="text"/> in the same relative order (VS-Code-style
    /// fuzzy match — "tcg" matches "Toggle Compare Git").
    /// </summary>
    private static bool IsSubsequence(string text, string pattern)
    {
        // The scan is greedy and only moves forward, so it is linear in the text length.
        var ti = 0;
        foreach (var ch in pattern)
        {
            while (ti < text.Length && text[ti] != ch) ti++;
            if (ti >= text.Length) return false;
            // Stepping past the matched character means a repeated pattern character needs its own
            // occurrence: "oo" needs two o's.
            ti++;
        }
        return true;
    }

    /// <summary>
    /// Records the last-executed command id (<c>"&lt;Category&gt;::&lt;Property&gt;"</c>).
    /// Called after a successful invocation so the next palette open lists the
    /// command among the recents.
    /// </summary>
    public void RememberRecent(string commandId)
    {
        if (string.IsNullOrEmpty(commandId)) return;
        var recents = LoadRecents();
        recents.RemoveAll(id => string.Equals(id, commandId, StringComparison.OrdinalIgnoreCase));
        recents.Insert(0, commandId);
        // Keeps at most 10 ids, newest first, and drops the oldest.
        if (recents.Count > MaxRecents)
            recents = recents.Take(MaxRecents).ToList();
        SaveRecents(recents);
    }

    private List<string> LoadRecents()
    {
        if (_settings == null) return new List<string>();
        try
        {
            // A missing key yields the empty default. Malformed JSON is caught below and treated
            // as no recents.
            var raw = _settings.Get<string>(RecentSettingKey, string.Empty);
            if (string.IsNullOrEmpty(raw)) return new List<string>();
            var list = JsonSerializer.Deserialize<List<string>>(raw);
            // A stored JSON "null" deserializes to null.
            return list ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    private void SaveRecents(List<string> recents)
    {
        if (_settings == null) return;
        try
        {
            var json = JsonSerializer.Serialize(recents);
            _settings.Set(RecentSettingKey, json);
        }
        catch
        {
            // Persisted recency is best-effort; never fail the palette on a
            // settings-write error.
        }
    }
}
