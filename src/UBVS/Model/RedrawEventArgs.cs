/*
 * Event data with a single read-only flag, InvalidateOnly, set once by the constructor.
 */
using System;

namespace UBVS.Model
{
    public class RedrawEventArgs : EventArgs
    {
        public RedrawEventArgs(bool invalidateOnly)
        {
            InvalidateOnly = invalidateOnly;
        }

        public bool InvalidateOnly { get; }
    }
}
