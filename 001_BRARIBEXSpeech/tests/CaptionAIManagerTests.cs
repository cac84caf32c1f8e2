/*
 * Shared test helpers and the main CaptionAIManager tests against the caption hub. Client builds a
 * manager in push-stream mode and registers every listener into a BlockingCollection before init.
 * Tests then drive it through Open, Write, Final and Next, waiting for events with timeouts. Peer
 * is a second room member on the caption-ai-client native API that can enable captions and send
 * its own captions. The tests run in the non-parallel collection and cover init and deInit, STT
 * start and stop on join, leave, mute and silence, the caption locale filter, meeting status,
 * cloud speech settings and VAD settings.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace BRARIBEX.Speech.Tests
{
    /// <summary>CaptionAIManager keeps its state in statics and the hub client is global: one at a time.</summary>
    [CollectionDefinition("CaptionAIManager", DisableParallelization = true)]
    public class CaptionAIManagerCollection { }

    /// <summary>A CaptionAIManager on the caption hub (the caption-ai-client stand-in) and what its listeners get.</summary>
    internal sealed class Client : IDisposable
    {
        public const string Url = "http://127.0.0.1:1/hub";
        /// <summary>
        /// Generated once, when Client is first used, and shared by every test.
        /// </summary>
        public static readonly byte[] Speech = TestAudio.Speak("hello world this is a test");
        public readonly CaptionAIManager Manager = new CaptionAIManager();
        /// <summary>
        /// Listener callbacks add here from whatever thread raises them; tests take with timeouts,
        /// so an event that never comes fails the test after the wait instead of hanging it.
        /// </summary>
        public readonly BlockingCollection<Caption> Captions = new BlockingCollection<Caption>();
        public readonly BlockingCollection<SttStatus> Stt = new BlockingCollection<SttStatus>();
        public readonly BlockingCollection<string> Errors = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Meetings = new BlockingCollection<string>();
        public readonly BlockingCollection<int> Reminders = new BlockingCollection<int>();
        /// <summary>
        /// Kept instead of asserted, so tests can check the codes of a failing init.
        /// </summary>
        public readonly int InitResult;

        public Client(string cloudSS = "enable", string vad = "enable", string silenceDetector = "disable",
            string url = Url, string token = "token", Action<CaptionAIManager> before = null)
        {
            Manager.setProperty("microphoneSource", "pushStream");
            Manager.setProperty("VAD", vad);
            Manager.setProperty("CloudSS", cloudSS);
            Manager.setProperty("silenceDetector", silenceDetector);
            Manager.registerErrorEvent((name, data) => Errors.Add(name + ": " + data));
            Manager.registerSttStatusEvent(Stt.Add);
            Manager.registerMeetingStatusListener((s, r, lang, single) => Meetings.Add($"{s} {r} {lang} {single}"));
            Manager.registerSilenceDetectorEvent(Reminders.Add);
            // The before hook runs after the listeners are registered but ahead of init, for
            // settings a test needs in place when init reads them.
            before?.Invoke(Manager);
            InitResult = Manager.init("u1", "Tester", token, "us", "vive", "", url);
        }

        /// <summary>Joins the room with the mic on and captions in locale.</summary>
        public void Open(string room, string locale = "en")
        {
            // The source language is set before joining, and each step must return 0.
            Manager.setSourceLanguage("en-US");
            Assert.Equal(0, Manager.joinRoom(room));
            Manager.setupMicrophone(MicStatus.UNMUTE);
            Assert.Equal(0, Manager.enableCaption(locale, (name, c) => Captions.Add(c)));
        }

        public void Write(byte[] pcm)
        {
            // 3200-byte slices are 100 ms each at 16 kHz 16-bit mono, 32000 bytes a second; the
            // last slice holds what remains.
            for (int i = 0; i < pcm.Length; i += 3200)
                Manager.writeAudioData(pcm.Skip(i).Take(3200).ToArray());
        }

        public Caption Final(double seconds = 60)
        {
            // One deadline covers the whole search. Partial captions taken on the way are dropped,
            // and each take waits only for the time left, floored at 0 because TryTake rejects
            // negative timeouts other than infinite. Null comes back when no final caption arrives
            // in time.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (Captions.TryTake(out var c, TimeSpan.FromSeconds(Math.Max(0, (end - DateTime.UtcNow).TotalSeconds))))
                if (c.isCompleted) return c;
            return null;
        }

        /// <summary>
        /// Takes the next event within the given seconds, or returns default (null, or 0 for
        /// numbers and enums) when none comes.
        /// </summary>
        public static T Next<T>(BlockingCollection<T> events, double seconds = 30) =>
            events.TryTake(out var e, TimeSpan.FromSeconds(seconds)) ? e : default;

        public void Dispose()
        {
            Manager.leaveRoom();
            Manager.deInit();
        }
    }

    /// <summary>Another app in the room, straight on the hub client.</summary>
    internal sealed class Peer : IDisposable
    {
        [DllImport("caption-ai-client")] static extern IntPtr CAC_createCaptionAIClient();
        [DllImport("caption-ai-client")] static extern int CAC_connect(IntPtr c, string url, string uid, string name, string key, string value, string type, int attempts, uint delay);
        [DllImport("caption-ai-client")] static extern int CAC_joinRoom(IntPtr c, string rid);
        [DllImport("caption-ai-client")] static extern int CAC_enableCaption(IntPtr c, string locale);
        [DllImport("caption-ai-client")] static extern int CAC_sendMyCaption(IntPtr c, string json);
        [DllImport("caption-ai-client")] static extern void CAC_releaseCaptionAIClient(IntPtr c);
        /// <summary>
        /// The native handle is created when the field initializes, before the constructor
        /// connects, and released in Dispose.
        /// </summary>
        private readonly IntPtr client = CAC_createCaptionAIClient();

        public Peer(string room, string captionLocale = null)
        {
            // Connects as user u2 to the same URL as Client; any nonzero code fails the test.
            Assert.Equal(0, CAC_connect(client, Client.Url, "u2", "Peer", "viveToken", "token", "vive", 0, 0));
            Assert.Equal(0, CAC_joinRoom(client, room));
            // A peer made with a locale gives the room an enabled caption, which the STT tests
            // need in place before the manager joins.
            if (captionLocale != null)
                Assert.Equal(0, CAC_enableCaption(client, captionLocale));
        }

        public void Say(string text, string translations) =>
            Assert.Equal(0, CAC_sendMyCaption(client, "{\"uid\":\"u2\",\"userName\":\"Peer\",\"isCompleted\":true,\"text\":\"" + text + "\",\"translation\":{" + translations + "}}"));

        public void Dispose() => CAC_releaseCaptionAIClient(client);
    }

    [Collection("CaptionAIManager")]
    public class CaptionAIManagerTests
    {
        [Fact]
        public void Init_connects_to_the_hub_and_deInit_releases_it()
        {
            // Not in a using block: this test calls leaveRoom and deInit itself.
            var client = new Client(cloudSS: "disable");
            Assert.Equal(0, client.InitResult);
            Assert.Equal(0, client.Manager.joinRoom("room-a"));
            Assert.Equal(0, client.Manager.leaveRoom());
            // deInit in a room stops the VAD thread that leaveRoom would have stopped.
            Assert.Equal(0, client.Manager.joinRoom("room-a"));
            // The private vadThread field is read by reflection before deInit, so the thread can
            // be checked after deInit has run.
            var vadThread = (Thread)typeof(CaptionAIManager).GetField("vadThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client.Manager);
            Assert.Equal(0, client.Manager.deInit());
            Assert.False(vadThread.IsAlive);
            // After deInit, the manager refuses to join again.
            Assert.NotEqual(0, client.Manager.joinRoom("room-a"));
        }

        [Fact]
        public void JoinRoom_starts_STT_when_the_room_has_captions_and_leaveRoom_stops_it()
        {
            // The peer, with captions on in es, joins first, so the room already has captions when
            // the manager joins.
            using var peer = new Peer("room-b", "es");
            using var client = new Client(cloudSS: "disable");
            client.Manager.setSourceLanguage("en-US");
            client.Manager.setupMicrophone(MicStatus.UNMUTE);
            Assert.Equal(0, client.Manager.joinRoom("room-b"));
            // STT starts within 5 s of joining and stops within 5 s of leaving.
            Assert.Equal(SttStatus.START, Client.Next(client.Stt, 5));
            Assert.Equal(0, client.Manager.leaveRoom());
            Assert.Equal(SttStatus.STOP, Client.Next(client.Stt, 5));
        }

        [Fact] // also the caption locale filter in translation mode
        public void Captions_from_the_room_reach_the_listener_in_its_locale()
        {
            using var client = new Client();
            client.Open("room-c", "en");
            // A full collection with finalizers runs after enableCaption, and captions must still
            // arrive afterwards.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            using var peer = new Peer("room-c");

            // With locale en, a caption carrying an en translation comes through, while one with
            // only es is dropped.
            peer.Say("hello", "\"en\":\"hello\",\"es\":\"hola\"");
            Assert.Equal("hello", Client.Next(client.Captions, 1).translation["en"]);
            peer.Say("hola", "\"es\":\"hola\"");
            Assert.Empty(client.Captions);

            // changeLocale moves the filter to es; after disableCaption nothing comes through at
            // all.
            Assert.Equal(0, client.Manager.changeLocale("es"));
            peer.Say("hola", "\"es\":\"hola\"");
            Assert.Equal("hola", Client.Next(client.Captions, 1).translation["es"]);

            Assert.Equal(0, client.Manager.disableCaption());
            peer.Say("hello", "\"en\":\"hello\",\"es\":\"hola\"");
            Assert.Empty(client.Captions);
        }

        [Theory]
        [InlineData("disable")]
        [InlineData("enable")]
        public void Speech_comes_back_from_the_hub_as_a_caption(string cloudSS)
        {
            using var client = new Client(cloudSS);
            // 500 ms of VAD silence lets the 1.5 s of trailing silence close the utterance.
            client.Manager.setVadSilenceDurationMs(500);
            client.Open("room-d-" + cloudSS);
            client.Write(Client.Speech.Concat(TestAudio.Silence(1.5)).ToArray());

            var caption = client.Final();
            Assert.NotNull(caption);
            Assert.Equal("u1", caption.uid);
            Assert.False(string.IsNullOrEmpty(caption.text));
            // The speaker's own caption carries its text as the en translation, plus a non-empty
            // Spanish one.
            Assert.Equal(caption.text, caption.translation["en"]);
            Assert.False(string.IsNullOrEmpty(caption.translation["es"]));
            // STT started for the utterance and stopped after it.
            Assert.Equal(SttStatus.START, Client.Next(client.Stt));
            Assert.Equal(SttStatus.STOP, Client.Next(client.Stt));
        }

        [Theory] // without VAD: in cloud mode, and in SDK mode where unmuting starts STT again
        [InlineData("enable")]
        [InlineData("disable")]
        public void Muting_the_microphone_ends_the_utterance(string cloudSS)
        {
            // With VAD off nothing ends the utterance while audio flows, so no caption comes until
            // the mute; the loop runs twice to check that unmuting lets a second utterance
            // through.
            using var client = new Client(cloudSS, vad: "disable");
            client.Open("room-f-" + cloudSS);
            for (int i = 0; i < 2; i++)
            {
                client.Write(Client.Speech);
                Assert.Empty(client.Captions);
                client.Manager.muteMicrophone();
                Assert.False(string.IsNullOrEmpty(client.Final()?.text));
                client.Manager.unMuteMicrophone();
            }
        }

        [Fact] // SDK mode with VAD
        public void Muted_speech_neither_reaches_the_recognizer_nor_starts_STT_in_SDK_mode()
        {
            using var client = new Client(cloudSS: "disable");
            client.Manager.setVadSilenceDurationMs(500);
            client.Open("room-f2");
            var speech = Client.Speech.Concat(TestAudio.Silence(1.5)).ToArray();
            // While muted, the speech must not start STT; the 1 s sleep gives any STT start time
            // to show up before the check.
            client.Manager.muteMicrophone();
            client.Write(speech);
            Thread.Sleep(1000);
            Assert.Empty(client.Stt);
            client.Manager.unMuteMicrophone();
            client.Write(speech);

            // Once unmuted, the same speech yields a final caption and an STT start.
            Assert.NotNull(client.Final());
            Assert.Equal(SttStatus.START, Client.Next(client.Stt));
        }

        [Fact] // waits for the 30 s and 15 s watchdogs
        public void Silence_detector_reminds_then_stops_STT_and_replyActive_false_stops_it_at_once()
        {
            using var peer = new Peer("room-g", "es");
            // without VAD nothing stops STT for want of audio, so the watchdogs decide
            using var client = new Client(cloudSS: "disable", vad: "disable", silenceDetector: "enable");
            client.Manager.setSourceLanguage("en-US");
            client.Manager.setupMicrophone(MicStatus.UNMUTE);
            client.Manager.joinRoom("room-g");
            // STT starts at join because the peer has captions on.
            Assert.Equal(SttStatus.START, Client.Next(client.Stt, 5));

            // The first take waits up to 35 s, 5 s past the 30 s watchdog, and its reminder leaves
            // STT running; the second waits up to 20 s for the 15 s watchdog and is followed by
            // the STT stop.
            Assert.Equal(0, Client.Next(client.Reminders, 35));
            Assert.Empty(client.Stt);
            Assert.Equal(1, Client.Next(client.Reminders, 20));
            Assert.Equal(SttStatus.STOP, Client.Next(client.Stt, 5));

            client.Manager.leaveRoom();
            // Rejoining starts STT again, and replyActive(false) then stops it within 1 s without
            // the watchdogs.
            client.Manager.joinRoom("room-g");
            Assert.Equal(SttStatus.START, Client.Next(client.Stt, 5));
            client.Manager.replyActive(false);
            Assert.Equal(SttStatus.STOP, Client.Next(client.Stt, 1));
        }

        [Fact]
        public void Meeting_status_from_the_hub_reaches_the_listener()
        {
            using var client = new Client();
            client.Open("room-h");
            var config = new MeetingConfig { userList = new System.Collections.Generic.List<string> { "u1" }, meetingLanguage = "en-US" };
            Assert.Equal(0, client.Manager.startMeeting(config));
            // One user with a meeting language makes a single-language meeting, hence True at the
            // end.
            Assert.Equal("STARTED INTENDED en-US True", Client.Next(client.Meetings, 1));
            Assert.Equal(0, client.Manager.stopMeeting(config));
            Assert.Equal("STOPPED INTENDED en-US True", Client.Next(client.Meetings, 1));
        }

        [Fact] // with a speech-service error from the hub
        public void Cloud_speech_settings_reach_the_hub()
        {
            // VAD is off so that muting is what ends each utterance.
            using var client = new Client(vad: "disable");
            client.Open("room-i");
            Assert.Equal(0, client.Manager.setCloudSSEnableTTS(true));
            Assert.Equal(0, client.Manager.setPlatform("linux"));
            Assert.Equal(0, client.Manager.setCloudSSSpeechProvider(SpeechConfiguration.SpeechProvider.CLOUD_MICROSOFT_AZURE));

            // With de-DE as the source, the hub answers the English speech with a speech-service
            // error whose text contains 'de'.
            Assert.Equal(0, client.Manager.setSourceLanguage("de-DE"));
            client.Write(Client.Speech);
            client.Manager.muteMicrophone();
            var error = Client.Next(client.Errors);
            Assert.StartsWith("Speech SDK error: ", error);
            Assert.Contains("'de'", error);

            Assert.Equal(0, client.Manager.setSourceLanguage("en-US"));
            // With en-US as the source and es-MX as the target, the final caption carries an es-MX
            // translation.
            Assert.Equal(0, client.Manager.setTargetLanguage("es-MX"));
            client.Manager.unMuteMicrophone();
            client.Write(Client.Speech);
            client.Manager.muteMicrophone();
            var caption = client.Final();
            Assert.False(string.IsNullOrEmpty(caption.translation["es-MX"]));
        }

        [Fact] // also the frame counts the VAD settings give
        public void VAD_settings_decide_where_an_utterance_ends()
        {
            using var client = new Client();
            client.Manager.setVadConfigOperationMode(VadOperatingMode.Aggressive);
            client.Manager.setVadConfigSampleRate(VadSampleRate.Is16kHz);
            client.Manager.setVadConfigFrameLength(VadFrameLength.Is30ms);
            client.Manager.setVadSpeechDurationMs(90);
            // Each getter returns what its setter stored.
            Assert.Equal((VadOperatingMode.Aggressive, VadSampleRate.Is16kHz, VadFrameLength.Is30ms, 90),
                (client.Manager.getVadConfigOperationMode(), client.Manager.getVadConfigSampleRate(), client.Manager.getVadConfigFrameLength(), client.Manager.getVadSpeechDurationMs()));
            client.Open("room-j");
            // Speech, a 1 s pause, speech, then 2 s of silence; the 2 s tail is longer than either
            // silence setting below, so each write ends with a closed utterance.
            var twoPhrases = Client.Speech.Concat(TestAudio.Silence(1)).Concat(Client.Speech).Concat(TestAudio.Silence(2)).ToArray();

            // 600 ms of silence is 20 frames of 30 ms: the 1 s pause ends the first utterance
            client.Manager.setVadSilenceDurationMs(600);
            Assert.Equal(600, client.Manager.getVadSilenceDurationMs());
            client.Write(twoPhrases);
            Assert.NotNull(client.Final());
            Assert.NotNull(client.Final());

            // 1500 ms is 50 frames: the pause stays inside one utterance
            client.Manager.setVadSilenceDurationMs(1500);
            client.Write(twoPhrases);
            Assert.NotNull(client.Final());
            // Within 3 s no second final caption comes, since both phrases formed one utterance.
            Assert.Null(client.Final(3));
        }
    }
}
