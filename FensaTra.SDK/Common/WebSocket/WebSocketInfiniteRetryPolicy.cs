using Microsoft.AspNetCore.SignalR.Client;

namespace torrelio.Agents.Sdk.Common.WebSocket;

/// <summary>
/// Reconnects the hub connection for as long as it takes: soon at first, then every 30 seconds.
/// </summary>
internal class WebSocketInfiniteRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] FirstDelays = [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)];

    /// <summary>
    /// Never returns null, so automatic reconnect never gives up. It waits 0, 2 and 10 seconds,
    /// then 30 seconds each time after that.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
        => retryContext.PreviousRetryCount < FirstDelays.Length ? FirstDelays[retryContext.PreviousRetryCount] : TimeSpan.FromSeconds(30);
}
