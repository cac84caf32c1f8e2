/*
 * Extends SuperRecognizer for pushed audio. Its initialize repeats the base provider choice and
 * then also calls initAudioStream. write forwards byte arrays to the engine's stream buffer, and
 * close ends that buffer. It shares the base lock and state machine, so writes are taken only from
 * initialization until Stop.
 */
namespace BRARIBEX.Speech
{
    public class StreamingRecognizer : SuperRecognizer
    {
        /// <summary>
        /// Overrides SuperRecognizer.initialize, so calling through a SuperRecognizer reference
        /// still runs initAudioStream.
        /// </summary>
        public override bool initialize(SpeechConfiguration speechConfiguration)
        {
            lock (lockObj)
            {
                // Same rules as the base method: only an Uninitialized recognizer can be
                // initialized. A second call warns and returns false without touching the current
                // engine.
                if (state == EngineState.Uninitialized)
                {
                    SpeechConfiguration.SpeechProvider provider = speechConfiguration.getSpeechProvider();
                    SpeechConfiguration.SpeechMode mode = speechConfiguration.getSpeechMode();
                    UnityLog.LogInfo("STT:StreamingRecognizer provider : " + provider.ToString());
                    UnityLog.LogInfo("STT:StreamingRecognizer mode : " + mode.ToString());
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
                        UnityLog.LogWarning("STT:StreamingRecognizer Unsupported provider : " + provider.ToString());
                        return false;
                    }
                    speechEngine.init(speechConfiguration);
                    // Runs after init and before the state becomes Initialized, so the stream
                    // exists by the time write starts accepting data.
                    speechEngine.initAudioStream(speechConfiguration);
                    state = EngineState.Initialized;
                }
                else
                {
                    UnityLog.LogWarning("STT:StreamingRecognizer initialize failed (state:" + state.ToString() + ")");
                    return false;
                }
            }
            return true;
        }

        public void write(byte[] data)
        {
            lock(lockObj)
            {
                // Audio is accepted before Start as well as while running. In Stopped or
                // Uninitialized the data is dropped without a log.
                if ((state == EngineState.Initialized) || (state == EngineState.Started))
                {
                    // A null array throws NullReferenceException here; SpeechToSpeechTranslator
                    // filters out null before calling.
                    UnityLog.LogDebug("write data size " + data.Length.ToString());
                    speechEngine.writeStreamBuffer(data);
                }
            }
        }

        public void close()
        {
            lock (lockObj)
            {
                UnityLog.LogInfo("close");
                // Does not check the state. Before initialize or after deInitialize there is no
                // engine, and the call only warns.
                if (speechEngine != null)
                {
                    speechEngine.closeStreamBuffer();
                }
                else
                {
                    UnityLog.LogWarning("STT:StreamingRecognizer close failed (state:" + state.ToString() + ")");
                }
            }
        }
    }
}
