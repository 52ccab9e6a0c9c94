/*
 * Shared holder for the SignalR hub connection and the callback that registers listeners on it.
 * Keeping the callback lets a restart rebuild the connection and register the same listeners
 * again.
 */
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Helpers;
using System;

namespace FensaTra.SDK.Common.WebSocket
{
    internal class WebSocketConfigurator
    {
        public HubConnection? SignalRConnection { get; internal set; } = null;
        public Action<ListenerHelper>? ListenerHelperAction { get; internal set; }

    }
}
