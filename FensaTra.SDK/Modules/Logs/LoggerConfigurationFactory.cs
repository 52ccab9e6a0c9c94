using Serilog;
using Serilog.Configuration;
using Serilog.Enrichers;
using Serilog.Exceptions;
using FensaTra.SDK.Common.Helpers;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Sinks.Http;

namespace FensaTra.SDK.Modules.Logs
{
    /// <summary>
    /// Represents a factory class for creating instances of LoggerConfiguration.
    /// </summary>
    internal static class LoggerConfigurationFactory
    {
        /// <summary>
        /// Represents a factory class for creating instances of LoggerConfiguration.
        /// </summary>
        public static LoggerConfiguration CreateLoggerConfiguration()
        {
            return new LoggerConfiguration();
        }

        /// <summary>
        /// Creates an instance of LoggerConfiguration and configures it to write logs to an HTTP sink.
        /// </summary>
        /// <param name="configuration">The LoggerConfiguration instance.</param>
        /// <param name="url">The URL of the HTTP sink.</param>
        /// <param name="tenantName">The name of the tenant.</param>
        /// <param name="bufferFileSizeLimitBytes">The maximum size (in bytes) of each buffer file.</param>
        /// <param name="retainedBufferFileCountLimit">The maximum number of buffer files to retain.</param>
        /// <param name="workPath">The working path for storing buffer files.</param>
        /// <param name="httpClientFactory">The factory for creating HttpClient instances.</param>
        /// <returns>The configured LoggerConfiguration instance.</returns>
        public static LoggerConfiguration WithSinkHttp(this LoggerConfiguration configuration, Uri url, string tenantName, long bufferFileSizeLimitBytes, int retainedBufferFileCountLimit, string workPath, IHttpClientFactory httpClientFactory)
        {
            var customHttpClient = new CustomHttpClient(tenantName, httpClientFactory);

            // Durable sink: events go first to rolled buffer files under workPath/buffer. They are
            // then shipped in batches of at most 1000, so they outlive restarts and endpoint
            // outages.
            configuration.WriteTo.DurableHttpUsingFileSizeRolledBuffers(
                requestUri: url.ToString(),
                bufferBaseFileName: workPath + "/buffer/serilog-es-buffer",
                bufferFileSizeLimitBytes: bufferFileSizeLimitBytes,
                retainedBufferFileCountLimit: retainedBufferFileCountLimit,
                logEventsInBatchLimit: 1000,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                textFormatter: null,
                batchFormatter: new EventsArrayBatchFormatter(),
                httpClient: customHttpClient
            );

            return configuration;
        }

        /// <summary>
        /// Creates an instance of LoggerConfiguration and configures it to write logs to a file sink.
        /// </summary>
        /// <param name="configuration">The LoggerConfiguration instance.</param>
        /// <param name="fileSizeLimitBytes">The maximum size (in bytes) of each log file.</param>
        /// <param name="retainedFileCountLimit">The maximum number of log files to retain.</param>
        /// <param name="path">The base path for the log files.</param>
        /// <returns>The configured LoggerConfiguration instance.</returns>
        public static LoggerConfiguration WithSinkFile(this LoggerConfiguration configuration, long fileSizeLimitBytes, int retainedFileCountLimit, string path)
        {
            // With daily rolling, Serilog inserts the date between "agent-logs-" and ".txt". It
            // adds a numeric suffix when a file reaches fileSizeLimitBytes within the same day.
            configuration.WriteTo.File(path: path + "/logs/agent-logs-.txt",
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: fileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: retainedFileCountLimit,
                shared: false);

            return configuration;
        }

        /// <summary>
        /// Returns the configuration unchanged; no console sink is configured.
        /// </summary>
        /// <param name="configuration">The LoggerConfiguration instance.</param>
        /// <returns>The unchanged LoggerConfiguration instance.</returns>
        public static LoggerConfiguration WithSinkConsole(this LoggerConfiguration configuration)
        {
            return configuration;
        }
        
        /// <summary>
        /// Applies the provided parameters to configure the log enricher.
        /// </summary>
        /// <param name="configuration">The LoggerConfiguration instance.</param>
        /// <param name="agentDisplayName">The agent display name.</param>
        /// <param name="module">The module value.</param>
        /// <param name="machineId">The machineId value.</param>
        /// <param name="tenantName">The tenantName value.</param>
        /// <param name="organizationId">The organizationId value.</param>
        /// <returns>The modified LoggerConfiguration instance.</returns>
        public static LoggerConfiguration WithEnrichProperties(this LoggerConfiguration configuration, string agentDisplayName, string module, Guid machineId, string tenantName, string organizationId, int maximumDepth, int maximumStringLength, string agentToken = "", Guid? moduleId = null)
        {
            // Exception details are destructured with the default destructurers. The depth cap
            // bounds nested objects, e.g. depth 3 reaches
            // Exception->InnerException->InnerException. Longer strings are cut at
            // maximumStringLength characters.
            configuration.Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
                .Destructure.ToMaximumDepth(maximumDepth)
                .Destructure.ToMaximumStringLength(maximumStringLength)
                .Enrich.WithMachineName()
                .Enrich.WithProperty("AgentDisplayName", agentDisplayName)
                .Enrich.WithProperty("Module", module)
                .Enrich.WithProperty("MachineId", machineId)
                .Enrich.WithProperty("TenantName", tenantName)
                .Enrich.WithProperty("OrganizationId", organizationId);

            // AgentToken and ModuleId are added only together, and only with a non-empty token. A
            // null moduleId is still attached as a null property.
            if (!string.IsNullOrEmpty(agentToken))
            {
                configuration.Enrich.WithProperty("AgentToken", agentToken)
                    .Enrich.WithProperty("ModuleId", moduleId);
            }

            return configuration;
        }
    }
}
