namespace TorreTix.Core.Utilities;

/// <summary>
/// One cancellation source for a repeatable operation: each Restart cancels the previous run
/// and hands out a fresh token.
/// </summary>
public sealed class RestartableCancellation : IDisposable
{
    private CancellationTokenSource? _cts;

    public CancellationToken Restart()
    {
        var next = new CancellationTokenSource();
        // The exchange hands each old source to exactly one caller, so it is cancelled and
        // disposed once.
        var previous = Interlocked.Exchange(ref _cts, next);
        previous?.Cancel();
        previous?.Dispose();
        return next.Token;
    }

    /// <summary>
    /// Cancels the current run but keeps its source. The next Restart replaces it.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    public void Dispose()
    {
        var previous = Interlocked.Exchange(ref _cts, null);
        previous?.Cancel();
        previous?.Dispose();
    }
}
