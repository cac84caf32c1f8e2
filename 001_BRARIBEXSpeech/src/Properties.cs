/*
 * Keeps five string settings whose defaults come from the constructor. setProperty changes only
 * existing keys, getProperty reads them, and checkProperty compares a stored value with an
 * expected string.
 */
using System;
using System.Collections.Generic;

namespace BRARIBEX.Speech
{
    class Properties
    {
        private Dictionary<string, string> prop = new Dictionary<string, string>();

        public Properties()
        {
            prop.Add("microphoneSource", "default");

            prop.Add("silenceDetector", "disable");
            prop.Add("VAD", "enable");
            prop.Add("enableSpeakStatusCaption", "disable");

            prop.Add("CloudSS", "enable");
        }

        public void setProperty(string key, string value)
        {
            try
            {
                // Unknown keys are ignored rather than added, so the key set stays at the five
                // from the constructor. A null key makes the dictionary throw
                // ArgumentNullException, which is logged.
                if (prop.ContainsKey(key))
                {
                    prop[key] = value;
                }
            }
            catch (ArgumentNullException e)
            {
                UnityLog.LogError(e.Message);
            }

        }

        public string getProperty(string key)
        {
            string value = null;
            try
            {
                // TryGetValue leaves value null for a missing key, so an unknown key returns null.
                prop.TryGetValue(key, out value);
            }
            catch (ArgumentNullException e)
            {
                UnityLog.LogError(e.Message);
            }
            return value;
        }

        public bool checkProperty(string key, string value)
        {
            return String.Equals(getProperty(key), value);
        }
    }
}
