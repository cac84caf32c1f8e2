// Stand-in for the Microsoft Cognitive Services Speech SDK (not served here, and its service can't
// be reached): configs, properties and result enums. Keys, tokens, regions and endpoints are kept
// as given and contact nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.CognitiveServices.Speech
{
    /// <summary>
    /// Only a few of the SDK's ids, numbered from 0 here rather than with the SDK's own values, so
    /// converting to or from int does not match the SDK.
    /// </summary>
    public enum PropertyId
    {
        SpeechServiceConnection_Key,
        SpeechServiceConnection_Endpoint,
        SpeechServiceConnection_Region,
        SpeechServiceAuthorization_Token,
        SpeechServiceConnection_RecoLanguage,
        SpeechServiceConnection_SynthVoice,
        SpeechServiceConnection_SynthOutputFormat,
        SpeechServiceConnection_LanguageIdMode,
        SpeechServiceConnection_AutoDetectSourceLanguageResult,
        SpeechServiceResponse_OutputFormatOption,
        SpeechServiceResponse_SynthesisFirstByteLatencyMs,
        SpeechServiceResponse_SynthesisFinishLatencyMs,
        Speech_SegmentationSilenceTimeoutMs,
    }

    public enum OutputFormat
    {
        Simple = 0,
        Detailed = 1
    }

    public enum SpeechSynthesisOutputFormat
    {
        Raw16Khz16BitMonoPcm,
    }

    public enum ResultReason
    {
        NoMatch = 0,
        Canceled = 1,
        RecognizingSpeech = 2,
        RecognizedSpeech = 3,
        TranslatingSpeech = 6,
        TranslatedSpeech = 7,
        SynthesizingAudioCompleted = 9,
        SynthesizingAudioStarted = 12,
    }

    public enum CancellationReason
    {
        Error = 1,
        EndOfStream = 2,
        CancelledByUser = 3
    }

    public enum CancellationErrorCode
    {
        NoError = 0,
        AuthenticationFailure = 1,
        BadRequest = 2,
        TooManyRequests = 3,
        Forbidden = 4,
        ConnectionFailure = 5,
        ServiceTimeout = 6,
        ServiceError = 7,
        ServiceUnavailable = 8,
        RuntimeError = 9
    }

    /// <summary>Named string values; a value never set reads as "".</summary>
    public class PropertyCollection
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string GetProperty(PropertyId id) => GetProperty(id.ToString());

        private string GetProperty(string name)
        {
            lock (values)
                return values.TryGetValue(name, out var value) ? value : "";
        }

        /// <summary>
        /// Internal in this stub, and the string-named GetProperty and SetProperty are private,
        /// unlike the SDK's PropertyCollection, where app code can set properties and look them up
        /// by name.
        /// </summary>
        internal void SetProperty(PropertyId id, string value) => SetProperty(id.ToString(), value);

        private void SetProperty(string name, string value)
        {
            lock (values)
                values[name] = value;
        }
    }

    public class SpeechConfig
    {
        internal readonly PropertyCollection Properties = new PropertyCollection();

        internal SpeechConfig() { }

        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            var config = new SpeechConfig();
            config.SetProperty(PropertyId.SpeechServiceConnection_Key, subscriptionKey);
            config.SetProperty(PropertyId.SpeechServiceConnection_Region, region);
            return config;
        }

        public static SpeechConfig FromEndpoint(Uri endpoint, string subscriptionKey)
        {
            var config = new SpeechConfig();
            config.SetProperty(PropertyId.SpeechServiceConnection_Endpoint, endpoint.ToString());
            config.SetProperty(PropertyId.SpeechServiceConnection_Key, subscriptionKey);
            return config;
        }

        public string SpeechRecognitionLanguage
        {
            get { return GetProperty(PropertyId.SpeechServiceConnection_RecoLanguage); }
            set { SetProperty(PropertyId.SpeechServiceConnection_RecoLanguage, value); }
        }

        public string SpeechSynthesisVoiceName
        {
            get { return GetProperty(PropertyId.SpeechServiceConnection_SynthVoice); }
            set { SetProperty(PropertyId.SpeechServiceConnection_SynthVoice, value); }
        }

        public string AuthorizationToken
        {
            get { return GetProperty(PropertyId.SpeechServiceAuthorization_Token); }
            set { SetProperty(PropertyId.SpeechServiceAuthorization_Token, value); }
        }

        public OutputFormat OutputFormat
        {
            get { return GetProperty(PropertyId.SpeechServiceResponse_OutputFormatOption) == "Detailed" ? OutputFormat.Detailed : OutputFormat.Simple; }
            set { SetProperty(PropertyId.SpeechServiceResponse_OutputFormatOption, value.ToString()); }
        }

        public void SetSpeechSynthesisOutputFormat(SpeechSynthesisOutputFormat format)
        {
            SetProperty(PropertyId.SpeechServiceConnection_SynthOutputFormat, format.ToString());
        }

        /// <summary>
        /// Internal here, so app code can't read a config property back, unlike the SDK's
        /// SpeechConfig, whose GetProperty is public.
        /// </summary>
        internal string GetProperty(PropertyId id) => Properties.GetProperty(id);

        public void SetProperty(PropertyId id, string value) => Properties.SetProperty(id, value);
    }

    public class SpeechTranslationConfig : SpeechConfig
    {
        private readonly List<string> targetLanguages = new List<string>();

        internal SpeechTranslationConfig() { }

        public static new SpeechTranslationConfig FromSubscription(string subscriptionKey, string region)
        {
            var config = new SpeechTranslationConfig();
            config.SetProperty(PropertyId.SpeechServiceConnection_Key, subscriptionKey);
            config.SetProperty(PropertyId.SpeechServiceConnection_Region, region);
            return config;
        }

        public static SpeechTranslationConfig FromEndpoint(Uri endpoint)
        {
            var config = new SpeechTranslationConfig();
            config.SetProperty(PropertyId.SpeechServiceConnection_Endpoint, endpoint.ToString());
            return config;
        }

        public static new SpeechTranslationConfig FromEndpoint(Uri endpoint, string subscriptionKey)
        {
            var config = FromEndpoint(endpoint);
            config.SetProperty(PropertyId.SpeechServiceConnection_Key, subscriptionKey);
            return config;
        }

        /// <summary>
        /// Internal in this stub, while the SDK's SpeechTranslationConfig exposes TargetLanguages
        /// publicly.
        /// </summary>
        internal ReadOnlyCollection<string> TargetLanguages => targetLanguages.AsReadOnly();

        public void AddTargetLanguage(string language)
        {
            targetLanguages.Add(language);
        }
    }

    /// <summary>Candidate source languages for language identification.</summary>
    public class AutoDetectSourceLanguageConfig
    {
        internal readonly string[] Languages;

        private AutoDetectSourceLanguageConfig(string[] languages)
        {
            Languages = languages;
        }

        public static AutoDetectSourceLanguageConfig FromLanguages(string[] languages)
        {
            return new AutoDetectSourceLanguageConfig(languages);
        }
    }
}
