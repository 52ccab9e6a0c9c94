/*
 * Serilog enricher that attaches a CustomLogLevel property to each event, naming the level in the
 * SDK's terms rather than Serilog's. Verbose is reported as Trace and Fatal as Critical, and the
 * other four keep their Serilog names, which is the reverse of the mapping in
 * ConvertLevelExtensions.
 */
using Serilog.Core;
using Serilog.Events;

namespace FensaTra.SDK.Modules.Logs.Extensions;

public class CustomLogLevelExtension : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {

        // A level outside the six cases leaves the property as an empty string.
        string logLevel = string.Empty;
        switch(logEvent.Level)
        {
            case LogEventLevel.Debug:
                logLevel = nameof(LogEventLevel.Debug);
                break;
            case LogEventLevel.Error:
                logLevel = nameof(LogEventLevel.Error);
                break;
            case LogEventLevel.Fatal:
                logLevel = "Critical";
                break;
            case LogEventLevel.Information:
                logLevel = nameof(LogEventLevel.Information);
                break;
            case LogEventLevel.Verbose:
                logLevel = "Trace";
                break;
            case LogEventLevel.Warning:
                logLevel = nameof(LogEventLevel.Warning);
                break;
        }

        // AddPropertyIfAbsent keeps any CustomLogLevel value already present on the event.
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("CustomLogLevel", logLevel));
    }
}
