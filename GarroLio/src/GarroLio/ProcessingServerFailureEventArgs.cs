/*
 * Event data carrying a failure reason string; it is set by the constructor and cannot be written
 * from outside.
 */
using System;

namespace GarroLio
{
    public class ProcessingServerFailureEventArgs : EventArgs
    {
        public ProcessingServerFailureEventArgs(string reason)
        {
            this.Reason = reason;
        }

        public string Reason { get; private set; }
    }
}
