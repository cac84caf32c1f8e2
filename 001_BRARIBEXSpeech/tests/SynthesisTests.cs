/*
 * Synthesizes one sentence through StreamingRecognizer in SYNTHESIS mode. It checks that the
 * listener gets the audio as 16-bit PCM that holds speech, plus a completion call. The Listener
 * ignores the recognition callbacks and, under a lock on Calls, records the names of the synthesis
 * callbacks and the last PCM block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace BRARIBEX.Speech.Tests
{
    public class SynthesisTests
    {
        private class Listener : IEventHandler
        {
            public readonly List<string> Calls = new List<string>();
            public byte[] Pcm;
            public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
            public void onTranscribe(Dictionary<string, string> result) { }
            public void onTranscribePartial(Dictionary<string, string> result) { }
            public void onTranslate(string s) { }
            public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s) { }
            public void onTranslatePartial(string s) { }
            public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s) { }
            /// <summary>
            /// Keeps only the last block, so the checks below treat the utterance as arriving in
            /// one result.
            /// </summary>
            public void onSynthesisResult(byte[] result) { lock (Calls) { Calls.Add("result"); Pcm = result; } }
            public void onSynthesisCompleted() { lock (Calls) Calls.Add("completed"); Completed.Set(); }
            public void onError(string s) { }
        }

        [Fact]
        public void MakeSpeech_delivers_the_utterance_as_16kHz_pcm_and_completes()
        {
            var config = new SpeechConfiguration();
            config.setSpeechMode(SpeechConfiguration.SpeechMode.SYNTHESIS);
            config.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
            config.setAzureSubscriptionKey("key");
            config.setAzureServiceRegion("region");
            config.setSynthesisVoiceName("en-US-AvaNeural");
            var recognizer = new StreamingRecognizer();
            var listener = new Listener();
            recognizer.initialize(config);
            recognizer.SetEventListener(listener);
            recognizer.Start();

            recognizer.MakeSpeech("Good morning, the meeting starts in five minutes.");

            // MakeSpeech hands over the whole utterance before it returns; SynthesisCompleted comes
            // on the synthesizer's thread, so only its arrival is certain, not its place before or after.
            Assert.True(listener.Completed.Wait(TimeSpan.FromSeconds(30)));
            // Sorting makes the check independent of arrival order: "completed" sorts before
            // "result", so the list must hold exactly one of each.
            lock (listener.Calls)
                Assert.Equal(new[] { "completed", "result" }, listener.Calls.OrderBy(c => c));
            // Eight words at espeak-ng's pace: about 3 s, i.e. about 96000 bytes at 32000 bytes a second.
            double seconds = listener.Pcm.Length / 32000.0;
            Assert.InRange(seconds, 1.5, 6.0);
            // An even length means whole 16-bit samples.
            Assert.Equal(0, listener.Pcm.Length % 2);
            short peak = 0;
            // Finds the largest absolute sample; above 1000 out of 32,767 counts as audible
            // signal.
            for (int i = 0; i < listener.Pcm.Length; i += 2)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(listener.Pcm, i)));
            Assert.True(peak > 1000, "speech, not silence");

            recognizer.Stop();
            recognizer.deInitialize();
        }
    }
}
