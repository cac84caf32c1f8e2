/*
 * Runs a one-shot timeout on a System.Threading.Timer. start arms it for the configured delay,
 * pause disarms it, and registerCondition switches between the two when a tracked condition flips.
 * When the delay elapses, the callback runs the action once on a thread-pool thread. All members
 * take one lock, so the action never overlaps start, pause or stop.
 */
using System.Threading;

namespace BRARIBEX.Speech
{
    class SoftwareWatchdog
    { 
        private Timer _watchdogTimer;
        private System.Action _timeoutAction;
        private int _timeoutMilliseconds;
        private bool _isConditionMet;
        private string _watchdogName;
        private object _lockObject = new object();

        public SoftwareWatchdog(int timeoutMilliseconds, System.Action timeoutAction, string name)
        {
            _timeoutMilliseconds = timeoutMilliseconds;
            _timeoutAction = timeoutAction;
            _isConditionMet = false;
            _watchdogName = name;
            // Created disarmed: due time and period are both Infinite, so nothing fires before
            // start.
            _watchdogTimer = new Timer(watchdogCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void start()
        {
            lock (_lockObject)
            {
                UnityLog.LogDebug("SoftwareWatchdog:" + _watchdogName + " start.");
                // Change resets the due time, so a start while armed restarts the full delay, and
                // the Infinite period keeps the timer one-shot.
                _watchdogTimer.Change(_timeoutMilliseconds, Timeout.Infinite);
            }
        }

        public void registerCondition(bool newCondition)
        {
            lock (_lockObject)
            {
                // Only a change acts. With the condition starting false, registerCondition(false)
                // does nothing, true pauses, and a later false rearms the timer for the full
                // timeout.
                if (newCondition != _isConditionMet)
                {
                    UnityLog.LogDebug(string.Format("SoftwareWatchdog:{0} RegisterCondition state from {1} to {2}",
                        _watchdogName, _isConditionMet, newCondition));
                    // from true to false, start; from false to true, pause
                    if (newCondition == true)
                    {
                        pause();
                    }
                    else
                    {
                        start();
                    }
                }
                _isConditionMet = newCondition;
            }
        }

        public void pause()
        {
            lock (_lockObject)
            {
                UnityLog.LogDebug("SoftwareWatchdog:" + _watchdogName + " paused.");
                _watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void watchdogCallback(object state)
        {
            lock (_lockObject)
            {
                _timeoutAction?.Invoke();
            }
        }

        public void stop()
        {
            lock (_lockObject)
            {
                // A disposed timer cannot be rearmed, and a later start or pause gets
                // ObjectDisposedException from Change.
                _watchdogTimer.Dispose();
            }
        }
    }
}
