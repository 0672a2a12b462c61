namespace TorreTix.Spintax.Validation;

/// <summary>Severity level of a validation diagnostic.</summary>
public enum DiagnosticSeverity
{
    /// <summary>A definite problem that prevents correct generation.</summary>
    Error,

    /// <summary>A potential issue that may cause unexpected output.</summary>
    Warning,

    /// <summary>Informational diagnostic (e.g. unused variable).</summary>
    Info,
}
