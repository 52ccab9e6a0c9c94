/*
 * Levels ordered by severity from Trace to Critical, then Unsetted.
 */
namespace FensaTra.SDK.Modules.Logs.Model;

public enum LoggingLevelEnum
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
    Unsetted
}
