/*
 * The three obsolete calls take only a display name and extra text, while SendAsync and
 * SendBatchAsync take EventBase objects. CriticalityEnum ranks information, warning and error.
 */
namespace FensaTra.SDK.Modules.Event
{
    /// <summary>
    /// Sends the agent's events to the server (AgentSDK.Event).
    /// </summary>
    public interface IEvent
    {
        [Obsolete("Use SendAsync")]
        void Information(string displayName, string additionalInfo = "");

        [Obsolete("Use SendAsync")]
        void Warning(string displayName, string additionalInfo = "");

        [Obsolete("Use SendAsync")]
        void Error(string displayName, string additionalInfo = "");

        Task SendAsync(EventBase eventBase);

        Task SendBatchAsync(IList<EventBase> listEventBase);
    }

    public enum CriticalityEnum
    {
        Information,
        Warning,
        Error
    }
}
