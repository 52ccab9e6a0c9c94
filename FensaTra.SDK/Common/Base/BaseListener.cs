/*
 * Base for each listener of a hub command. It keeps the shared connection configurator and names
 * itself by its runtime type. Subclasses register their handlers in StartListening.
 */
using FensaTra.SDK.Common.WebSocket;

namespace FensaTra.SDK.Common.Base;

/// <summary>
/// A server command taken over the hub connection.
/// </summary>
internal abstract class BaseListener
{
    protected readonly WebSocketConfigurator _webSocketConfigurator;
    protected readonly string _listenerName;
    protected IDisposable? _onSubscription;

    protected BaseListener(WebSocketConfigurator webSocketConfigurator)
    {
        _webSocketConfigurator = webSocketConfigurator;
        // Runtime type, so each subclass gets its own name.
        _listenerName = GetType().Name;
    }

    public abstract WebSocketConfigurator StartListening();
}
