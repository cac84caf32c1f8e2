namespace Valsafen
{
    using UnityEngine;

    public interface IFrameProvider
    {
        int FrameCount { get; }
    }

    /// <summary>
    /// The clock of the throttles: the engine's time in seconds and its frame count.
    /// </summary>
    public class TimeSource : IFrameProvider
    {
        public int FrameCount => Time.frameCount;

        public virtual double GetTime()
        {
            return Time.time;
        }
    }
}
