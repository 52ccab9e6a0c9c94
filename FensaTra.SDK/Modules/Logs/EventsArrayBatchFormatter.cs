using Serilog.Sinks.Http;

namespace FensaTra.SDK.Modules.Logs;

/// <summary>
/// Formats a number of log events for inclusion in a POST body.
/// </summary>
public class EventsArrayBatchFormatter : IBatchFormatter
{
    /// <summary>
    /// Format the log events into a payload.
    /// </summary>
    /// <param name="logEvents">The events to format.</param>
    /// <param name="output">The payload to send over the network.</param>
    public void Format(IEnumerable<string> logEvents, TextWriter output)
    {
        if (logEvents == null)
        {
            throw new ArgumentNullException("logEvents");
        }

        if (output == null)
        {
            throw new ArgumentNullException("output");
        }

        // With no events nothing is written, not even an empty array. Any() and the loop each
        // enumerate logEvents, so a lazily built sequence runs twice.
        if (logEvents.Any())
        {
            output.Write("{\"events\":[");
            string delimiter = string.Empty;
            foreach (string item in logEvents)
            {
                // Blank or whitespace events are dropped. The comma is emitted only before the
                // second and later kept items, so ["a"," ","b"] becomes {"events":[a,b]}.
                if (!string.IsNullOrWhiteSpace(item))
                {
                    output.Write(delimiter);
                    output.Write(item);
                    delimiter = ",";
                }
            }

            output.Write("]}");
        }
    }
}
