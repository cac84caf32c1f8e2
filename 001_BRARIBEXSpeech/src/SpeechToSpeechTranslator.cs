/*
 * Chains speech translation into speech synthesis. init builds two StreamingRecognizer objects
 * with fixed Azure settings: one in TRANSLATION mode fed by writeAudioData, and one in SYNTHESIS
 * mode. On a final result, the nested handler passes the target-locale translation to the
 * synthesizer and sends a completed Caption to the text listener. Partial results only become
 * incomplete captions. Synthesized audio bytes go to the audio listener. The expected order is
 * init, startTranslation, writeAudioData, stopTranslation, deInit.
 */
using System;
using System.Collections.Generic;

namespace BRARIBEX.Speech
{
    public class SpeechToSpeechTranslator
    {
        /// <summary>
        /// These are static, so every instance shares one recognizer, synthesizer, pair of
        /// configurations, started flag and pair of listeners. init on a second instance tears down
        /// and replaces what the first one built.
        /// </summary>
        private static StreamingRecognizer streamingRecognizer = null;
        private static StreamingRecognizer speechSynthesizer = null;
        private static SpeechConfiguration speechConfiguration = null;
        private static SpeechConfiguration TTSspeechConfiguration = null;

        /// <summary>
        /// The locales, voice name and timeout are read only in STT_initialize and TTS_initialize,
        /// so setters called after init take effect at the next init. The exception is
        /// targetSTTLocale, which onTranslate also reads for every result.
        /// </summary>
        private string TAG = "SpeechToSpeechTranslator";
        private string sourceSTTLocale = "zh-TW";
        private string targetSTTLocale = "en";
        private string targetTTSLocale = "en-US";
        private string targetTTSVoiceName = "en-US-AvaNeural";
        private string segmentationSilenceTimeoutMs = "";

        /// <summary>
        /// Tracks whether the translating recognizer was started through this class. It gates
        /// writeAudioData and keeps startTranslation and stopTranslation from calling the
        /// recognizer twice.
        /// </summary>
        private static bool isSTSTtarted = false;

        private string captionUserId;
        private string captionUserName;

        public delegate void textEventListener(Caption caption);

        public delegate void audioEventListener(byte[] audioData);

        private static textEventListener textEvent;
        private static audioEventListener audioEvent;

        /// <summary>
        /// Always returns 0. STT is built before TTS, and each builder first releases any
        /// recognizer left from an earlier init.
        /// </summary>
        public int init(string userId, string userName, textEventListener textListener, audioEventListener audioListener)
        {
            captionUserId = userId;
            captionUserName = userName;
            textEvent = textListener;
            audioEvent = audioListener;

            speechConfiguration = new SpeechConfiguration();
            UnityLog.LogDebug(TAG + ": init STT_initialize");
            STT_initialize();

            TTSspeechConfiguration = new SpeechConfiguration();
            TTS_initialize();

            return 0;
        }

        public void setSegmentationSilenceTimeoutMs(string timeoutMs)
        {
            this.segmentationSilenceTimeoutMs = timeoutMs;
            UnityLog.LogInfo(TAG + ": setSegmentationSilenceTimeoutMs segmentationSilenceTimeoutMs " + segmentationSilenceTimeoutMs);
        }

        public void setTranslationSourceLocale(string locale)
        {
            this.sourceSTTLocale = locale;
            UnityLog.LogInfo(TAG + ": setTranslationSourceLocale locale " + sourceSTTLocale);
        }

        public void setTranslationTargetLocale(string locale, string voiceName)
        {
            this.targetSTTLocale = locale;
            this.targetTTSVoiceName = voiceName;
            UnityLog.LogInfo(TAG + ": setTranslationTargetLocale locale " + targetSTTLocale + " VoiceName " + targetTTSVoiceName);
        }

        /// <summary>
        /// Audio is forwarded only between startTranslation and stopTranslation. Data written
        /// before start or after stop is dropped without a log, even though
        /// StreamingRecognizer.write would accept it before Start.
        /// </summary>
        public void writeAudioData(byte[] data)
        {
            if (data == null)
            {
                UnityLog.LogError(TAG + ": writeAudioData: input data is null");
                return;
            }

            if (streamingRecognizer != null && isSTSTtarted == true)
            {
                streamingRecognizer.write(data);
            }
        }


