/*
 * Registers the container's cached event sender as the AgentSDK instance's event sender.
 */
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Modules.Event
{
    internal static class EventExtension
    {
        internal static void UseEvents(this SDKContainer container)
        {
            AgentSDK.Instance.SetEventSender(container.EventService.GetEventSender());
        }
    }
}
