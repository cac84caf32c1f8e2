using UnityEngine;

namespace BRARIBEX.Speech
{
    /// <summary>
    /// The library's log calls, written to the Unity console. Debug and info lines share
    /// Debug.Log, warnings and errors keep their own levels.
    /// </summary>
    static class UnityLog
    {
        public static void LogDebug(string message)
        {
            Debug.Log("[D] " + message);
        }

        public static void LogInfo(string message)
        {
            Debug.Log("[I] " + message);
        }

        public static void LogWarning(string message)
        {
            Debug.LogWarning(message);
        }

        public static void LogError(string message)
        {
            Debug.LogError(message);
        }
    }
}
