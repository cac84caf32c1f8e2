/*
 * Runs SpeechToSpeechTranslator from English speech to Spanish captions and synthesized audio, and
 * checks that audio written as null or before startTranslation gives nothing. Init sets the source
 * locale and the target locale with its voice, then init registers callbacks that collect captions
 * and audio chunks under locks on their lists. WaitFor polls those lists under the same locks
 * every 100 ms until its condition holds or the time runs out. Each test ends with stopTranslation
 * and deInit in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace BRARIBEX.Speech.Tests
{
    public class SpeechToSpeechTranslatorTests
    {
        private readonly List<Caption> captions = new List<Caption>();
        private readonly List<byte[]> audio = new List<byte[]>();
        /// <summary>
        /// xunit builds a new instance for each test, so every test gets its own translator and
        /// lists.
        /// </summary>
        private readonly SpeechToSpeechTranslator translator = new SpeechToSpeechTranslator();

        private void Init()
        {
            translator.setTranslationSourceLocale("en-US");
            translator.setTranslationTargetLocale("es", "es-ES-ElviraNeural");
            translator.init("user", "name", c => { lock (captions) captions.Add(c); }, a => { lock (audio) audio.Add(a); });
        }

        /// <summary>
        /// Returns true as soon as done holds, false after the given seconds; done runs while both
        /// lists are locked.
        /// </summary>
        private bool WaitFor(Func<bool> done, double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                lock (captions) lock (audio)
                    if (done()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// The phrase plus 1.5 s of silence, so the utterance ends without closing the stream.
        /// </summary>
        private static byte[] Speech() => TestAudio.Speak("hello my friend").Concat(TestAudio.Silence(1.5)).ToArray();

        [Fact]
        public void English_speech_comes_back_as_spanish_captions_and_speech()
        {
            // A deInit while translating ends that translation, so the next one starts afresh.
            Init();
            translator.startTranslation();
            translator.deInit();
            Init();
            try
            {
                translator.startTranslation();
                translator.writeAudioData(Speech());

                Assert.True(WaitFor(() => captions.Any(c => c.isCompleted) && audio.Count > 0, 60), "final caption and audio");
                lock (captions)
                {
                    Assert.Contains(captions, c => !c.isCompleted);
                    var final = captions.First(c => c.isCompleted);
                    Assert.False(string.IsNullOrEmpty(final.text));
                    Assert.False(string.IsNullOrEmpty(final.translation["es"]));
                    Assert.Equal("TranslatedSpeech", final.resultReason);
                    // the caller's user, and the local time with its offset, on partial and final captions
                    Assert.All(captions, c => Assert.Equal(("user", "name"), (c.uid, c.userName)));
                    Assert.All(captions, c => Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), DateTimeOffset.Parse(c.clientTs).Offset));
                    Assert.Matches("[+-][0-9]{2}:[0-9]{2}$", final.clientTs);
                }
                // The first audio chunk, at 32,000 bytes a second, must last 0.3 to 10 s; e.g.
                // 64,000 bytes is 2 s.
                lock (audio)
                    Assert.InRange(audio[0].Length / 32000.0, 0.3, 10.0);
            }
            finally
            {
                translator.stopTranslation();
                translator.deInit();
            }
        }

        [Fact]
        public void Audio_before_startTranslation_and_null_audio_are_dropped()
        {
            Init();
            try
            {
                translator.writeAudioData(null);
                // Speech written before startTranslation is dropped, and the silence written after
                // it holds no words.
                translator.writeAudioData(Speech());
                translator.startTranslation();
                translator.writeAudioData(TestAudio.Silence(1));

                // WaitFor must time out: any caption or audio within 4 seconds fails the test.
                Assert.False(WaitFor(() => captions.Count > 0 || audio.Count > 0, 4));
            }
            finally
            {
                translator.stopTranslation();
                translator.deInit();
            }
        }
    }
}
