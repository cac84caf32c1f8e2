namespace Valsafen
{
    using UnityEngine;

    public interface IFrameProvider
    {
        int FrameCount { get; }
    }

    /// <summary>
    /// The clock of the throttles: the engine's time in seconds.
    /// </summary>
    public class TimeSource
    {
        public virtual double GetTime()
        {
            return Time.time;
        }
    }
}
