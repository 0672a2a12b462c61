/*
 * Holds one validation finding (code, severity, message and source position) with init-only
 * properties and a one-line text form ending in line:column.
 */
namespace TorreTix.Spintax.Validation;

public class Diagnostic
{
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public DiagnosticSeverity Severity { get; init; }
    public int Position { get; init; }
    public int Line { get; init; }
    public int Column { get; init; }

    public override string ToString() => $"[{Code}] {Severity}: {Message} at {Line}:{Column}";
}
