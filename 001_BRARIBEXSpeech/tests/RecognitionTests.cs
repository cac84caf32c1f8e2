/*
 * Drives StreamingRecognizer and SuperRecognizer through Azure transcription with push-stream,
 * default-microphone and pull-stream audio. It also checks that calls made in the wrong state only
 * write warnings, and which keys Properties accepts. Each recognition run follows one order: build
 * a configuration with RecognitionListener.Config, initialize, attach a RecognitionListener,
 * Start, feed audio, wait on the listener's Final event, then Stop and deInitialize. The listener
 * collects results from the recognizer's threads under a lock on itself, so the tests read its
 * lists only inside lock (listener), after the wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using Mode = BRARIBEX.Speech.SpeechConfiguration.SpeechMode;

namespace BRARIBEX.Speech.Tests
{
    /// <summary>Keeps what a recognizer's listener gets.</summary>
    internal class RecognitionListener : IEventHandler
    {
        /// <summary>
        /// These lists are filled from the recognizer's threads; the writers here and the test
        /// readers all lock the listener object itself.
        /// </summary>
        public readonly List<Dictionary<string, string>> Partials = new List<Dictionary<string, string>>();
        public readonly List<Dictionary<string, string>> Finals = new List<Dictionary<string, string>>();
        public readonly List<Dictionary<string, string>> Translations = new List<Dictionary<string, string>>();
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Set by the first final result, whether it comes from onTranscribe or onTranslate;
        /// nothing here resets it.
        /// </summary>
        public readonly ManualResetEventSlim Final = new ManualResetEventSlim();
        /// <summary>
        /// Set by onError; the translation tests wait on it because the end-of-stream report comes
        /// after the last result.
        /// </summary>
        public readonly ManualResetEventSlim Error = new ManualResetEventSlim();
        /// <summary>
        /// Counts every callback of any kind, so a test can check that a listener received nothing
        /// at all.
        /// </summary>
        public int Calls;

        void Add(List<Dictionary<string, string>> list, Dictionary<string, string> item)
        {
            lock (this) { list.Add(item); Calls++; }
        }

        public void onTranscribePartial(Dictionary<string, string> result) => Add(Partials, result);
        public void onTranscribe(Dictionary<string, string> result) { Add(Finals, result); Final.Set(); }
        /// <summary>
        /// Partial translations store the translation dictionary, not the recognition result, so in
        /// translation mode each partial carries the target-language key "es".
        /// </summary>
        public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s) => Add(Partials, s);
        /// <summary>
        /// Adds the translation before the final result and sets Final last, so a waiter that wakes
        /// on Final finds both lists filled.
        /// </summary>
        public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s) { Add(Translations, s); Add(Finals, result); Final.Set(); }
        public void onError(string s) { lock (this) { Errors.Add(s); Calls++; } Error.Set(); }
        public void onTranslate(string s) => Calls++;
        public void onTranslatePartial(string s) => Calls++;
        public void onSynthesisCompleted() => Calls++;
        public void onSynthesisResult(byte[] result) => Calls++;

        /// <summary>
        /// Builds an Azure configuration for a push stream that transcribes en-US and translates
        /// en-US to es; callers then change single settings such as the microphone source, the
        /// endpoint or the key.
        /// </summary>
        public static SpeechConfiguration Config(Mode mode, LID lid)
        {
            var config = new SpeechConfiguration();
            config.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
            config.setSpeechMode(mode);
            config.setAzureLidMode(lid);
            config.setMicrophoneSource("pushStream");
            config.setAzureSubscriptionKey("key");
            config.setAzureServiceRegion("region");
            config.setEndPoint("wss://localhost/speech/universal/v2");
            config.setTranscriptionLanguage("en-US");
            config.setTranscriptionLanguages(new[] { "en-US" });
            config.setTranslationSourceLanguage("en-US");
            config.setTranslationSourceLanguages(new[] { "en-US" });
            config.setTranslationTargetLanguages(new[] { "es" });
            return config;
        }
    }

    public class RecognitionTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Runs the recognizer on config until its first final result, which must have text.</summary>
        static void AssertFirstFinalHasText(SuperRecognizer recognizer, SpeechConfiguration config)
        {
            var listener = new RecognitionListener();
            // initialize must come before SetEventListener and Start; in the Uninitialized state
            // both only log a warning.
            recognizer.initialize(config);
            recognizer.SetEventListener(listener);
            recognizer.Start();

            Assert.True(listener.Final.Wait(Wait));
            recognizer.Stop();
            recognizer.deInitialize();
            lock (listener)
                Assert.NotEmpty(listener.Finals[0]["Text"].Trim());
        }

        [Fact]
        public void Transcription_from_a_push_stream_gives_partials_and_a_final_result_placed_in_the_audio()
        {
            // The 0.5 s lead-in fixes where the speech should start, which the Offset check below
            // relies on.
            var audio = Concat(TestAudio.Silence(0.5), TestAudio.Speak("please open the window in the kitchen"), TestAudio.Silence(1.5));
            var listener = new RecognitionListener();
            var recognizer = new StreamingRecognizer();
            recognizer.initialize(RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE));
            recognizer.SetEventListener(listener);
            recognizer.Start();

            recognizer.write(audio);

            // No close: the silence after the speech ends the utterance.
            Assert.True(listener.Final.Wait(Wait));
            recognizer.Stop();
            recognizer.deInitialize();
            lock (listener)
            {
                var final = listener.Finals[0];
                // A final transcription reports reason RecognizedSpeech and each partial
                // RecognizingSpeech; all values come as strings in the result dictionary.
                Assert.Equal("RecognizedSpeech", final["Reason"]);
                Assert.NotEmpty(final["ResultId"]);
                Assert.NotEmpty(final["Text"].Trim());
                Assert.NotEmpty(listener.Partials);
                Assert.All(listener.Partials, p => Assert.Equal("RecognizingSpeech", p["Reason"]));
                // Offset arrives as a count of 100 ns ticks and Duration as a TimeSpan string, so
                // both are brought to ticks.
                long offset = long.Parse(final["Offset"]);
                long duration = TimeSpan.Parse(final["Duration"]).Ticks;
                // 4,000,000 to 10,000,000 ticks is 0.4 to 1.0 s, which brackets the 0.5 s of
                // leading silence.
                Assert.InRange(offset, 4_000_000L, 10_000_000L);
                // The upper bound is the clip's length in ticks less the offset: bytes / 2 gives
                // 16-bit samples, and 625 ticks is one sample at 16 kHz, so a 96,000-byte clip
                // gives 30,000,000 ticks. The lower bound requires at least 0.5 s of speech.
                Assert.InRange(duration, 5_000_000L, audio.Length / 2 * 625L - offset);
            }
        }

        [Fact]
        public void SuperRecognizer_without_a_push_stream_recognizes_the_default_microphone()
        {
            // SPEECH_MIC_WAV names this WAV of 0.3 s silence and the phrase while the recognizer
            // uses the default microphone source.
            var wav = Path.GetTempFileName();
            TestAudio.SaveWav(wav, Concat(TestAudio.Silence(0.3), TestAudio.Speak("good morning everybody")));
            Environment.SetEnvironmentVariable("SPEECH_MIC_WAV", wav);
            try
            {
                var config = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE);
                config.setMicrophoneSource("default");
                AssertFirstFinalHasText(new SuperRecognizer(), config);
            }
            finally
            {
                // Clears the variable and removes the file even when the assertion fails, so later
                // tests in the process do not see them.
                Environment.SetEnvironmentVariable("SPEECH_MIC_WAV", null);
                File.Delete(wav);
            }
        }

        /// <summary>Console.Error, where UnityEngine.Debug writes, copied into a buffer.</summary>
        class LogTee : TextWriter
        {
            /// <summary>
            /// Read when the tee is built, before Console.SetError installs it, so Inner is the
            /// previous error writer; read afterwards, it would be the tee itself.
            /// </summary>
            public readonly TextWriter Inner = Console.Error;
            readonly StringBuilder text = new StringBuilder();
            public override Encoding Encoding => Inner.Encoding;
            /// <summary>
            /// The base TextWriter routes its other Write overloads down to Write(char), so
            /// overriding it and WriteLine(string) copies all text; the lock guards the buffer
            /// against writes from other threads.
            /// </summary>
            public override void Write(char value) { lock (text) text.Append(value); Inner.Write(value); }
            public override void WriteLine(string value) { lock (text) text.AppendLine(value); Inner.WriteLine(value); }
            public string Text { get { lock (text) return text.ToString(); } }
        }

        [Fact]
        public void Calls_in_the_wrong_state_only_warn()
        {
            var log = new LogTee();
            Console.SetError(log);
            var listener = new RecognitionListener();
            var recognizer = new StreamingRecognizer();
            var config = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE);

            // Start, Stop, StartOneshot, SetEventListener and deInitialize before any initialize
            // each warn with state Uninitialized.
            recognizer.Start();
            recognizer.Stop();
            recognizer.StartOneshot();
            recognizer.SetEventListener(listener);
            recognizer.deInitialize();
            recognizer.initialize(config);
            // After a successful initialize, Stop warns with state Initialized, and a second
            // initialize warns from StreamingRecognizer itself.
            recognizer.Stop();
            recognizer.initialize(config);
            recognizer.SetEventListener(listener);
            recognizer.Start();
            // Once started, a second Start, StartOneshot and a new listener each warn with state
            // Started.
            recognizer.Start();
            recognizer.StartOneshot();
            recognizer.SetEventListener(new RecognitionListener());
            recognizer.Stop();
            recognizer.deInitialize();
            // This write after deInitialize is checked only through the listener's call count
            // below.
            recognizer.write(new byte[320]);
            Console.SetError(log.Inner);

            var text = log.Text;
            // Each expected text gets the prefix "Warning: STT:" and, except the initialize
            // warning, "SuperRecognizer "; e.g. "Start failed (state:Uninitialized)" is looked for
            // as "Warning: STT:SuperRecognizer Start failed (state:Uninitialized)".
            foreach (var warning in new[] {
                "Start failed (state:Uninitialized)", "Stop failed (state:Uninitialized)", "StartOneshot failed (state:Uninitialized)",
                "Setting event listener failed (Uninitialized)", "deInitialize failed (state:Uninitialized)", "Stop failed (state:Initialized)",
                "StreamingRecognizer initialize failed (state:Initialized)", "Start failed (state:Started)", "StartOneshot failed (state:Started)",
                "Setting event listener failed (Started)" })
                Assert.Contains("Warning: STT:" + (warning.StartsWith("Streaming") ? "" : "SuperRecognizer ") + warning, text);
            // No callback reached the listener: neither the brief start nor the 320 zero bytes
            // produced a result or an error.
            Assert.Equal(0, listener.Calls);
        }

        /// <summary>An app's audio source, read in pieces of at most the size asked for.</summary>
        class PcmSource : CaptionPullAudioStream
        {
            readonly byte[] pcm;
            int position;
            public PcmSource(byte[] pcm) { this.pcm = pcm; }
            public int Read(byte[] dataBuffer, uint size)
            {
                // Copies at most size bytes and returns 0 once everything is read; e.g. 5,000
                // bytes read with size 3,200 come as 3,200, then 1,800, then 0.
                int n = Math.Min((int)size, pcm.Length - position);
                Array.Copy(pcm, position, dataBuffer, 0, n);
                position += n;
                return n;
            }
            public void Close() { }
        }

        [Fact]
        public void Speech_read_through_a_CaptionPullAudioStream_on_the_configuration_is_transcribed()
        {
            var config = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE);
            config.setMicrophoneSource("pullStream");
            // The app's source is wrapped in SDKPullAudioStream and set with microphone source
            // pullStream; one second of trailing silence ends the utterance.
            config.setCaptionPullAudioStream(new SDKPullAudioStream(new PcmSource(Concat(TestAudio.Speak("turn on the lights please"), TestAudio.Silence(1)))));
            // Held as a SuperRecognizer: initialize still sets up the stream.
            AssertFirstFinalHasText(new StreamingRecognizer(), config);
        }

        [Fact]
        public void Properties_keep_only_their_own_keys()
        {
            // A new Properties starts with defaults such as microphoneSource "default" and CloudSS
            // "enable".
            var properties = new Properties();
            Assert.Equal("default", properties.getProperty("microphoneSource"));
            Assert.True(properties.checkProperty("CloudSS", "enable"));

            properties.setProperty("CloudSS", "disable");
            // An unknown key and a null key are not stored, so both read back as null.
            properties.setProperty("unknown", "x");
            properties.setProperty(null, "x");

            Assert.True(properties.checkProperty("CloudSS", "disable"));
            Assert.Null(properties.getProperty("unknown"));
            Assert.Null(properties.getProperty(null));
            // An unknown key checks as equal to null.
            Assert.True(properties.checkProperty("unknown", null));
        }
    }
}
