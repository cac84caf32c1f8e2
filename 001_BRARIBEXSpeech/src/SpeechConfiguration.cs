/*
 * Holds every setting one recognizer or synthesizer needs: mode, provider, languages, voice,
 * phrase list, Azure credentials and endpoint, language-identification mode, microphone source,
 * segmentation silence timeout and an optional pull-audio stream. Each field has a plain setter
 * and getter with no checks. Callers such as SpeechToSpeechTranslator fill one instance and pass
 * it to initialize. initialize reads the provider to pick an engine and hands the whole object to
 * that engine.
 */
using System.Collections.Generic;

namespace BRARIBEX.Speech
{
    public class SpeechConfiguration
    {
        /// <summary>
        /// The recognizers only log the mode, and what it changes is left to the engine that
        /// receives this configuration.
        /// </summary>
        public enum SpeechMode
        {
            TRANSCRIPTION = 0,
            TRANSLATION = 1,
            SYNTHESIS = 2
        };
        private string transcriptionLanguage;
        /// <summary>
        /// The single-language and array fields are kept apart and never derived from each other.
        /// SpeechToSpeechTranslator, for example, sets both the single target language and a
        /// one-element target array.
        /// </summary>
        private string[] transcriptionLanguages;
        private string translationSourceLanguage;
        private string[] translationSourceLanguages;
        private string translationTargetLanguage;
        private string[] translationTargetLanguages;
        private string synthesisLanguage;
        private string synthesisVoiceName;
        private string microphoneSource;
        /// <summary>
        /// Kept as a string of milliseconds, and SpeechToSpeechTranslator passes an empty string
        /// unless its own setter was called.
        /// </summary>
        private string segmentationSilenceTimeoutMs;
        private List<string> phraseList;

        private string azureSubscriptionKey;
        private string azureServiceRegion;
        private string azureToken;
        private string azureEndPoint;
        private LID azureLidMode;

        /// <summary>
        /// Wraps a caller-provided CaptionPullAudioStream so the Speech SDK can pull audio from it.
        /// </summary>
        private SDKPullAudioStream captionPullAudioStream;
        /// <summary>
        /// The recognizers create engines only for the first three providers. For any CLOUD_ value,
        /// initialize returns false.
        /// </summary>
        public enum SpeechProvider
        {
            MICROSOFT_AZURE = 0,    // Azure STT + Azure TTS
            GOOGLE_CLOUD = 1,       // Google STT + Google TTS
            OPENAI_WHISPER = 2,     // OpenAI STT + Google TTS
            CLOUD_MICROSOFT_AZURE = 3,  // Microsoft Cloud STT +  Azure TTS
            CLOUD_SS = 4,           // BRARIBEX Speech System STT+TTS
            CLOUD_DEEPQ = 5,        // DEEPQ  Speech Service STT+TTS
        }

        /// <summary>
        /// Left unset, both fall to enum value 0. A fresh configuration therefore means
        /// TRANSCRIPTION with MICROSOFT_AZURE, and azureLidMode likewise means LID_DISABLE.
        /// </summary>
        private SpeechMode mMode;
        private SpeechProvider mProvider;

        public SpeechConfiguration()
        {
            // Only the three Azure credential strings get defaults. Every other string, array and
            // list, the endpoint included, stays null until its setter runs.
            azureSubscriptionKey = "";
            azureServiceRegion = "";
            azureToken = "";
            // error code -2012: C# must initialize, otherwise Azure SDK will fail due to null pointer
        }

        public void setSpeechMode(SpeechMode mode)
        {
            mMode = mode;
        }

        public void setSpeechProvider(SpeechProvider provider)
        {
            mProvider = provider;
        }

        public SpeechMode getSpeechMode()
        {
            return mMode;
        }

        public SpeechProvider getSpeechProvider()
        {
            return mProvider;
        }

        public void setTranscriptionLanguage(string language)
        {
            this.transcriptionLanguage = language;
        }

        public void setTranscriptionLanguages(string[] languages)
        {
            this.transcriptionLanguages = languages;
        }

        public void setTranslationSourceLanguages(string[] languages)
        {
            this.translationSourceLanguages = languages;
        }

        public void setTranslationSourceLanguage(string language)
        {
            this.translationSourceLanguage = language;
        }

        public void setTranslationTargetLanguages(string[] languages)
        {
            this.translationTargetLanguages = languages;
        }

        public void setTranslationTargetLanguage(string language)
        {
            this.translationTargetLanguage = language;
        }

        public void setSynthesisLanguage(string language)
        {
            this.synthesisLanguage = language;
        }

        public void setSynthesisVoiceName(string voiceName)
        {
            this.synthesisVoiceName = voiceName;
        }

        public void setPhraseList(List<string> list)
        {
            this.phraseList = list;
        }

        public void setAzureSubscriptionKey(string subscriptionKey)
        {
            this.azureSubscriptionKey = subscriptionKey;
        }

        public void setAzureServiceRegion(string serviceRegion)
        {
            this.azureServiceRegion = serviceRegion;
        }

        public void setAzureToken(string serviceToken)
        {
            this.azureToken = serviceToken;
        }

        /// <summary>
        /// Stored as the full service URL, and SpeechToSpeechTranslator builds it from the region
        /// before setting it.
        /// </summary>
        public void setEndPoint(string endpoint)
        {
            this.azureEndPoint = endpoint;
        }

        public void setMicrophoneSource(string source)
        {
            this.microphoneSource = source;
        }

        public void setAzureLidMode(LID lidmode)
        {
            this.azureLidMode = lidmode;
        }

        public void setSegmentationSilenceTimeoutMs(string timeoutMs)
        {
            this.segmentationSilenceTimeoutMs = timeoutMs;
        }

        public string getTranscriptionLanguage()
        {
            return this.transcriptionLanguage;
        }

        /// <summary>
        /// Getters return the stored array or list itself, not a copy, so changing it afterwards
        /// changes this configuration too.
        /// </summary>
        public string[] getTranscriptionLanguages()
        {
            return this.transcriptionLanguages;
        }

        public string getTranslationSourceLanguage()
        {
            return translationSourceLanguage;
        }

        public string[] getTranslationSourceLanguages()
        {
            return translationSourceLanguages;
        }

        public string[] getTranslationTargetLanguages()
        {
            return this.translationTargetLanguages;
        }

        public string getTranslationTargetLanguage()
        {
            return this.translationTargetLanguage;
        }

        public string getSynthesisLanguage()
        {
            return this.synthesisLanguage;
        }

        public string getSynthesisVoiceName()
        {
            return this.synthesisVoiceName;
        }

        public List<string> getPhraseList()
        {
            return this.phraseList;
        }

        public string getAzureSubscriptionKey()
        {
            return this.azureSubscriptionKey;
        }

        public string getAzureServiceRegion()
        {
            return this.azureServiceRegion;
        }

        public void setCaptionPullAudioStream(SDKPullAudioStream captionPullAudio)
        {
            this.captionPullAudioStream = captionPullAudio;
        }

        public SDKPullAudioStream getCaptionPullAudioStream()
        {
            return this.captionPullAudioStream;
        }


        public string getAzureToken()
        {
            return this.azureToken;
        }

        public string getEndPoint()
        {
            return azureEndPoint;
        }

        public string getMicrophoneSource()
        {
            return this.microphoneSource;
        }

        public LID getAzureLidMode()
        {
            return this.azureLidMode;
        }

        public string getSegmentationSilenceTimeoutMs()
        {
            return this.segmentationSilenceTimeoutMs;
        }

    }
}
