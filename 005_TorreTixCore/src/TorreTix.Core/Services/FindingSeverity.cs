namespace TorreTix.Core.Services;

public enum FindingSeverity
{
    Info,
    Warning,
    Error
}
