using Microsoft.Extensions.DependencyInjection;

namespace TorreTix.UI;

/// <summary>
/// Lets the container hand out <c>Lazy&lt;T&gt;</c>: the service is resolved on first <c>.Value</c>,
/// so MainWindowViewModel builds a section's view model only when the section is first opened.
/// </summary>
public sealed class LazyService<T> : Lazy<T> where T : notnull
{
    /// <summary>
    /// The method group delays GetRequiredService until Value is first read, so a missing
    /// registration throws then, not when the Lazy is built.
    /// </summary>
    public LazyService(IServiceProvider services) : base(services.GetRequiredService<T>) { }
}
