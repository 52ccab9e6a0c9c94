/*
 * Exception type carrying only a message, for live update failures.
 */
using System;

namespace lorviNia.LiveUpdate
{
    public class LiveUpdateFailedException : Exception
    {
        public LiveUpdateFailedException(string message)
            : base(message)
        {
        }
    }
}