        public void startTranslation()
        {
            if (streamingRecognizer != null && isSTSTtarted == false)
            {
                UnityLog.LogDebug(TAG + ": streamingRecognizer Session start by user.");
                isSTSTtarted = true;
                streamingRecognizer.Start();
            }
            else
            {
                UnityLog.LogDebug(TAG + ": streamingRecognizer Session start failed.");
            }

            // The synthesizer is started on every call regardless of the flag. A second call while
            // it is Started only makes SuperRecognizer log a warning.
            if (speechSynthesizer != null)
            {
                UnityLog.LogDebug(TAG + ": speechSynthesizer Session start by user.");
                speechSynthesizer.Start();
            }
            else
            {
                UnityLog.LogDebug(TAG + ": speechSynthesizer Session start failed.");
            }
        }

        public void stopTranslation()
        {
            if (streamingRecognizer != null && isSTSTtarted == true)
            {
                UnityLog.LogDebug(TAG + ": streamingRecognizer Session stop by user.");
                streamingRecognizer.Stop();
                isSTSTtarted = false;
            }
            else
            {
                UnityLog.LogDebug(TAG + ": streamingRecognizer Session stop failed.");
            }

            if (speechSynthesizer != null)
            {
                UnityLog.LogDebug(TAG + ": speechSynthesizer Session stop by user.");
                speechSynthesizer.Stop();
            }
            else
            {
                UnityLog.LogDebug(TAG + ": speechSynthesizer Session stop failed.");
            }
        }


        /// <summary>
        /// Each recognizer is stopped and released before its configuration is dropped. Afterwards
        /// both recognizers are null, so writeAudioData does nothing and start or stop only log.
        /// Always returns 0.
        /// </summary>
        public int deInit()
        {
            UnityLog.LogInfo(TAG + ": deInit");
            STT_deinitialize();
            speechConfiguration = null;
            TTS_deinitialize();
            TTSspeechConfiguration = null;
            return 0;
        }

        /// <summary>
        /// With no text listener set, the caption is logged as an error and dropped.
        /// </summary>
        private void onTextEvent(Caption caption)
        {
            if (textEvent != null)
            {
                textEvent(caption);
            }
            else
            {
                UnityLog.LogError(TAG + ": textEvent is null");
            }
        }

        private void onAudioEvent(byte[] audioData)
        {
            UnityLog.LogDebug(string.Format(TAG + ": audioEvent length {0}", audioData.Length));
            if (audioEvent != null)
            {
                audioEvent(audioData);
            }
            else
            {
                UnityLog.LogError(TAG + ": audioEvent is null");
            }
        }

        /// <summary>
        /// One instance is registered on each recognizer and keeps the owning translator to reach
        /// its caption user fields, target locale and listeners. Only the final and partial
        /// translation callbacks and the synthesis-result callback do work; the rest return at
        /// once.
        /// </summary>
        private class speechEventHandler : IEventHandler
        {
            private SpeechToSpeechTranslator speechToSpeech;
            private string TAG = "SpeechToSpeechTranslator: speechEventHandler";

            public speechEventHandler(SpeechToSpeechTranslator stst) 
            {
                speechToSpeech = stst;
            }

