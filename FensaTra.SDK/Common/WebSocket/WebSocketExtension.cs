/*
 * Builds, starts, stops and restarts the agent's SignalR hub connection. UseSignalR builds the
 * connection, runs the listener registration callback, then starts opening the connection in the
 * background without awaiting it. The open step stores the connection and a cancellation source in
 * static fields, which StopConnectionAsync later reads. Only one connection is tracked at a time.
 * Opening retries every 30 seconds until it succeeds or is cancelled, and after a connection is
 * lost SignalR's automatic reconnect takes over, using the infinite retry policy.
 */
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using torrelio.Agents.Sdk.Common.WebSocket;
using FensaTra.SDK.Agent;
using torrelio.Agents.Sdk.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Setup;
using Polly;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FensaTra.SDK.Common.WebSocket
{
    internal static class WebSocketExtension
    {
        private static HubConnection? _hubConnection;
        private static CancellationTokenSource? _openConnectionCancellation;

        public static WebSocketConfigurator UseSignalR(this WebSocketConfigurator webSocketConfigurator, SDKConfigurator configuration, Action<ListenerHelper> listenerHelperAction)
        {
            var fullUrl = $"{configuration.SignalRUri}hub/agents?agentToken={BaseToken.GetAgentToken()}";

            webSocketConfigurator.SignalRConnection = new HubConnectionBuilder()
                .WithUrl(fullUrl, HttpTransportType.WebSockets | HttpTransportType.LongPolling, options =>
                {
                    options.Proxy = configuration.WebProxy;
                })
                .WithAutomaticReconnect(new WebSocketInfiniteRetryPolicy())
                .Build();

            webSocketConfigurator.ListenerHelperAction = listenerHelperAction;
            // Listeners are registered before the connection starts, so messages that arrive right
            // after connecting already have handlers.
            webSocketConfigurator.ListenerHelperAction(new ListenerHelper(webSocketConfigurator));

            // The start is not awaited, so UseSignalR returns at once. The task's exceptions and
            // cancellation are never observed here. Before its first await, the open step has
            // already stored this connection in _hubConnection.
            _ = webSocketConfigurator.SignalRConnection.OpenConnectionWithPolly();

            return webSocketConfigurator;
        }

        public static async Task<WebSocketConfigurator> RestartConnectionAsync(this WebSocketConfigurator webSocketConfigurator, SDKConfigurator configuration)
        {
            await StopConnectionAsync();
            // ListenerHelperAction must already be set by an earlier UseSignalR call; otherwise
            // the null-forgiving access fails.
            webSocketConfigurator.UseSignalR(configuration, webSocketConfigurator.ListenerHelperAction!);

            return webSocketConfigurator;
        }

        public static async Task StopConnectionAsync()
        {
            // Cancelling first stops the retry loop of the current opening attempt before the
            // connection is stopped.
            _openConnectionCancellation?.Cancel();
            if (_hubConnection is not null)
            {
                try
                {
                    await _hubConnection.StopAsync();
                }
                finally
                {
                    // The connection is disposed even when StopAsync throws, and that exception is
                    // still passed on to the caller.
                    await _hubConnection.DisposeAsync();
                }
            }
        }

        private static async Task OpenConnectionWithPolly(this HubConnection hubConnection, int intervalReconnectInSeconds = 30)
        {
            // These static fields are overwritten on each open. After a restart they point to the
            // new connection and its new cancellation source.
            _hubConnection = hubConnection;
            _openConnectionCancellation = new CancellationTokenSource();
            var cancellationToken = _openConnectionCancellation.Token;

            // These handlers only log, and they are attached once for each connection object that
            // gets opened.
            _hubConnection.Reconnected += _ =>
            {
                AgentSDK.Log.Information("SignalR connection reestablished");
                return Task.CompletedTask;
            };

            _hubConnection.Reconnecting += ex =>
            {
                if (ex != null)
                {
                    AgentSDK.Log.Warning("SignalR connection lost with error. Attempting to reconnect. Error: {ErrorMessage}", ex.Message);
                }
                else
                {
                    AgentSDK.Log.Information("SignalR connection lost. Attempting to reconnect");
                }
                return Task.CompletedTask;
            };

            _hubConnection.Closed += ex =>
            {
                if (ex != null)
                {
                    AgentSDK.Log.Warning("SignalR connection closed with error: {ErrorMessage}", ex.Message);
                }
                else
                {
                    AgentSDK.Log.Information("SignalR connection closed");
                }
                return Task.CompletedTask;
            };

            var pauseBetweenFailures = TimeSpan.FromSeconds(intervalReconnectInSeconds);

            // Polly retries any exception forever with a fixed pause, which defaults to 30
            // seconds. Cancelling the token stops further attempts.
            await Policy.Handle<Exception>()
            .WaitAndRetryForeverAsync(i => pauseBetweenFailures,
                (exception, timeSpan) =>
                {
                    AgentSDK.Log.Warning("An instability occurred when establishing a connection to SignalR. A new attempt to connect will be made in a few moments: {@ErrorMessage}", exception.Message);
                })
            .ExecuteAsync(async token =>
            {
                await TryOpenConnection(token);
            }, cancellationToken);
        }

        private static async Task TryOpenConnection(CancellationToken cancellationToken)
        {
            // The connection is started only while it is Disconnected. If it is already connecting
            // or connected, the method returns normally, so Polly counts the attempt as a success
            // and stops retrying.
            if (_hubConnection!.State == HubConnectionState.Disconnected)
            {
                AgentSDK.Log.Information("Trying to connect to SignalR server with status {state}", Enum.GetName(typeof(HubConnectionState), _hubConnection.State));

                await _hubConnection.StartAsync(cancellationToken);
                AgentSDK.Log.Information("SignalR connection established");
            }
        }
    }
}
