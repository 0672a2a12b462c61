/*
 * CreateEngine builds a dictation engine on the default microphone and sends hypotheses to
 * onInterim and final results to onFinal. Callers then start, stop and dispose it through the
 * other methods, passing it back as an object.
 */
using System.Speech.Recognition;

namespace TorreTix.UI.Services;

/// <summary>
/// Keeps the System.Speech recognizer type out of <see cref="DictationService"/>:
/// the engine is handed around as an opaque object.
/// </summary>
internal static class SystemSpeechAdapter
{
    public static bool IsRuntimeAvailable() => SpeechRecognitionEngine.InstalledRecognizers().Count > 0;

    public static object? CreateEngine(Action<string> onFinal, Action<string> onInterim)
    {
        var engine = new SpeechRecognitionEngine();
        // If loading the grammar or setting up audio fails, the engine is disposed before
        // rethrowing, so no half-built engine is left.
        try
        {
            engine.LoadGrammar(new DictationGrammar());
            engine.SetInputToDefaultAudioDevice();
        }
        catch
        {
            engine.Dispose();
            throw;
        }
        engine.SpeechHypothesized += (_, e) => onInterim(e.Result.Text);
        engine.SpeechRecognized += (_, e) => onFinal(e.Result.Text);
        return engine;
    }

    public static void StartContinuous(object engine) =>
        ((SpeechRecognitionEngine)engine).RecognizeAsync(RecognizeMode.Multiple);

    public static void StopContinuous(object? engine) =>
        (engine as SpeechRecognitionEngine)?.RecognizeAsyncCancel();

    public static void SafelyDispose(object? engine) => (engine as IDisposable)?.Dispose();
}
