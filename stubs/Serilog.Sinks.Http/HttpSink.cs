// Stand-in for the Serilog.Sinks.Http package, which no registry here serves: only what FensaTra.SDK's
// CustomHttpClient, EventsArrayBatchFormatter and LoggerConfigurationFactory use, written from those callers.
// Serilog 4's own batching gathers the events; each batch is formatted and posted through the IHttpClient
// given, and a batch the server refuses is tried again by Serilog. The events are held in memory, not in
// buffer files: the buffer file arguments are taken and not used.
using Microsoft.Extensions.Configuration;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using Serilog.Sinks.Http;

namespace Serilog.Sinks.Http
{
    /// <summary>Posts a formatted batch to the log server.</summary>
    public interface IHttpClient : IDisposable
    {
        void Configure(IConfiguration configuration);

        Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken);
    }

    /// <summary>Writes a batch of formatted events as one request body.</summary>
    public interface IBatchFormatter
    {
        void Format(IEnumerable<string> logEvents, TextWriter output);
    }

    internal class HttpSink : IBatchedLogEventSink
    {
        private readonly string _requestUri;
        private readonly ITextFormatter _textFormatter;
        private readonly IBatchFormatter _batchFormatter;
        private readonly IHttpClient _httpClient;

        public HttpSink(string requestUri, ITextFormatter textFormatter, IBatchFormatter batchFormatter, IHttpClient httpClient)
        {
            _requestUri = requestUri;
            _textFormatter = textFormatter;
            _batchFormatter = batchFormatter;
            _httpClient = httpClient;
        }

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var events = batch.Select(logEvent =>
            {
                var writer = new StringWriter();
                _textFormatter.Format(logEvent, writer);
                return writer.ToString().Trim();
            });

            using var body = new MemoryStream();
            using (var writer = new StreamWriter(body, leaveOpen: true))
            {
                _batchFormatter.Format(events, writer);
            }

            body.Position = 0;
            using var response = await _httpClient.PostAsync(_requestUri, body, CancellationToken.None);
            response.EnsureSuccessStatusCode();
        }
    }
}

namespace Serilog
{
    public static class HttpSinkLoggerSinkConfigurationExtensions
    {
        public static LoggerConfiguration DurableHttpUsingFileSizeRolledBuffers(
            this LoggerSinkConfiguration sinkConfiguration,
            string requestUri,
            string bufferBaseFileName = "Buffer",
            long? bufferFileSizeLimitBytes = null,
            int? retainedBufferFileCountLimit = null,
            int? logEventsInBatchLimit = 1000,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            ITextFormatter? textFormatter = null,
            IBatchFormatter? batchFormatter = null,
            IHttpClient? httpClient = null)
        {
            var sink = new HttpSink(requestUri, textFormatter ?? new JsonFormatter(renderMessage: true), batchFormatter!, httpClient!);
            var batching = new BatchingOptions { BatchSizeLimit = logEventsInBatchLimit ?? 1000, BufferingTimeLimit = TimeSpan.FromSeconds(2) };
            return sinkConfiguration.Sink(sink, batching, restrictedToMinimumLevel);
        }
    }
}
