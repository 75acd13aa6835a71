using System;
using Kea.Shared;

namespace Kea.Tracking
{
    /// <summary>
    /// Carries a completed action's log data from the bridge to the loader's tracker.
    /// </summary>
    internal class TrackingArgs : EventArgs
    {
        public ILogData Data { get; }

        public TrackingArgs(LogDataBasic data) { Data = data; }
    }
}
