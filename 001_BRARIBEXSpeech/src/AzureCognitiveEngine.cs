/*
 * Runs the Azure Speech SDK in one of three modes: continuous transcription, continuous
 * translation, or text-to-speech synthesis. The mode comes from the SpeechConfiguration passed to
 * init. init builds the SDK config objects for that mode and its language-identification setting,
 * and keeps the configuration. start then reads the kept mode, creates a recognizer or synthesizer
 * from those objects and wires SDK events to private handlers. The handlers turn results into
 * string dictionaries or JSON and pass them to mEventHandler. initAudioStream, called between init
 * and start, can switch input from the default microphone to a push or pull stream, and stop
 * disposes whatever start created for the kept mode.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.CognitiveServices.Speech.Translation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BRARIBEX.Speech
{
    /// <summary>
    /// Implements the SpeechEngine overrides on top of the Azure Speech SDK. Fields filled by init
    /// and initAudioStream are read later by start, stop and refreshToken, so the call order init,
    /// optional initAudioStream, start, stop matters.
    /// </summary>
    internal class AzureCognitiveEngine : SpeechEngine
    {
        private static string TAG = "STT:";

        /// <summary>
        /// Speech translation config that based on Azure platform.
        /// </summary>
        private SpeechTranslationConfig mSpeechTranslationConfig;

        /// <summary>
        /// Speech service config that based on Azure platform.
        /// </summary>
        private SpeechConfig mSpeechServiceConfig;

        /// <summary>
        /// Speech recognizer config that based on Azure platform.
        /// </summary>
        private SpeechRecognizer mSpeechRecognizer;

        /// <summary>
        /// Speech translator config that based on Azure platform.
        /// </summary>
        private TranslationRecognizer mTranslationRecognizer;

        /// <summary>
        /// Phrase List to be weighted higher by Azure platform.
        /// </summary>
        private List<string> mPhraseList;

        /// <summary>
        /// Configuration kept from the last init call. start and stop read its speech mode, so init
        /// must have run before either of them.
        /// </summary>
        private SpeechConfiguration mUserSpeechConfiguration;
        /// <summary>
        /// Language identification mode, overwritten by init. start branches on it: only
        /// LID_DISABLE builds recognizers without mAutoDetectSourceLanguageConfig; both other modes
        /// pass that config to the recognizer constructor.
        /// </summary>
        private LID lidMode = LID.LID_CONTINUOUS;

        /**************** Streaming Part ****************/
        /// <summary>
        /// Speech connection to transcription or translation.
        /// </summary>
        private Connection mConnection;

        /// <summary>
        /// Only initAudioStream() sets this to true, and nothing sets it back. Once a push or pull
        /// stream is set up, later starts keep reading from mAudioConfig instead of the default
        /// microphone.
        /// </summary>
        private bool mIsStreaming = false;

        /// <summary>
        /// Push stream created by initAudioStream when the microphone source is "pushStream";
        /// writeStreamBuffer and closeStreamBuffer act on it.
        /// </summary>
        private PushAudioInputStream mAudioInputStream;
        /// <summary>
        /// Pull stream wrapping the callback object supplied by the configuration, used when the
        /// source is not "pushStream".
        /// </summary>
        private PullAudioInputStream mAudioPullInputStream;
        /// <summary>
        /// Wraps whichever stream initAudioStream created last; the recognizer constructors receive
        /// it only while mIsStreaming is true.
        /// </summary>
        private AudioConfig mAudioConfig;

        /// <summary>
        /// Candidate source languages for automatic detection, built by init in the LID_AT_START
        /// and LID_CONTINUOUS branches; deInit drops the reference.
        /// </summary>
        private AutoDetectSourceLanguageConfig mAutoDetectSourceLanguageConfig;

        public AudioSource audioSource;
        private AudioConfig audioInput;
        private PushAudioInputStream pushStream;

        /**************** TTS Part ****************/
        private SpeechSynthesizer mSpeechSynthesizer;

        internal AzureCognitiveEngine() : base()
        {
        }

        /*************** SpeechEngine Part ***************/
        #region SpeechEngine override
        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Initialization to Microsoft Azure Speech service base on preseted configuration. <br/>
        /// It needs "Subscription Key" and "Service Region" to build service.
        /// </summary>
        /// <param name="speechConfiguration"> All the configuration needed by Microsoft Azure Speech Service.</param>
        /// <see cref="SpeechEngine.init(SpeechConfiguration)"/>
        public override void init(SpeechConfiguration speechConfiguration)
        {
            // All four connection values are read up front, but each branch below uses only some
            // of them. EndPoint is used only in the continuous branches, and AuthorizationToken
            // only in continuous translation when no subscription key is given.
            string SubscriptionKey = speechConfiguration.getAzureSubscriptionKey();
            string ServiceRegion = speechConfiguration.getAzureServiceRegion();
            string AuthorizationToken = speechConfiguration.getAzureToken();
            string EndPoint = speechConfiguration.getEndPoint();

            // Stored in the field so that startTranscription and startTranslation later choose the
            // matching recognizer constructor.
            lidMode = speechConfiguration.getAzureLidMode();
            // Passed unchanged as a string property, for example "500" for half a second of
            // silence. Only the translation branches apply it, and only when it is non-empty.
            string silenceTimeoutMs = speechConfiguration.getSegmentationSilenceTimeoutMs();
            if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSCRIPTION)
            {
                // transcription
                switch (lidMode)
                {
                    // Fixed single language: the config comes from key and region, and no
                    // auto-detect config is built in this branch.
                    case LID.LID_DISABLE:
                        {
                            UnityLog.LogInfo("TRANSCRIPTION LID_DISABLE");

                            //set speech config
                            mSpeechServiceConfig = SpeechConfig.FromSubscription(SubscriptionKey, ServiceRegion);
                            mSpeechServiceConfig.SpeechRecognitionLanguage = speechConfiguration.getTranscriptionLanguage();

                            break;
                        }
                    // No SpeechRecognitionLanguage is set here. Instead the candidate languages go
                    // into the auto-detect config, which the recognizer receives in
                    // startTranscription.
                    case LID.LID_AT_START:
                        {
                            UnityLog.LogInfo("TRANSCRIPTION LID_AT_START");

                            //set speech config
                            mSpeechServiceConfig = SpeechConfig.FromSubscription(SubscriptionKey, ServiceRegion);

                            //set auto detect source Language
                            mAutoDetectSourceLanguageConfig = AutoDetectSourceLanguageConfig.FromLanguages(speechConfiguration.getTranscriptionLanguages());

                            break;
                        }
                    // Built from an endpoint Uri plus key instead of a region. new Uri throws if
                    // EndPoint is null or not an absolute URI, so this mode requires an endpoint
                    // in the configuration.
                    case LID.LID_CONTINUOUS:
                        {
                            UnityLog.LogInfo("TRANSCRIPTION LID_CONTINUOUS");

                            //set speech config
                            var uri = new Uri(EndPoint);
                            mSpeechServiceConfig = SpeechConfig.FromEndpoint(uri, SubscriptionKey);
                            // Asks the service to keep identifying the spoken language throughout
                            // the session instead of only at its start.
                            mSpeechServiceConfig.SetProperty(PropertyId.SpeechServiceConnection_LanguageIdMode, "Continuous");

                            //set auto detect source Language
                            mAutoDetectSourceLanguageConfig = AutoDetectSourceLanguageConfig.FromLanguages(speechConfiguration.getTranscriptionLanguages());

                            break;
                        }
                }
                // Placed after the switch so it applies to every transcription branch. It requests
                // the detailed result form from the service rather than the simple one.
                mSpeechServiceConfig.OutputFormat = OutputFormat.Detailed;
            }
            else if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSLATION)
            {
                //translation
                switch (lidMode)
                {
                    // Source language is fixed and each entry of the target list is added as a
                    // translation target. Every recognized utterance then yields one translation
                    // per target.
                    case LID.LID_DISABLE:
                        {
                            UnityLog.LogInfo("TRANSLATION LID_DISABLE");

                            //set translation config
                            mSpeechTranslationConfig = SpeechTranslationConfig.FromSubscription(SubscriptionKey, ServiceRegion);
                            mSpeechTranslationConfig.SpeechRecognitionLanguage = speechConfiguration.getTranslationSourceLanguage();

                            //set translation target language
                            foreach (var lang in speechConfiguration.getTranslationTargetLanguages())
                            {
                                mSpeechTranslationConfig.AddTargetLanguage(lang);
                            }
                            // A null or empty value leaves the SDK's default segmentation silence
                            // timeout in place.
                            if (!string.IsNullOrEmpty(silenceTimeoutMs))
                            {
                                UnityLog.LogInfo("init set Speech_SegmentationSilenceTimeoutMs to " + silenceTimeoutMs + " ms");
                                mSpeechTranslationConfig.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, silenceTimeoutMs);
                            }
                            break;
                        }
                    // Same target setup as above, but no fixed source language. The candidates for
                    // detection at the start of recognition go into the auto-detect config
                    // instead.
                    case LID.LID_AT_START:
                        {
                            //set translation config
                            mSpeechTranslationConfig = SpeechTranslationConfig.FromSubscription(SubscriptionKey, ServiceRegion);
                            //set translation target language
                            foreach (var lang in speechConfiguration.getTranslationTargetLanguages())
                            {
                                mSpeechTranslationConfig.AddTargetLanguage(lang);
                            }
                            //set source language
                            mAutoDetectSourceLanguageConfig = AutoDetectSourceLanguageConfig.FromLanguages(speechConfiguration.getTranslationSourceLanguages());

                            if (!string.IsNullOrEmpty(silenceTimeoutMs))
                            {
                                UnityLog.LogInfo("init set Speech_SegmentationSilenceTimeoutMs to " + silenceTimeoutMs + " ms");
                                mSpeechTranslationConfig.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, silenceTimeoutMs);
                            }
                            break;
                        }
                    case LID.LID_CONTINUOUS:
                        {
                            UnityLog.LogInfo("TRANSLATION LID_CONTINUOUS");

                            //set translation config
                            var uri = new Uri(EndPoint);
                            // Without a subscription key the config is built from the endpoint
                            // alone and authenticated with the token. refreshToken can later
                            // replace that token on the running recognizer.
                            if (string.IsNullOrEmpty(SubscriptionKey))
                            {
                                mSpeechTranslationConfig = SpeechTranslationConfig.FromEndpoint(uri);
                                mSpeechTranslationConfig.AuthorizationToken = AuthorizationToken;
                            }
                            else
                            {
                                mSpeechTranslationConfig = SpeechTranslationConfig.FromEndpoint(uri, SubscriptionKey);
                            }

                            //set translation target language
                            foreach (var lang in speechConfiguration.getTranslationTargetLanguages())
                            {
                                mSpeechTranslationConfig.AddTargetLanguage(lang);
                            }

                            // Same continuous identification property as in continuous
                            // transcription, here set on the translation config.
                            mSpeechTranslationConfig.SetProperty(PropertyId.SpeechServiceConnection_LanguageIdMode, "Continuous");

                            //set source language
                            mAutoDetectSourceLanguageConfig = AutoDetectSourceLanguageConfig.FromLanguages(speechConfiguration.getTranslationSourceLanguages());

                            if (!string.IsNullOrEmpty(silenceTimeoutMs))
                            {
                                UnityLog.LogInfo("init set Speech_SegmentationSilenceTimeoutMs to " + silenceTimeoutMs + " ms");
                                mSpeechTranslationConfig.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, silenceTimeoutMs);
                            }
                            break;
                        }
                }
            }
            else if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.SYNTHESIS)
            {
                //tts
                //set speech config
                mSpeechServiceConfig = SpeechConfig.FromSubscription(SubscriptionKey, ServiceRegion);
                UnityLog.LogInfo("SYNTHESIS SpeechSynthesisVoiceName " + speechConfiguration.getSynthesisVoiceName());
                mSpeechServiceConfig.SpeechSynthesisVoiceName = speechConfiguration.getSynthesisVoiceName();
            }

            // Stored for every mode, but only startTranscription and startTranslation apply it,
            // each to its own new recognizer.
            mPhraseList = speechConfiguration.getPhraseList();

            // Kept last, after every branch has run, so that start, stop and makeSpeechAsync work
            // from the same configuration that built the config objects.
            mUserSpeechConfiguration = speechConfiguration;
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Deinitialization of service.
        /// </summary>
        /// <see cref="SpeechEngine.deInit()"/>
        public override void deInit()
        {
            UnityLog.LogInfo("AzureCognitiveEngine: deInit.");

            // Only the three config references are cleared here. Recognizers, the synthesizer, the
            // connection and the streams are released by the stop methods.
            if (mAutoDetectSourceLanguageConfig != null)
            {
                mAutoDetectSourceLanguageConfig = null;
            }

            if (mSpeechServiceConfig != null)
            {
                mSpeechServiceConfig = null;
            }

            if (mSpeechTranslationConfig != null)
            {
                mSpeechTranslationConfig = null;
            }
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Start to recognize or translate speed or process Text-to-Spseech (TTS).
        /// </summary>
        /// <see cref="SpeechEngine.start()"/>
        public override void start()
        {
            // Dispatches on the mode stored by init, not on any argument. A mode outside the three
            // handled ones only logs a warning.
            UnityLog.LogInfo("Start " + mUserSpeechConfiguration.getSpeechMode().ToString());
            if (mUserSpeechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSCRIPTION)
                startTranscription();
            else if (mUserSpeechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSLATION)
                startTranslation();
            else if (mUserSpeechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.SYNTHESIS)
                startSynthesis();
            else
                UnityLog.LogWarning("Unsupported mode : " + mUserSpeechConfiguration.getSpeechMode().ToString());

        }

        /// <summary>
        /// This function would start transcription (Speech-to-Text) process.
        /// </summary>
        private async void startTranscription()
        {
            // When initAudioStream has set up a push or pull stream, the recognizer reads from
            // mAudioConfig. Otherwise the SDK's constructor without an audio config uses the
            // default microphone.
            if (mIsStreaming)
            {
                // With LID_DISABLE the config already carries a fixed recognition language. The
                // other two modes must pass the auto-detect config so the service knows the
                // candidate languages.
                if (lidMode == LID.LID_DISABLE)
                {
                    mSpeechRecognizer = new SpeechRecognizer(mSpeechServiceConfig, mAudioConfig);
                }
                else
                {
                    mSpeechRecognizer = new SpeechRecognizer(mSpeechServiceConfig, mAutoDetectSourceLanguageConfig, mAudioConfig);
                }
            }
            else
            {

                if (lidMode == LID.LID_DISABLE)
                {
                    mSpeechRecognizer = new SpeechRecognizer(mSpeechServiceConfig);
                }
                else
                {
                    mSpeechRecognizer = new SpeechRecognizer(mSpeechServiceConfig, mAutoDetectSourceLanguageConfig);
                }
            }
            // The phrase grammar is tied to this particular recognizer. Because each start creates
            // a new recognizer, every phrase is added again on each start.
            if (mPhraseList != null && mPhraseList.Count > 0)
            {
                var grammar = PhraseListGrammar.FromRecognizer(mSpeechRecognizer);
                foreach (string phrase in mPhraseList)
                {
                    UnityLog.LogDebug("mPhraseList add " + phrase);
                    grammar.AddPhrase(phrase);
                }
            }

            // Seven handlers are attached before recognition starts. stopTranscription detaches
            // exactly these seven before disposing.
            mSpeechRecognizer.Recognizing += RecognizingTranscriptionHandler;
            mSpeechRecognizer.Recognized += RecognizedTranscriptionHandler;
            mSpeechRecognizer.SpeechStartDetected += SpeechStartDetectedHandler;
            mSpeechRecognizer.SpeechEndDetected += SpeechEndDetectedHandler;
            mSpeechRecognizer.Canceled += CanceledTranscriptionHandler;
            mSpeechRecognizer.SessionStarted += SessionStartedHandler;
            mSpeechRecognizer.SessionStopped += SessionStoppedHandler;

            if (mSpeechRecognizer != null)
            {
                UnityLog.LogDebug("Starting Speech Recognizer.");
                // Because the method is async void, start() returns before recognition is running.
                // ConfigureAwait(false) means the log line after the await need not run on the
                // calling thread.
                await mSpeechRecognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);
                UnityLog.LogInfo("Speech Recognizer is now running.");
            }
        }

        /// <summary>
        /// This function would start translation process.
        /// </summary>
        private async void startTranslation()
        {
            UnityLog.LogWarning("startTranslation");
            // Chooses stream or microphone input and plain or auto-detect config exactly as
            // startTranscription does, but builds a TranslationRecognizer.
            if (mIsStreaming)
            {
                if (lidMode == LID.LID_DISABLE)
                {
                    mTranslationRecognizer = new TranslationRecognizer(mSpeechTranslationConfig, mAudioConfig);
                }
                else
                {
                    mTranslationRecognizer = new TranslationRecognizer(mSpeechTranslationConfig, mAutoDetectSourceLanguageConfig, mAudioConfig);
                }
            }
            else
            {
                if (lidMode == LID.LID_DISABLE)
                {
                    mTranslationRecognizer = new TranslationRecognizer(mSpeechTranslationConfig);
                }
                else
                {
                    mTranslationRecognizer = new TranslationRecognizer(mSpeechTranslationConfig, mAutoDetectSourceLanguageConfig);
                }
            }
            if (mPhraseList != null && mPhraseList.Count > 0)
            {
                var grammar = PhraseListGrammar.FromRecognizer(mTranslationRecognizer);
                foreach (string phrase in mPhraseList)
                {
                    UnityLog.LogDebug("mPhraseList add " + phrase);
                    grammar.AddPhrase(phrase);
                }
            }

            if (mTranslationRecognizer != null)
            {
                // Only five handlers are attached for translation; speech start and end detection
                // are not wired. stopTranslation detaches the same five.
                mTranslationRecognizer.Recognizing += RecognizingTranslationHandler;
                mTranslationRecognizer.Recognized += RecognizedTranslationHandler;
                mTranslationRecognizer.Canceled += CanceledTranslationHandler;
                mTranslationRecognizer.SessionStarted += SessionStartedHandler;
                mTranslationRecognizer.SessionStopped += SessionStoppedHandler;

                await mTranslationRecognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);
            }

        }

        /// <summary>
        /// This function would start text-to-spseech process.
        /// </summary>
        private void startSynthesis()
        {
            // Raw PCM at 16 kHz, 16-bit, mono carries no header. The bytes later handed to
            // onSynthesisResult are bare samples at 32,000 bytes per second (16,000 samples × 2
            // bytes).
            mSpeechServiceConfig.SetSpeechSynthesisOutputFormat(SpeechSynthesisOutputFormat.Raw16Khz16BitMonoPcm);
            // A null audio config keeps the synthesizer from playing to an output device. The
            // audio is read back instead in makeSpeechAsync.
            mSpeechSynthesizer = new SpeechSynthesizer(mSpeechServiceConfig, null);

            // Create event handlers for speech synthesis events.
            mSpeechSynthesizer.SynthesisStarted += (s, e) =>
            {
                UnityLog.LogInfo($"Synthesis session started");
            };

            mSpeechSynthesizer.SynthesisCompleted += (s, e) =>
            {
                // Completion logs the service's first-byte and finish latencies and then notifies
                // mEventHandler that the utterance is done.
                UnityLog.LogInfo($"first byte latency: {e.Result.Properties.GetProperty(PropertyId.SpeechServiceResponse_SynthesisFirstByteLatencyMs)} ms");
                UnityLog.LogInfo($"finish latency: {e.Result.Properties.GetProperty(PropertyId.SpeechServiceResponse_SynthesisFinishLatencyMs)} ms");
                mEventHandler.onSynthesisCompleted();
            };

            mSpeechSynthesizer.SynthesisCanceled += (s, e) =>
            {
                UnityLog.LogWarning($"Synthesis session canceled");
                // A cancelled synthesis is only logged; mEventHandler is not told about it here.
                var cancellation = SpeechSynthesisCancellationDetails.FromResult(e.Result);
                string errorDetail = cancellation.ToString();
                UnityLog.LogWarning($"Error synthesizing. Result ID: {e.Result.ResultId}. Error detail: \n" + errorDetail + "\nDid you update the subscription info?");
            };

            // The connection is taken from the synthesizer and opened ahead of the first
            // makeSpeechAsync call. stopSynthesis closes and disposes it.
            mConnection = Connection.FromSpeechSynthesizer(mSpeechSynthesizer);
            mConnection.Open(true);

            mConnection.Connected += (s, e) =>
            {
                UnityLog.LogInfo($"Synthesis Connection established.");
            };

            mConnection.Disconnected += (s, e) =>
            {
                UnityLog.LogInfo($"Synthesis Disconnected.");
            };
        }

        /// <summary>
        /// This function may invoke by parent class or othrer class.
        /// Process Text-to-Spseech (TTS), which aim to transform text to speech.
        /// </summary>
        /// <param name="text">Text which you want to synthesis.</param>
        public override void makeSpeechAsync(string text)
        {
            // Blocks on .Result until speaking has started, and requires that startSynthesis has
            // already created mSpeechSynthesizer. The method returns only after all audio has been
            // read below.
            using var result = mSpeechSynthesizer.StartSpeakingTextAsync(text).Result;
            // Reads the audio of this result as it is produced, so reading can begin before
            // synthesis has finished.
            using var stream = AudioDataStream.FromResult(result);
            using (var memoryStream = new MemoryStream())
            {
                // 16,000 bytes holds half a second of the 16 kHz, 16-bit mono output per read.
                byte[] buffer = new byte[16000];

                while (true)
                {
                    // ReadData returns how many bytes it copied into buffer as an unsigned count.
                    // A count of 0 means the stream is finished and ends the loop.
                    var readSize = stream.ReadData(buffer);
                    UnityLog.LogDebug(string.Format("makeSpeechAsync {0} bytes received. convert {1}", readSize, Convert.ToInt32(readSize)));
                    if (readSize == 0)
                    {
                        break;
                    }
                    // Only the first readSize bytes of this read are appended.
                    memoryStream.Write(buffer, 0, Convert.ToInt32(readSize));
                }
                // The whole utterance is delivered once, as a single array. For example, 3 seconds
                // of speech gives 3 × 32,000 = 96,000 bytes. If no handler is set, the audio is
                // discarded.
                mEventHandler?.onSynthesisResult(memoryStream.ToArray());
            }

            UnityLog.LogInfo("makeSpeechAsync bytes done.");
        }

        /// <summary>
        /// This function would check whether the text was synthesized successfully.
        /// </summary>
        /// <param name="result">Result of the synthesis.</param>
        private void checkSynthesisResult(SpeechSynthesisResult result)
        {
            UnityLog.LogInfo("checkSynthesisResult");
            // Maps the result reason to log output only: success, cancellation with its details,
            // or any other reason by name.
            if (result.Reason == ResultReason.SynthesizingAudioCompleted)
            {
                UnityLog.LogInfo("Synthesis succeeded");
            }
            else if (result.Reason == ResultReason.Canceled)
            {
                var cancellation = SpeechSynthesisCancellationDetails.FromResult(result);
                string errorDetail = cancellation.ToString();
                UnityLog.LogInfo("Error synthesizing. Error detail: \n" + errorDetail + "\nDid you update the subscription info?");
            }
            else
            {
                UnityLog.LogInfo(result.Reason.ToString());
            }
        }

        public override void startOneshot()
        {
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Tell service to stop process.
        /// </summary>
        /// <see cref="SpeechEngine.stop()"/>
        public override void stop()
        {
            // The mode comes from the stored configuration, as in start. There is no else branch,
            // so an unhandled mode makes stop do nothing.
            SpeechConfiguration.SpeechMode mode = mUserSpeechConfiguration.getSpeechMode();
            UnityLog.LogInfo("Stop " + mode.ToString());
            if (mode == SpeechConfiguration.SpeechMode.TRANSCRIPTION)
                stopTranscription();
            else if (mode == SpeechConfiguration.SpeechMode.TRANSLATION)
                stopTranslation();
            else if (mode == SpeechConfiguration.SpeechMode.SYNTHESIS)
                stopSynthesis();
        }

        /// <summary>
        /// This function would stop text-to-spseech (TTS) process and close connection.
        /// </summary>
        private async void stopSynthesis()
        {
            // As an async void method, this makes stop() return before the synthesizer is
            // disposed. An exception from the awaited stop cannot be caught by the caller.
            UnityLog.LogInfo("stopSynthesis");
            if (mSpeechSynthesizer != null)
            {
                // The synthesizer is disposed only after the stop has finished, and after its
                // connection. mConnection is assumed to exist, since startSynthesis() always
                // creates both.
                await mSpeechSynthesizer.StopSpeakingAsync().ConfigureAwait(false);
                mConnection.Close();
                mConnection.Dispose();
                mSpeechSynthesizer.Dispose();
                mSpeechSynthesizer = null;
            }
        }

        /// <summary>
        /// This function would stop translation process and close connection.
        /// </summary>
        private async void stopTranslation()
        {
            UnityLog.LogInfo("stopTranslation");
            // Taken into a local so the await and the detaching below all act on the recognizer
            // that was running. The field is cleared, so refreshToken() never reaches the
            // recognizer disposed below.
            TranslationRecognizer tmpRecognizer = mTranslationRecognizer;
            mTranslationRecognizer = null;
            if (tmpRecognizer != null)
            {
                // Handlers stay attached until the stop has completed, so final Recognized or
                // SessionStopped events raised during the stop can still reach them.
                await tmpRecognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                tmpRecognizer.Recognizing -= RecognizingTranslationHandler;
                tmpRecognizer.Recognized -= RecognizedTranslationHandler;
                tmpRecognizer.Canceled -= CanceledTranslationHandler;
                tmpRecognizer.SessionStarted -= SessionStartedHandler;
                tmpRecognizer.SessionStopped -= SessionStoppedHandler;
                tmpRecognizer.Dispose();
            }
        }

        /// <summary>
        /// This function would stop transcription process and close connection.
        /// </summary>
        private async void stopTranscription()
        {
            UnityLog.LogInfo("stopTranscription");
            // Same pattern as stopTranslation: capture and clear, stop, detach, then dispose.
            SpeechRecognizer tmpRecognizer = mSpeechRecognizer;
            mSpeechRecognizer = null;
            if (tmpRecognizer != null)
            {
                // Detaching happens only after the await, for the same reason as in
                // stopTranslation: events raised while stopping are still handled.
                await tmpRecognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
                tmpRecognizer.Recognizing -= RecognizingTranscriptionHandler;
                tmpRecognizer.Recognized -= RecognizedTranscriptionHandler;
                tmpRecognizer.SpeechStartDetected -= SpeechStartDetectedHandler;
                tmpRecognizer.SpeechEndDetected -= SpeechEndDetectedHandler;
                tmpRecognizer.Canceled -= CanceledTranscriptionHandler;
                tmpRecognizer.SessionStarted -= SessionStartedHandler;
                tmpRecognizer.SessionStopped -= SessionStoppedHandler;
                tmpRecognizer.Dispose();
            }
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Setup streming service before start function to initialize some setting.
        /// </summary>
        /// <param name="speechConfiguration"> All the configuration needed by Microsoft Azure Speech Service.</param>
        /// <see cref="SpeechEngine.initAudioStream(SpeechConfiguration)"/>
        public override void initAudioStream(SpeechConfiguration speechConfiguration)
        {
            UnityLog.LogDebug("initAudioStream");
            string customSource = speechConfiguration.getMicrophoneSource();
            // The comparison is exact and case-sensitive. Only "pushStream" selects a push stream;
            // any other value, null included, falls through to the pull-stream check.
            if (string.Equals(customSource, "pushStream"))
            {
                UnityLog.LogInfo("initAudioStream microphone source " + speechConfiguration.getMicrophoneSource());
                mAudioInputStream = AudioInputStream.CreatePushStream();
                mAudioConfig = AudioConfig.FromStreamInput(mAudioInputStream);
                mIsStreaming = true;
            }
            else
            {
                UnityLog.LogInfo("initAudioStream microphone source " + speechConfiguration.getMicrophoneSource());
                // A pull stream is made only when the configuration supplies a callback object.
                // With none, mIsStreaming keeps its previous value, and without an earlier stream
                // start uses the default microphone.
                if (speechConfiguration.getCaptionPullAudioStream() != null)
                {
                    mAudioPullInputStream = AudioInputStream.CreatePullStream(speechConfiguration.getCaptionPullAudioStream());
                    mAudioConfig = AudioConfig.FromStreamInput(mAudioPullInputStream);
                    mIsStreaming = true;
                }
            }
            
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Write audio buffer into the push stream.
        /// </summary>
        /// <param name="data">Audio buffer which can get from SpeechManager.</param>
        /// <see cref="SpeechEngine.writeStreamBuffer(byte[])"/>
        public override void writeStreamBuffer(byte[] data)
        {
            // Appends raw bytes in the order they are written, and needs the push stream created
            // by initAudioStream. CreatePushStream was called without a format, so the SDK's
            // default format of 16 kHz, 16-bit mono PCM applies.
            mAudioInputStream.Write(data);
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Close the push stream when audio has finished.
        /// </summary>
        /// <see cref="SpeechEngine.closeStreamBuffer()"/>
        public override void closeStreamBuffer()
        {
            // Marks the end of the pushed audio. For a translation recognizer this can arrive as a
            // Canceled event with reason EndOfStream, which CanceledTranslationHandler forwards to
            // onError.
            mAudioInputStream.Close();
        }

        /// <summary>
        /// This function would be invoked by parent class SpeechEngine.<br/>
        /// Reset service and replace by new token last 10 minutes.
        /// </summary>
        /// <param name="speechConfiguration"> All the configuration needed by Microsoft Azure Speech Service.</param>
        /// <see cref="SpeechEngine.refreshToken(SpeechConfiguration)"/>
        public override void refreshToken(SpeechConfiguration speechConfiguration)
        {
            // The token goes to the live object for the mode named in the argument, not the stored
            // mode. If that object is null, because it was never started or was already stopped,
            // the call changes nothing.
            if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSCRIPTION)
            {
                if (mSpeechRecognizer != null)
                {
                    mSpeechRecognizer.AuthorizationToken = speechConfiguration.getAzureToken();
                }
            }
            else if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.TRANSLATION)
            {
                if (mTranslationRecognizer != null)
                {
                    mTranslationRecognizer.AuthorizationToken = speechConfiguration.getAzureToken();
                }
            }
            else if (speechConfiguration.getSpeechMode() == SpeechConfiguration.SpeechMode.SYNTHESIS)
            {
                if (mSpeechSynthesizer != null)
                {
                    mSpeechSynthesizer.AuthorizationToken = speechConfiguration.getAzureToken();
                }
            }
        }
        #endregion

        /*************** RecognitionResult and TranslationRecognitionEventArgs ***************/
        #region RecognitionResult and TranslationRecognitionEventArgs
        private Dictionary<string, string> collectRecoginitionResult(TranslationRecognitionEventArgs e)
        {
            // Always produces the same five keys. Duration uses TimeSpan formatting, for example
            // "00:00:01.5000000". Offset is in 100-nanosecond ticks, so 15000000 means 1.5 seconds
            // into the audio.
            return new Dictionary<string, string>
            {
                { "ResultId", e.Result.ResultId.ToString() },
                { "Reason", e.Result.Reason.ToString() },
                { "Text", e.Result.Text.ToString() },
                { "Duration", e.Result.Duration.ToString() },
                { "Offset", e.Result.OffsetInTicks.ToString() },
            };
        }
        #endregion

        /*************** Callback Handler ***************/
        #region Callback Handler
        private void RecognizingTranslationHandler(object s, TranslationRecognitionEventArgs e)
        {
            // The detected source language is read from the result's properties. It becomes a key
            // in the translations map below.
            string fromLanguage = e.Result.Properties.GetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult);
            Dictionary<string, string> detectedData = collectRecoginitionResult(e);
            UnityLog.LogDebug($"AzureCognitiveEngine: RECOGNIZING in '{fromLanguage}': Text=" + e.Result.Text);

            // Builds one map from each target language to its partial translation, plus the source
            // language mapped to the recognized text. For example, targets "de" and "fr" with
            // source "en-US" give three entries, with "en-US" holding the original text.
            if (!string.IsNullOrEmpty(e.Result.Text))
            {
                var translations = new Dictionary<string, string>();
                foreach (var element in e.Result.Translations)
                {
                    UnityLog.LogDebug($"AzureCognitiveEngine: TRANSLATING into '{element.Key}': " + element.Value);
                    translations.Add(element.Key, element.Value);
                }
                translations.Add(fromLanguage, e.Result.Text);

                mEventHandler?.onTranslatePartial(detectedData, translations);
            }
            else
            {
                // With empty text the listener is still called, with an empty translations map, so
                // it sees that partial event too.
                var translations = new Dictionary<string, string>();
                UnityLog.LogInfo($"AzureCognitiveEngine: TRANSLATING into empty");
                mEventHandler?.onTranslatePartial(detectedData, translations);
            }
        }

        private void RecognizedTranslationHandler(object s, TranslationRecognitionEventArgs e)
        {

            string fromLanguage = e.Result.Properties.GetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult);
            Dictionary<string, string> detectedData = collectRecoginitionResult(e);
            // Only TranslatedSpeech results reach onTranslate. RecognizedSpeech (text but no
            // translations) and NoMatch are only logged.
            if (e.Result.Reason == ResultReason.TranslatedSpeech)
            {
                UnityLog.LogDebug($"AzureCognitiveEngine: RECOGNIZED in '{fromLanguage}': Text=" + e.Result.Text);

                if (!string.IsNullOrEmpty(e.Result.Text))
                {
                    var translations = new Dictionary<string, string>();
                    foreach (var element in e.Result.Translations)
                    {
                        UnityLog.LogDebug($"AzureCognitiveEngine: TRANSLATED into '{element.Key}': {element.Value}");
                        translations.Add(element.Key, element.Value);
                    }
                    translations.Add(fromLanguage, e.Result.Text);

                    mEventHandler?.onTranslate(detectedData, translations);
                }
                else
                {
                    UnityLog.LogInfo($"AzureCognitiveEngine: TRANSLATED into empty");
                    var translations = new Dictionary<string, string>();
                    mEventHandler?.onTranslate(detectedData, translations);
                }
            }
            else if (e.Result.Reason == ResultReason.RecognizedSpeech)
            {
                UnityLog.LogDebug($"AzureCognitiveEngine: RECOGNIZED in '{fromLanguage}': Text=" + e.Result.Text);
            }
            else if (e.Result.Reason == ResultReason.NoMatch)
            {
                UnityLog.LogInfo($"NOMATCH: Speech could not be recognized.");
            }
        }

        /// <summary>
        /// The try/catch keeps exceptions from JSON serialization or from the listener from
        /// escaping this event handler; they are only logged.
        /// </summary>
        private void CanceledTranslationHandler(object s, TranslationRecognitionCanceledEventArgs e)
        {
            try
            {
                UnityLog.LogWarning($"CANCELED: Reason={e.Reason}");

                // Error and EndOfStream are each serialized as an AzureErrorRSP JSON string and
                // sent to onError, EndOfStream with empty details. Any other cancellation reason
                // is only logged.
                if (e.Reason == CancellationReason.Error)
                {
                    UnityLog.LogWarning($"CANCELED: ErrorCode={e.ErrorCode}");
                    UnityLog.LogWarning("CANCELED: ErrorDetails=" + e.ErrorDetails);
                    string errorJson = JsonConvert.SerializeObject(new AzureErrorRSP()
                    {
                        Reason = e.Reason,
                        Code = e.ErrorCode,
                        ErrorDetails = e.ErrorDetails,
                    });
                    mEventHandler.onError(errorJson);
                }
                else if (e.Reason == CancellationReason.EndOfStream)
                {
                    string errorJson = JsonConvert.SerializeObject(new AzureErrorRSP()
                    {
                        Reason = e.Reason,
                        Code = e.ErrorCode,
                        ErrorDetails = "",
                    });
                    mEventHandler.onError(errorJson);
                }
            }
            catch (Exception ex)
            {
                UnityLog.LogError("CanceledTranslationHandler - exception: " + ex);
            }
        }

        /// <summary>
        /// The session start and stop handlers are shared by the transcription and translation
        /// recognizers and only log the session id.
        /// </summary>
        private void SessionStartedHandler(object s, SessionEventArgs e)
        {
            UnityLog.LogInfo($"Session started. ID={e.SessionId}.");
        }

        private void SessionStoppedHandler(object s, SessionEventArgs e)
        {
            UnityLog.LogInfo($"Session stopped. ID={e.SessionId}.");
        }

        /// <summary>
        /// Same five keys and formats as collectRecoginitionResult, taken from a transcription
        /// result instead of a translation result.
        /// </summary>
        private Dictionary<string, string> collectTranscriptionResult(SpeechRecognitionEventArgs e)
        {
            return new Dictionary<string, string>
            {
                { "ResultId", e.Result.ResultId.ToString() },
                { "Reason", e.Result.Reason.ToString() },
                { "Text", e.Result.Text.ToString() },
                { "Duration", e.Result.Duration.ToString() },
                { "Offset", e.Result.OffsetInTicks.ToString() },
            };
        }
        private void RecognizingTranscriptionHandler(object s, SpeechRecognitionEventArgs e)
        {
            // Recognizing events carry interim hypotheses that may change. Only those with reason
            // RecognizingSpeech are forwarded, as partial results.
            if (e.Result.Reason == ResultReason.RecognizingSpeech)
            {
                Dictionary<string, string> resultDict = collectTranscriptionResult(e);
                UnityLog.LogDebug(string.Format("Transcribing: Text={0}", e.Result.Text));
                mEventHandler.onTranscribePartial(resultDict);
            }
        }

        private void RecognizedTranscriptionHandler(object s, SpeechRecognitionEventArgs e)
        {
            // Final results are forwarded to onTranscribe. The detected language is only logged
            // and is not placed in resultDict.
            if (e.Result.Reason == ResultReason.RecognizedSpeech)
            {
                Dictionary<string, string> resultDict = collectTranscriptionResult(e);
                UnityLog.LogDebug($"Transcription: Text={e.Result.Text}");
                UnityLog.LogDebug($"Language detected : {AutoDetectSourceLanguageResult.FromResult(e.Result).Language}");
                mEventHandler.onTranscribe(resultDict);
            }
            else if (e.Result.Reason == ResultReason.NoMatch)
            {
                UnityLog.LogInfo($"NOMATCH: Speech could not be recognized.");
            }
        }

        /// <summary>
        /// Offset is in 100-nanosecond ticks from the start of the audio. Speech start and end
        /// detection are only logged.
        /// </summary>
        private void SpeechStartDetectedHandler(object s, RecognitionEventArgs e)
        {
            UnityLog.LogDebug($"SpeechStartDetected received: offset: {e.Offset}.");
        }

        private void SpeechEndDetectedHandler(object s, RecognitionEventArgs e)
        {
            UnityLog.LogDebug($"SpeechEndDetected received: offset: {e.Offset}.");
            UnityLog.LogDebug("Speech end detected.");
        }

        /// <summary>
        /// Unlike the translation handler, transcription cancellations are only logged, with code
        /// and details for errors, and mEventHandler is not notified.
        /// </summary>
        private void CanceledTranscriptionHandler(object s, SpeechRecognitionCanceledEventArgs e)
        {
            UnityLog.LogWarning($"CANCELED: Reason={e.Reason}");
            if (e.Reason == CancellationReason.Error)
            {
                UnityLog.LogWarning($"CANCELED: ErrorCode={e.ErrorCode}");
                UnityLog.LogWarning("CANCELED: ErrorDetails=" + e.ErrorDetails);
                UnityLog.LogWarning("CANCELED: Did you update the subscription info?");
            }
        }
        #endregion
    }
}
