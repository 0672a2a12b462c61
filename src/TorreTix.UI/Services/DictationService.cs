using System.Runtime.Versioning;
using TorreTix.Core.Logging;

namespace TorreTix.UI.Services;

/// <summary>
/// View-model surface for continuous speech dictation.
/// On Windows the backing engine is reached through
/// <c>SystemSpeechAdapter</c>. On other platforms the service silently
/// no-ops and reports <see cref="IsAvailable"/> = false so the toolbar can
/// hide the button.
/// </summary>
/// <remarks>
/// The service exposes:
/// <list type="bullet">
///   <item><description><see cref="IsAvailable"/> — true when a usable recognizer is present.</description></item>
///   <item><description><see cref="IsListening"/> — true between Start and Stop.</description></item>
///   <item><description><see cref="TextRecognized"/> — per-utterance result (interim + final).</description></item>
/// </remarks>
public sealed class DictationService : IDisposable
{
    /// <summary>
    /// The lock covers only _isListening. _engine, _disposed and IsAvailable are read and written
    /// outside it.
    /// </summary>
    private readonly object _gate = new();

    // Opaque recognizer engine reference. Every call site routes through
    // SystemSpeechAdapter, so the concrete engine type stays out of this class.
    private object? _engine;
    private bool _disposed;
    private bool _isListening;
    private bool _initialised;

    /// <summary>True when a recognizer is present and dictation is safe to start.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>True between Start and Stop.</summary>
    public bool IsListening
    {
        get { lock (_gate) return _isListening; }
        private set { lock (_gate) _isListening = value; }
    }

    /// <summary>
    /// Per-utterance result. Interim hypotheses (partial speech-rate phrases)
    /// arrive with IsFinal=false so the UI can render greyed-out tentative
    /// text until the recognizer commits to the full phrase.
    /// </summary>
    public event EventHandler<DictationTextEventArgs>? TextRecognized;

    public event EventHandler? Started;
    public event EventHandler? Stopped;

    public DictationService()
    {
        // Availability is decided once here. TryInitialise does nothing on any later call.
        TryInitialise();
    }

    [SupportedOSPlatform("windows")]
    private void TryInitialise()
    {
        if (_initialised) return;
        _initialised = true;

        // Fast exit on non-Windows. The availability decision itself is
        // delegated to SystemSpeechAdapter.
        if (!OperatingSystem.IsWindows())
        {
            IsAvailable = false;
            return;
        }

        try
        {
            IsAvailable = SystemSpeechAdapter.IsRuntimeAvailable();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "DictationService.Init");
            IsAvailable = false;
        }
    }

    public void Start()
    {
        if (_disposed) return;
        // IsAvailable is set true only in TryInitialise. After a failed engine creation or start,
        // Start does nothing for the rest of this instance's life.
        if (!IsAvailable) return;
        if (IsListening) return;

        try
        {
            // The engine is created on first Start and reused across Stop and Start cycles. Stop
            // does not dispose it.
            if (_engine == null)
            {
                _engine = SystemSpeechAdapter.CreateEngine(
                    onFinal: text => TextRecognized?.Invoke(this,
                        new DictationTextEventArgs(text, IsFinal: true)),
                    onInterim: text => TextRecognized?.Invoke(this,
                        new DictationTextEventArgs(text, IsFinal: false)));

                if (_engine == null)
                {
                    IsAvailable = false;
                    return;
                }
            }

            // Start continuous recognition.
            SystemSpeechAdapter.StartContinuous(_engine);

            // Set only after StartContinuous returns. A throwing start leaves IsListening false
            // and raises no Started event.
            IsListening = true;
            Started?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "DictationService.Start");
            IsAvailable = false;
            IsListening = false;
            // The half-started engine is torn down and cleared. Because IsAvailable is now false,
            // Start will not create another.
            try { SystemSpeechAdapter.SafelyDispose(_engine); } catch { /* already disposed */ }
            _engine = null;
        }
    }

    public void Stop()
    {
        // Stop without a successful Start is a no-op and raises no Stopped event.
        if (!IsListening) return;

        try
        {
            SystemSpeechAdapter.StopContinuous(_engine);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "DictationService.Stop");
        }
        finally
        {
            // Runs even when StopContinuous throws, so the listening state is cleared and Stopped
            // is always raised.
            IsListening = false;
            Stopped?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Stop so a repeated Dispose returns at once. Start checks it and
        // will not reopen the engine.
        _disposed = true;
        try { Stop(); } catch { /* already stopped */ }
        try { SystemSpeechAdapter.SafelyDispose(_engine); } catch { /* already disposed */ }
        _engine = null;
    }
}

/// <summary>Payload for <see cref="DictationService.TextRecognized"/>.</summary>
public sealed record DictationTextEventArgs(string Text, bool IsFinal);
