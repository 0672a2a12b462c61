using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.UI.Services;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// State for the floating command palette. Filters a
/// ranked list from <see cref="CommandPaletteService"/> as the user types.
/// </summary>
public partial class CommandPaletteViewModel : ObservableObject
{
    private readonly CommandPaletteService _service;

    public ObservableCollection<PaletteCommand> Results { get; } = new();

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private PaletteCommand? _selected;

    /// <summary>Raised after a command executes so the host window can close the palette.</summary>
    public event EventHandler? CloseRequested;

    public CommandPaletteViewModel(CommandPaletteService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        RefreshResults();
    }

    partial void OnQueryChanged(string value) => RefreshResults();

    private void RefreshResults()
    {
        // Caps the list at ten entries; ranking and order come from the service.
        var items = _service.Filter(Query, 10);
        Results.Clear();
        foreach (var item in items)
            Results.Add(item);
        // The top match is reselected after every refresh, or null when nothing matches.
        Selected = Results.FirstOrDefault();
    }

    [RelayCommand]
    public void MoveDown()
    {
        if (Results.Count == 0)
            return;
        // With nothing selected, -1 steps to index 0, so the first item is chosen; from the last
        // item it wraps to 0.
        var index = Selected is null ? -1 : Results.IndexOf(Selected);
        index = (index + 1) % Results.Count;
        Selected = Results[index];
    }

    [RelayCommand]
    public void MoveUp()
    {
        if (Results.Count == 0)
            return;
        // With nothing selected, 0 steps back to the last item: with 5 results, (0 - 1 + 5) % 5 =
        // 4.
        var index = Selected is null ? 0 : Results.IndexOf(Selected);
        index = (index - 1 + Results.Count) % Results.Count;
        Selected = Results[index];
    }

    [RelayCommand]
    public void Execute()
    {
        var command = Selected;
        if (command is null)
            return;

        // The recent list and the close request happen before the command runs, so both take
        // effect even if it cannot execute or throws.
        _service.RememberRecent(command.Id);
        CloseRequested?.Invoke(this, EventArgs.Empty);

        try
        {
            if (command.Command.CanExecute(null))
                command.Command.Execute(null);
        }
        catch
        {
            // Swallow execution failures — palette closes regardless so the user
            // isn't stuck with a hung overlay if a command throws.
        }
    }
}
