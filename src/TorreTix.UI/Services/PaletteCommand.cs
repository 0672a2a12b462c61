using CommunityToolkit.Mvvm.Input;

namespace TorreTix.UI.Services;

/// <summary>
/// A single entry in the command palette: a stable id
/// ("&lt;Category&gt;::&lt;PropertyName&gt;"), a display title, its category
/// and the command to execute.
/// </summary>
public sealed record PaletteCommand(string Id, string Title, string Category, IRelayCommand Command);
