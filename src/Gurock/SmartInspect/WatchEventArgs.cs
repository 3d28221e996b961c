/*
 * Event data carrying one Watch, set in the constructor and exposed read-only.
 */
using System;

namespace Gurock.SmartInspect
{
    public sealed class WatchEventArgs : EventArgs
    {
        private Watch fWatch;

        public WatchEventArgs(Watch watch)
        {
            fWatch = watch;
        }

        public Watch Watch
        {
            get { return fWatch; }
        }
    }
}
