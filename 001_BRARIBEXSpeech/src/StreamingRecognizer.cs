namespace BRARIBEX.Speech
{
    /// <summary>
    /// Adds push-stream audio input on top of SuperRecognizer's lifecycle.
    /// </summary>
    public class StreamingRecognizer : SuperRecognizer
    {
        /// <summary>
        /// This hides SuperRecognizer.initialize rather than overriding it, so calling through a
        /// SuperRecognizer reference skips initAudioStream.
        /// </summary>
        public bool initialize(SpeechConfiguration speechConfiguration)
        {
            lock (lockObj)
            {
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
                        // speechEngine stays null after this warning, so the init call that
                        // follows throws NullReferenceException.
                        UnityLog.LogWarning("STT:StreamingRecognizer Unsupported provider : " + provider.ToString());
                    }
                    speechEngine.init(speechConfiguration);
                    speechEngine.initAudioStream(speechConfiguration);
                    state = EngineState.Initialized;
                }
                else
                {
                    UnityLog.LogWarning("STT:StreamingRecognizer initialize failed (state:" + state.ToString() + ")");
                }
            }
            // Returns true even when the state check rejects the call.
            return true;
        }

        public void write(byte[] data)
        {
            lock(lockObj)
            {
                // Writes are accepted while Initialized, before Start, as well as while Started.
                // In the other states data is dropped without a message.
                if ((state == EngineState.Initialized) || (state == EngineState.Started))
                {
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
                // Does not check the state. After deInitialize, speechEngine is null and this call
                // throws.
                speechEngine.closeStreamBuffer();
            }
        }
    }
}
