/*
 * Base class for events an agent reports. Occurrence time, criticality and code are fixed at
 * construction, a solved time can be set later, and each subclass must render its own raw payload
 * text.
 */
using System;

namespace FensaTra.SDK.Modules.Event
{
    public abstract class EventBase
    {
        internal DateTimeOffset _occurencedateOffset { get; private set; }
        internal DateTimeOffset? _solvedDate { get; private set; }
        internal CriticalityEnum _criticality { get; private set; }
        internal int _eventCode { get; private set; }

        protected EventBase(DateTimeOffset occurencedateOffset, CriticalityEnum criticality, int eventCode)
        {
            _occurencedateOffset = occurencedateOffset;
            _criticality = criticality;
            _eventCode = eventCode;
        }

        public void SetSolvedDate(DateTimeOffset solvedDate) => _solvedDate = solvedDate;

        /// <summary>
        /// Called by AgentSendEventOptions when an event is converted for sending.
        /// </summary>
        public abstract string FillRawData();
    }
}
