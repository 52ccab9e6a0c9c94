/*
 * Public IEvent implementation handed out by EventService. The send methods forward straight to
 * that service, which applies the suspension and started checks and buffers failed sends. The
 * three obsolete level methods ignore their arguments and only log a warning, so nothing reaches
 * the server through them.
 */
using FensaTra.SDK.Modules.Event.Api.Options;
using FensaTra.SDK.Setup;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Event
{
    public class EventProvider : IEvent
    {
        private EventService _eventService;

        internal EventProvider(EventService eventService)
        {
            _eventService = eventService;
        }


        /// <summary>
        /// Display name and additional info are discarded; the only effect is a warning in the log.
        /// </summary>
        [Obsolete("Este método está obsoleto")]
        public void Information(string displayName, string additionalInfo = "")
        {
            AgentSDK.Log.Warning("This method is obsolete and does not send events to the server, please update the agent and use the new method (Send)");
        }

        [Obsolete("Este método está obsoleto")]
        public void Warning(string displayName, string additionalInfo = "")
        {
            AgentSDK.Log.Warning("This method is obsolete and does not send events to the server, please update the agent and use the new method (Send)");
        }

        [Obsolete("Este método está obsoleto")]
        public void Error(string displayName, string additionalInfo = "")
        {
            AgentSDK.Log.Warning("This method is obsolete and does not send events to the server, please update the agent and use the new method (Send)");
        }

        /// <summary>
        /// Completes without sending when the service is suspended or the SDK has not started; a
        /// failed server response buffers the event instead.
        /// </summary>
        public async Task SendAsync(EventBase eventBase)
        {
            await _eventService.SendAsync(eventBase);
        }

        /// <summary>
        /// The whole list is sent as one request; on failure every event in it is buffered
        /// together.
        /// </summary>
        public async Task SendBatchAsync(IList<EventBase> listEventBase)
        {
            await _eventService.SendBatchAsync(listEventBase);
        }
    }
}
