/*
 * Sends agent events to the server, one at a time or as a batch, and falls back to the file buffer
 * when the server reports failure. Each public send first returns a completed task if the service
 * is suspended or AgentSDK has not started, so those events are dropped rather than buffered.
 * Events are converted to AgentSendEventOptions with the agent type given at construction. The
 * service also lazily creates the EventProvider that wraps it, and implements ISuspendable through
 * a flag that nothing here clears.
 */
using FensaTra.SDK.Common;
using FensaTra.SDK.Modules.Event.Api.Options;
using FensaTra.SDK.Modules.Event.Buffer;
using FensaTra.SDK.Modules.Event.Models;
using FensaTra.SDK.Setup;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Event
{
    internal class EventService : ISuspendable
    {
        /// <summary>
        /// Once set by Suspend, every later send returns immediately.
        /// </summary>
        private bool _isSuspended = false;

        private IEvent _eventSender;

        private readonly ServerApi _serverApi;
        private readonly EventBufferService _eventBuffer;
        private readonly string _agentType;

        public EventService(ServerApi serverApi, EventBufferService eventBuffer, string agentType)
        {
            _serverApi = serverApi;
            _eventBuffer = eventBuffer;
            _agentType = agentType;
        }

        /// <summary>
        /// Both checks run before any work, so a dropped event is neither sent nor written to the
        /// buffer.
        /// </summary>
        internal Task SendAsync(EventBase eventbase)
        {
            if (_isSuspended)
            {
                return Task.CompletedTask;
            }

            if (!AgentSDK.Started)
            {
                return Task.CompletedTask;
            }

            return SendEventInternalAsync(eventbase);
        }

        private async Task SendEventInternalAsync(EventBase eventBase)
        {
            var eventToBeSent = new AgentSendEventOptions(eventBase, _agentType);

            var response = await _serverApi.Event.SendEvent(eventToBeSent);

            if (response.Success)
            {
                AgentSDK.Log.Debug("Event sent successfully");
            }
            else
            {
                // Only the failed event is buffered; SendEventBufferTask later reads these files
                // and resends them as a batch.
                _eventBuffer.WriteBufferFile(eventToBeSent);
                AgentSDK.Log.Error("Failed to send Event {@ApiErrors}", response.Errors);
            }
        }

        internal Task SendBatchAsync(IList<EventBase> listEventBase)
        {
            if (_isSuspended)
            {
                return Task.CompletedTask;
            }

            if (!AgentSDK.Started)
            {
                return Task.CompletedTask;
            }

            return SendBatchInternalAsync(listEventBase);
        }

        /// <summary>
        /// Example: three events become three options in one list and one POST; if it fails, all
        /// three are written to the buffer. An empty list still makes one POST.
        /// </summary>
        private async Task SendBatchInternalAsync(IList<EventBase> listEventBase)
        {
            var listAgentSendEventOptions = new List<AgentSendEventOptions>();

            foreach (var eventBase in listEventBase)
            {
                listAgentSendEventOptions.Add(new AgentSendEventOptions(eventBase, _agentType));
            }

            var agentSendEventsModel = new AgentSendEventsModel(listAgentSendEventOptions);
            var responses = await _serverApi.Event.SendBatchEvents(agentSendEventsModel);

            if (responses.Success)
            {
                AgentSDK.Log.Debug("Event sent successfully");
            }
            else
            {
                _eventBuffer.WriteBufferFiles(agentSendEventsModel);
                AgentSDK.Log.Error("Failed to send Event {@ApiErrors}", responses.Errors);
            }
        }

        /// <summary>
        /// Created on the first call and reused afterwards, so callers share one provider.
        /// </summary>
        public IEvent GetEventSender()
        {
            if (_eventSender == null)
            {
                _eventSender = new EventProvider(this);
            }

            return _eventSender;
        }

        public void Suspend()
        {
            AgentSDK.Log.Warning("Events service was suspended. The events logged is not going to sync with server.");

            _isSuspended = true;
        }
    }
}
