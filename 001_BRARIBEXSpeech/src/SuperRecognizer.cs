/*
 * Owns one SpeechEngine and guards it with a four-state machine under a single lock. initialize
 * picks the engine from the configured provider, SetEventListener wires up results, Start and Stop
 * toggle recognition, and deInitialize releases the engine. A call in the wrong state only logs a
 * warning, so callers see failure only through initialize's bool or the log. MakeSpeech and
 * refreshToken skip the state check and need only an engine.
 */
using Microsoft.CognitiveServices.Speech.Translation;
using Microsoft.CognitiveServices.Speech.Audio;

namespace BRARIBEX.Speech
{
    public class SuperRecognizer
    {
        private static string TAG = "STT:SuperRecognizer";
        protected SpeechEngine speechEngine;
        TranslationRecognizer recognizer = null;
        /// <summary>
        /// GetVersion reports this fixed string, not a value read from the Speech SDK.
        /// </summary>
        private string SDKVersion = "1.0";

        string message;

        /// <summary>
        /// Protected so StreamingRecognizer locks the same object. Every engine call is made while
        /// holding it, so at most one runs at a time per recognizer.
        /// </summary>
        protected object lockObj = new object();

        /// <summary>
        /// Transitions: initialize moves Uninitialized to Initialized, Start moves Initialized or
        /// Stopped to Started, Stop moves Started to Stopped, and deInitialize moves any other
        /// state back to Uninitialized.
        /// </summary>
        protected enum EngineState
        {
            Uninitialized = 0, Initialized, Started, Stopped
        };
        protected EngineState state = EngineState.Uninitialized;

        public SuperRecognizer()
        {
        }

        public string GetVersion()
        {
            return SDKVersion;
        }

        public virtual bool initialize(SpeechConfiguration speechConfiguration)
        {
            lock (lockObj)
            {
                if (state == EngineState.Uninitialized)
                {
                    SpeechConfiguration.SpeechProvider provider = speechConfiguration.getSpeechProvider();
                    SpeechConfiguration.SpeechMode mode = speechConfiguration.getSpeechMode();
                    UnityLog.LogInfo("STT:SuperRecognizer provider : " + provider.ToString());
                    UnityLog.LogInfo("STT:SuperRecognizer mode : " + mode.ToString());
                    // Example: MICROSOFT_AZURE creates an AzureCognitiveEngine, while CLOUD_SS
                    // matches no branch, so the method returns false and leaves speechEngine null.
                    if (provider == SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE)
                    {
                        speechEngine = new AzureCognitiveEngine();
                    }
                    else if (provider == SpeechConfiguration.SpeechProvider.GOOGLE_CLOUD)
                    {
                        speechEngine = new GoogleSpeechEngine();
                    }
                    else if (provider == SpeechConfiguration.SpeechProvider.OPENAI_WHISPER)
                    {
                        speechEngine = new OpenAIWhisperEngine();
                    }
                    else
                    {
                        // Without an engine the state stays Uninitialized.
                        UnityLog.LogWarning("STT:SuperRecognizer Unsupported provider : " + provider.ToString());
                        return false;
                    }
                    // The engine gets the whole configuration, and the state flips to Initialized
                    // only after init returns. If init throws, Start is still refused.
                    speechEngine.init(speechConfiguration);
                    state = EngineState.Initialized;
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer initialize failed (state:" + state.ToString() + ")");
                    return false;
                }
            }
            return true;
        }

        public void deInitialize()
        {
            lock (lockObj)
            {
                // Runs from any other state, Started included, without calling engine stop;
                // SpeechToSpeechTranslator calls Stop before this.
                if (state != EngineState.Uninitialized)
                {
                    UnityLog.LogInfo("STT:SuperRecognizer Deinitializing...");
                    if (speechEngine != null)
                    {
                        speechEngine.deInit();
                        speechEngine = null;
                    }
                    state = EngineState.Uninitialized;
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer deInitialize failed (state:" + state.ToString() + ")");
                }
            }
        }

        // Start Recognizer recognition (ASR)
        public void Start()
        {
            lock (lockObj)
            {
                // Start is allowed again after Stop, so a recognizer can cycle between Started and
                // Stopped any number of times. A Start while Started only warns.
                if ((state == EngineState.Initialized) || (state == EngineState.Stopped))
                {
                    UnityLog.LogInfo("STT:SuperRecognizer Session start by user.");
                    speechEngine.start();
                    state = EngineState.Started;
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer Start failed (state:" + state.ToString() + ")");
                }
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                if (state == EngineState.Started)
                {
                    UnityLog.LogInfo("STT:SuperRecognizer Session stopped by user.");
                    speechEngine.stop();
                    state = EngineState.Stopped;
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer Stop failed (state:" + state.ToString() + ")");
                }
            }
        }

        public void StartOneshot()
        {
            lock (lockObj)
            {
                // Uses the same entry states as Start but leaves the state unchanged, so Start can
                // still follow a one-shot.
                if ((state == EngineState.Initialized) || (state == EngineState.Stopped))
                {
                    UnityLog.LogInfo("STT:SuperRecognizer Starting oneshot...");
                    speechEngine.startOneshot();
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer StartOneshot failed (state:" + state.ToString() + ")");
                }
            }
        }

        /// <summary>
        /// Sets the event listener.
        /// </summary>
        /// <param name="handler">Event handler.</param>
        public void SetEventListener(IEventHandler handler)
        {
            lock (lockObj)
            {
                // Accepted only in Initialized, so the listener has to be set between initialize
                // and the first Start. After Start or Stop the call is refused and the previous
                // handler stays.
                if ((state == EngineState.Initialized) && (speechEngine != null))
                {
                    speechEngine.setEventHandler(handler);
                    UnityLog.LogInfo("STT:SuperRecognizer Setting event listener: ");
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer Setting event listener failed (" + state.ToString() + ")");
                }
            }
        }

        /// <summary>
        /// Asynchronous method for speech synthesizer
        /// </summary>
        /// <param name="text">Text that has entered the user input to analyze</param>
        public void MakeSpeech(string text)
        {
            lock (lockObj)
            {
                UnityLog.LogInfo("STT:SuperRecognizer Making speech with parameter: " + text);
                // Does not check the state. Before initialize or after deInitialize there is no
                // engine, and the call only warns.
                if (speechEngine != null)
                {
                    speechEngine.makeSpeechAsync(text);
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer MakeSpeech failed (state:" + state.ToString() + ")");
                }
            }
        }

        public void refreshToken(SpeechConfiguration speechConfiguration)
        {
            lock(lockObj)
            {
                // Does not check the state. Before initialize or after deInitialize there is no
                // engine, and the call only warns.
                if (speechEngine != null)
                {
                    // The new configuration goes straight to the engine, and this object keeps no
                    // reference to it.
                    speechEngine.refreshToken(speechConfiguration);
                }
                else
                {
                    UnityLog.LogWarning("STT:SuperRecognizer refreshToken failed (state:" + state.ToString() + ")");
                }
            }
        }
    }
}
