using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using Mode = BRARIBEX.Speech.SpeechConfiguration.SpeechMode;
using Provider = BRARIBEX.Speech.SpeechConfiguration.SpeechProvider;

namespace BRARIBEX.Speech.Tests
{
    /// <summary>Keeps what a recognizer's listener gets.</summary>
    internal class RecognitionListener : IEventHandler
    {
        public readonly List<Dictionary<string, string>> Partials = new List<Dictionary<string, string>>();
        public readonly List<Dictionary<string, string>> Finals = new List<Dictionary<string, string>>();
        public readonly List<Dictionary<string, string>> Translations = new List<Dictionary<string, string>>();
        public readonly List<string> Errors = new List<string>();
        public readonly ManualResetEventSlim Final = new ManualResetEventSlim();
        public readonly ManualResetEventSlim Error = new ManualResetEventSlim();
        public int Calls;

        void Add(List<Dictionary<string, string>> list, Dictionary<string, string> item)
        {
            lock (this) { list.Add(item); Calls++; }
        }

        public void onTranscribePartial(Dictionary<string, string> result) => Add(Partials, result);
        public void onTranscribe(Dictionary<string, string> result) { Add(Finals, result); Final.Set(); }
        public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s) => Add(Partials, s);
        public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s) { Add(Translations, s); Add(Finals, result); Final.Set(); }
        public void onError(string s) { lock (this) { Errors.Add(s); Calls++; } Error.Set(); }
        public void onTranslate(string s) => Calls++;
        public void onTranslatePartial(string s) => Calls++;
        public void onSynthesisCompleted() => Calls++;
        public void onSynthesisResult(byte[] result) => Calls++;

        public static SpeechConfiguration Config(Mode mode, LID lid, Provider provider = Provider.MICROSOFT_AZURE)
        {
            var config = new SpeechConfiguration();
            config.setSpeechProvider(provider);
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

        [Fact]
        public void Transcription_from_a_push_stream_gives_partials_and_a_final_result_placed_in_the_audio()
        {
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
                Assert.Equal("RecognizedSpeech", final["Reason"]);
                Assert.NotEmpty(final["ResultId"]);
                Assert.NotEmpty(final["Text"].Trim());
                Assert.NotEmpty(listener.Partials);
                Assert.All(listener.Partials, p => Assert.Equal("RecognizingSpeech", p["Reason"]));
                long offset = long.Parse(final["Offset"]);
                long duration = TimeSpan.Parse(final["Duration"]).Ticks;
                Assert.InRange(offset, 4_000_000L, 10_000_000L);
                Assert.InRange(duration, 5_000_000L, audio.Length / 2 * 625L - offset);
            }
        }

        [Fact]
        public void SuperRecognizer_without_a_push_stream_recognizes_the_default_microphone()
        {
            var wav = Path.GetTempFileName();
            TestAudio.SaveWav(wav, Concat(TestAudio.Silence(0.3), TestAudio.Speak("good morning everybody")));
            Environment.SetEnvironmentVariable("SPEECH_MIC_WAV", wav);
            try
            {
                var listener = new RecognitionListener();
                var recognizer = new SuperRecognizer();
                var config = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE);
                config.setMicrophoneSource("default");
                recognizer.initialize(config);
                recognizer.SetEventListener(listener);
                recognizer.Start();

                Assert.True(listener.Final.Wait(Wait));
                recognizer.Stop();
                recognizer.deInitialize();
                lock (listener)
                    Assert.NotEmpty(listener.Finals[0]["Text"].Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("SPEECH_MIC_WAV", null);
                File.Delete(wav);
            }
        }

        /// <summary>Console.Error, where UnityEngine.Debug writes, copied into a buffer.</summary>
        class LogTee : TextWriter
        {
            public readonly TextWriter Inner = Console.Error;
            readonly StringBuilder text = new StringBuilder();
            public override Encoding Encoding => Inner.Encoding;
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

            recognizer.Start();
            recognizer.Stop();
            recognizer.StartOneshot();
            recognizer.SetEventListener(listener);
            recognizer.deInitialize();
            recognizer.initialize(config);
            recognizer.Stop();
            recognizer.initialize(config);
            recognizer.SetEventListener(listener);
            recognizer.Start();
            recognizer.Start();
            recognizer.StartOneshot();
            recognizer.SetEventListener(new RecognitionListener());
            recognizer.Stop();
            recognizer.deInitialize();
            recognizer.write(new byte[320]);
            Console.SetError(log.Inner);

            var text = log.Text;
            foreach (var warning in new[] {
                "Start failed (state:Uninitialized)", "Stop failed (state:Uninitialized)", "StartOneshot failed (state:Uninitialized)",
                "Setting event listener failed (Uninitialized)", "deInitialize failed (state:Uninitialized)", "Stop failed (state:Initialized)",
                "StreamingRecognizer initialize failed (state:Initialized)", "Start failed (state:Started)", "StartOneshot failed (state:Started)",
                "Setting event listener failed (Started)" })
                Assert.Contains("Warning: STT:" + (warning.StartsWith("Streaming") ? "" : "SuperRecognizer ") + warning, text);
            Assert.Equal(0, listener.Calls);
        }

        [Theory]
        [InlineData(Provider.GOOGLE_CLOUD)]
        [InlineData(Provider.OPENAI_WHISPER)]
        public void Google_and_Whisper_engines_take_every_call_and_give_nothing(Provider provider)
        {
            var listener = new RecognitionListener();
            var recognizer = new StreamingRecognizer();
            var config = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE, provider);
            recognizer.initialize(config);
            recognizer.SetEventListener(listener);
            recognizer.Start();
            recognizer.write(TestAudio.Speak("hello"));
            recognizer.close();
            recognizer.MakeSpeech("hello");
            recognizer.refreshToken(config);
            recognizer.Stop();
            recognizer.StartOneshot();
            recognizer.deInitialize();
            Thread.Sleep(500);
            Assert.Equal(0, listener.Calls);
        }

        class Chunks : CaptionPullAudioStream
        {
            readonly Queue<byte[]> chunks;
            public Chunks(params byte[][] data) { chunks = new Queue<byte[]>(data); }
            public int Read(byte[] dataBuffer, uint size)
            {
                if (chunks.Count == 0) return 0;
                var chunk = chunks.Dequeue();
                Array.Copy(chunk, dataBuffer, chunk.Length);
                return chunk.Length;
            }
            public void Close() { }
        }

        [Fact]
        public void SDKPullAudioStream_hands_the_wrapped_streams_bytes_to_the_pull_callback()
        {
            var stream = new SDKPullAudioStream(new Chunks(new byte[] { 1, 2, 3 }, new byte[] { 4, 5, 6, 7, 8 }));
            var buffer = new byte[16];

            Assert.Equal(3, stream.Read(buffer, 16));
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(3));
            Assert.Equal(5, stream.Read(buffer, 16));
            Assert.Equal(new byte[] { 4, 5, 6, 7, 8 }, buffer.Take(5));
            // Only the wrapped stream's end becomes the SDK's end.
            Assert.Equal(0, stream.Read(buffer, 16));
        }

        [Fact]
        public void Properties_keep_only_their_own_keys()
        {
            var properties = new Properties();
            Assert.Equal("default", properties.getProperty("microphoneSource"));
            Assert.True(properties.checkProperty("CloudSS", "enable"));

            properties.setProperty("CloudSS", "disable");
            properties.setProperty("unknown", "x");
            properties.setProperty(null, "x");

            Assert.True(properties.checkProperty("CloudSS", "disable"));
            Assert.Null(properties.getProperty("unknown"));
            Assert.Null(properties.getProperty(null));
            Assert.True(properties.checkProperty("unknown", null));
        }
    }
}
