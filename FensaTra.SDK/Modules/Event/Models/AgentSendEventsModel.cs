/*
 * Wraps a list of event payloads as the batch request body; the list is stored by reference, not
 * copied.
 */
using FensaTra.SDK.Modules.Event.Api.Options;
using System.Collections.Generic;

namespace FensaTra.SDK.Modules.Event.Models
{
    internal class AgentSendEventsModel
    {
        public List<AgentSendEventOptions> EventList { get; set; }

        public AgentSendEventsModel(List<AgentSendEventOptions> events)
        {
            EventList = events;
        }
    }
}
