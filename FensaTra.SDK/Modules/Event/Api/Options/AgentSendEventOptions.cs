/*
 * Request body for one event. It copies the occurrence time, solved time, criticality, code and
 * raw data out of an EventBase and tags them with the agent type.
 */
using System;

namespace FensaTra.SDK.Modules.Event.Api.Options
{
    internal class AgentSendEventOptions
    {
        public DateTimeOffset OccurenceDateOffSet { get; set; }
        public DateTimeOffset? SolvedDate { get; set; }
        public string Criticality { get; set; }
        public string AgentType { get; set; }
        public int EventCode { get; set; }
        public string RawData { get; set; }

        internal AgentSendEventOptions(EventBase eventBase, string agentType)
        {
            OccurenceDateOffSet = eventBase._occurencedateOffset;
            SolvedDate = eventBase._solvedDate;
            // Criticality is sent as the enum value's ToString text, not as its number.
            Criticality = eventBase._criticality.ToString();
            AgentType = agentType;
            EventCode = eventBase._eventCode;
            // FillRawData is called once here, so the raw text is captured when the event is
            // converted.
            RawData = eventBase.FillRawData();
        }

        public AgentSendEventOptions() { }
    }
}
