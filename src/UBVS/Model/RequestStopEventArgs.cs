/*
 * Event data whose stop flag starts false and can be set by any handler.
 */
using System;

namespace UBVS.Model
{
    public class RequestStopEventArgs : EventArgs
    {
        public RequestStopEventArgs()
        {
            IsStopRequested = false;
        }

        public bool IsStopRequested { get; set; }
    }
}
