/*
 * Shape of the logging configuration returned by the logs endpoint. Its level, enabled flag, depth
 * and string length are applied by the LogConfigUpdated listener.
 */
namespace FensaTra.SDK.Modules.Logs.Model;

internal class LoggingConfigModel
{
    public int Id { get; set; }
    public LoggingLevelEnum Level { get; set; }
    public bool IsEnabled { get; set; }
    public int MaximumDepth { get; set; }
    public int MaximumStringLength { get; set; }
}
