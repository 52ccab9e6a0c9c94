/*
 * Registers the live update service's cached provider with the AgentSDK instance.
 */
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Modules.LiveUpdate;

internal static class LiveUpdateExtension
{
    internal static void UseLiveUpdates(this SDKContainer container)
    {
        AgentSDK.Instance.SetLiveUpdate(container.LiveUpdateService.GetLiveUpdateProvider());
    }
}
