/*
 * Adapter that passes each call unchanged to the wrapped Serilog logger, so templates and property
 * values follow Serilog's rules.
 */
namespace FensaTra.SDK.Modules.Logs.Providers;

/// <summary>
/// The agent's log over a Serilog logger.
/// </summary>
internal class SerilogProvider : ILogger
{
    private readonly Serilog.ILogger _logger;

    public SerilogProvider(Serilog.ILogger logger)
    {
        _logger = logger;
    }

    public void Debug(string messageTemplate, params object?[] propertyValues) => _logger.Debug(messageTemplate, propertyValues);

    public void Information(string messageTemplate, params object?[] propertyValues) => _logger.Information(messageTemplate, propertyValues);

    public void Warning(string messageTemplate, params object?[] propertyValues) => _logger.Warning(messageTemplate, propertyValues);

    public void Warning(Exception exception, string messageTemplate, params object?[] propertyValues) => _logger.Warning(exception, messageTemplate, propertyValues);

    public void Error(string messageTemplate, params object?[] propertyValues) => _logger.Error(messageTemplate, propertyValues);

    public void Error(Exception exception, string messageTemplate, params object?[] propertyValues) => _logger.Error(exception, messageTemplate, propertyValues);

    /// <summary>
    /// Serilog.ILogger is not itself disposable. The cast disposes only a logger that implements
    /// IDisposable, such as one built from LoggerConfiguration, and does nothing otherwise.
    /// </summary>
    public void Dispose() => (_logger as IDisposable)?.Dispose();
}
