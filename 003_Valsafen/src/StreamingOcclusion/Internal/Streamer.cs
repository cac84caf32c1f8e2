/*
 * Throttles recurring work. FrameGate lets a check pass on frames whose count is a multiple of its
 * interval, on every frame when the interval is zero or negative, or once after RequestSkip.
 * UnloadThrottle calls Resources.UnloadUnusedAssets only after enough seconds have passed since
 * its last unload, and waits less when the caller reports pressure.
 */
namespace StreamingOcclusion.Internal
{
    using System;
    using UnityEngine;
    using Valsafen;

    /// <summary>
    /// Lets work run only on every n-th frame, with the option to force the next check through.
    /// </summary>
    internal class FrameGate
    {
        private readonly IFrameProvider frameProvider;
        private readonly int frameInterval;
        private int forcedUpdates;

        internal FrameGate(IFrameProvider frameProvider, int frameInterval)
        {
            this.frameProvider = frameProvider;
            this.frameInterval = frameInterval;
        }

        /// <summary>
        /// A pending forced pass comes before the interval test; with an interval of 3, frames 0, 3
        /// and 6 pass.
        /// </summary>
        public bool ShouldUpdate()
        {
            if (forcedUpdates > 0)
            {
                forcedUpdates--;
                return true;
            }

            if (frameInterval <= 0)
            {
                return true;
            }

            return frameProvider.FrameCount % frameInterval == 0;
        }

        public void RequestSkip()
        {
            // The count is set, not added to, so several requests before the next check still
            // force only one pass.
            forcedUpdates = 1;
        }
    }

    /// <summary>
    /// Limits how often unused assets are unloaded.
    /// </summary>
    internal class UnloadThrottle
    {
        private const double MinUnloadInterval = 10d;
        private const double MaxUnloadInterval = 15d;

        private readonly TimeSource timeSource;
        private double lastUnloadTime;

        internal UnloadThrottle(TimeSource timeSource)
        {
            this.timeSource = timeSource ?? throw new ArgumentNullException();
        }

        public bool TryUnloadAssets(bool isUnderPressure)
        {
            double elapsed = timeSource.GetTime() - lastUnloadTime;
            // An elapsed time of 12 s unloads only under pressure; above 15 s it unloads in either
            // case.
            if (elapsed > MinUnloadInterval && isUnderPressure)
            {
                lastUnloadTime = timeSource.GetTime();
                Resources.UnloadUnusedAssets();
                return true;
            }

            if (elapsed > MaxUnloadInterval)
            {
                lastUnloadTime = timeSource.GetTime();
                Resources.UnloadUnusedAssets();
                return true;
            }

            return false;
        }
    }
}