            public void onTranscribe(Dictionary<string, string> result)
            {
                return;
            }
            public void onTranscribePartial(Dictionary<string, string> result)
            {
                return;
            }
            public void onTranslate(string s)
            {
                return;
            }
            public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s)
            {

                // tts 

                if (speechToSpeech?.targetSTTLocale != null)
                {

                    // Example: with targetSTTLocale "en" and s = {"en": "Hello"},
                    // voiceSynthesis("Hello") runs. If s has no "en" entry, no speech is made but
                    // the caption is still sent.
                    if (s.ContainsKey(speechToSpeech.targetSTTLocale))
                    {
                        speechToSpeech.voiceSynthesis(s[speechToSpeech.targetSTTLocale]);
                    }
                }


                Caption caption = new Caption();
                caption.uid = speechToSpeech?.captionUserId;
                caption.userName = speechToSpeech?.captionUserName;
                caption.clientTs = CaptionAIManager.toLocalIso8601(DateTime.Now);
                caption.isCompleted = true;
                // The indexer throws KeyNotFoundException if any of these five keys is missing,
                // and then no caption is sent.
                caption.resultId = result["ResultId"];
                caption.resultReason = result["Reason"];
                caption.text = result["Text"];
                caption.duration = result["Duration"];
                caption.offset = result["Offset"];
                // The whole translation dictionary is attached, so listeners get every target
                // locale, not only the one spoken.
                caption.translation = s;
          
                speechToSpeech?.onTextEvent(caption);
            }
            public void onTranslatePartial(string s)
            {
                return;
            }
            public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s)
            {

                // Partial results never reach the synthesizer. The caption carries the same fields
                // as a final one, with isCompleted false.
                Caption caption = new Caption();
                caption.uid = speechToSpeech?.captionUserId;
                caption.userName = speechToSpeech?.captionUserName;
                caption.clientTs = CaptionAIManager.toLocalIso8601(DateTime.Now);
                caption.isCompleted = false;
                caption.resultId = result["ResultId"];
                caption.resultReason = result["Reason"];
                caption.text = result["Text"];
                caption.duration = result["Duration"];
                caption.offset = result["Offset"];
                caption.translation = s;

                speechToSpeech?.onTextEvent(caption);
            }
            public void onSynthesisResult(byte[] result)
            {
                // Raw bytes from the synthesizing engine go to the audio listener unchanged.
                speechToSpeech.onAudioEvent(result);
            }
            public void onSynthesisCompleted()
            {
                return;
            }
            public void onError(string s)
            {
                return;
            }
        }

        private void voiceSynthesis(string text)
        {
            // Goes through SuperRecognizer.MakeSpeech, which needs only an engine, so it runs
            // whether or not the synthesizer was started.
            speechSynthesizer.MakeSpeech(text);
        }

        private void TTS_initialize()
        {
            // A synthesizer from an earlier init is released first.
            TTS_deinitialize();
            speechSynthesizer = new StreamingRecognizer();
            UnityLog.LogDebug(TAG + ": TTS_initialize SDK version " + speechSynthesizer.GetVersion());
            TTSspeechConfiguration.setSynthesisVoiceName(targetTTSVoiceName);
            UnityLog.LogDebug(TAG + ": TTS_initialize targetTTSVoiceName " + targetTTSVoiceName);
            TTSspeechConfiguration.setSpeechMode(SpeechConfiguration.SpeechMode.SYNTHESIS);
            TTSspeechConfiguration.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
            TTSspeechConfiguration.setMicrophoneSource("pushStream");

            TTSspeechConfiguration.setAzureServiceRegion("eastasia");
            TTSspeechConfiguration.setAzureSubscriptionKey("<AZURE_SUBSCRIPTION_KEY>");

            speechSynthesizer.initialize(TTSspeechConfiguration);
            // The listener can only be set here, while the synthesizer is Initialized, because
            // SetEventListener refuses it after Start.
            speechSynthesizer.SetEventListener(new speechEventHandler(this));
        }

        private void TTS_deinitialize()
        {
            if (speechSynthesizer != null)
            {
                speechSynthesizer.Stop();
                speechSynthesizer.deInitialize();
                speechSynthesizer = null;
            }
        }


        private void STT_initialize()
        {

            // A recognizer from an earlier init is released first.
            STT_deinitialize();
            streamingRecognizer = new StreamingRecognizer();
            UnityLog.LogDebug(TAG + ": STT_initialize SDK version " + streamingRecognizer.GetVersion());
            UnityLog.LogDebug(TAG + ": STT_initialize setTranslationSourceLanguage " + sourceSTTLocale);
            speechConfiguration.setTranslationSourceLanguage(sourceSTTLocale);
            UnityLog.LogDebug(TAG + ": STT_initialize setTranslationTargetLanguage " + targetSTTLocale);
            speechConfiguration.setTranslationTargetLanguage(targetSTTLocale);
            speechConfiguration.setTranslationTargetLanguages(new string[] { targetSTTLocale });
            speechConfiguration.setSpeechMode(SpeechConfiguration.SpeechMode.TRANSLATION);
            speechConfiguration.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
            speechConfiguration.setMicrophoneSource("pushStream");
            speechConfiguration.setAzureServiceRegion("eastasia");
            speechConfiguration.setAzureSubscriptionKey("<AZURE_SUBSCRIPTION_KEY>");
            // The host is built from the region read back from the configuration, followed by the
            // fixed speech domain and path, so changing the region moves the endpoint with it.
            string endpoint = "wss://" + speechConfiguration.getAzureServiceRegion() + ".stt.speech.microsoft.com/speech/universal/v2";
            speechConfiguration.setEndPoint(endpoint);
            speechConfiguration.setAzureLidMode(LID.LID_DISABLE);
            // An empty string passes through unchanged when setSegmentationSilenceTimeoutMs was
            // never called.
            speechConfiguration.setSegmentationSilenceTimeoutMs(segmentationSilenceTimeoutMs);
            streamingRecognizer.initialize(speechConfiguration);
            streamingRecognizer.SetEventListener(new speechEventHandler(this));
        }

        private void STT_deinitialize()
        {
            if (streamingRecognizer != null)
            {
                // Resetting the flag right after Stop keeps it in step, so a fresh init starts
                // from not started.
                streamingRecognizer.Stop();
                isSTSTtarted = false;
                streamingRecognizer.deInitialize();
                streamingRecognizer = null;
            }
        }


    }
}
