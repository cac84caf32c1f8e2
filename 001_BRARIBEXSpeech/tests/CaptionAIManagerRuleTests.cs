/*
 * xUnit tests of CaptionAIManager's rules at their edges: the codes init returns when the hub URL
 * or the speech token fails, input checks on startMeeting and stopMeeting, the switch to
 * transcription in a single-language meeting, and the limit on restarting STT after Speech SDK
 * errors. They use the Client and Peer helpers and run in the non-parallel CaptionAIManager
 * collection. Some tests change process-wide state, the native environment or PATH, and restore it
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace BRARIBEX.Speech.Tests
{
    [Collection("CaptionAIManager")]
    public class CaptionAIManagerRuleTests
    {
        // The hub stand-in reads its settings from the process environment, which .NET does not change.
        [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc.so.6")] static extern int unsetenv(string name);

        [Fact]
        public void Init_returns_the_connect_error_code_and_the_token_error_code()
        {
            using (var client = new Client(url: "caption-hub.local"))
            {
                Assert.Equal(400, client.InitResult);
                // A URL without a scheme is refused at connect: init returns 400, and the error
                // listener gets the connect error behind its event name.
                Assert.Equal("onConnectError: onConnectError: malformed server url: caption-hub.local", Client.Next(client.Errors, 1));
            }

            // With an empty token key, SDK mode fails init with RequestAzureTokenException, while
            // cloud mode still returns 0; the finally block removes the variable again so later
            // tests do not see it.
            setenv("CAPTION_HUB_TOKEN_KEY", "", 1);
            try
            {
                using (var client = new Client(cloudSS: "disable"))
                    Assert.Equal(ErrorCode.RequestAzureTokenException, client.InitResult);
                using (var client = new Client(cloudSS: "enable"))
                    Assert.Equal(0, client.InitResult);
            }
            finally
            {
                unsetenv("CAPTION_HUB_TOKEN_KEY");
            }
        }

        [Fact]
        public void StartMeeting_and_stopMeeting_reject_bad_input_with_InvalidInput()
        {
            using var client = new Client();
            client.Open("room-m");
            var users = new List<string> { "u1" };
            var empty = new List<string> { "" };
            Assert.Equal(ErrorCode.InvalidInput, client.Manager.startMeeting(new MeetingConfig { meetingLanguage = "en-US" }));
            Assert.Equal(ErrorCode.InvalidInput, client.Manager.startMeeting(new MeetingConfig { userList = users, meetingLanguage = "en" }));
            // A user list holding an empty id is refused like a missing list, and the language
            // must be a full locale: with a user present, en fails where en-US passes.
            Assert.Equal(ErrorCode.InvalidInput, client.Manager.startMeeting(new MeetingConfig { userList = empty, meetingLanguage = "en-US" }));
            Assert.Equal(ErrorCode.InvalidInput, client.Manager.stopMeeting(new MeetingConfig()));
            Assert.Equal(ErrorCode.InvalidInput, client.Manager.stopMeeting(new MeetingConfig { userList = empty }));
            // None of the refused calls produced a meeting status.
            Assert.Empty(client.Meetings);

            // no language: a meeting in several languages; an offset out of range is set to 0
            Assert.Equal(0, client.Manager.startMeeting(new MeetingConfig { userList = users, timezoneOffset = 20 }));
            // The listener line joins status, reason, language and single-language flag with
            // spaces, so the empty language leaves two spaces; without a language the meeting is
            // not single-language.
            Assert.Equal("STARTED INTENDED  False", Client.Next(client.Meetings, 1));
        }

        [Theory]
        [InlineData("enable")]
        [InlineData("disable")]
        public void A_single_language_meeting_switches_to_transcription_and_back(string cloudSS)
        {
            using var client = new Client(cloudSS);
            client.Open("room-s-" + cloudSS);
            using var peer = new Peer("room-s-" + cloudSS);
            // a caption without translations passes the locale filter only in transcription mode
            bool passes()
            {
                peer.Say("hallo", "");
                return Client.Next(client.Captions, 0) != null;
            }
            bool eventually(bool value)
            {
                // Up to 100 tries 100 ms apart, about 10 s, then one last check whose outcome is
                // returned.
                for (int i = 0; i < 100 && passes() != value; i++)
                    Thread.Sleep(100);
                return passes() == value;
            }
            var meeting = new MeetingConfig { userList = new List<string> { "u1", "u2" }, meetingLanguage = "en-US" };

            // Before the meeting, the caption without translations is filtered out because the
            // manager is in translation mode.
            Assert.False(passes());
            Assert.Equal(0, client.Manager.startMeeting(meeting));
            Assert.True(eventually(true));
            Assert.Equal(0, client.Manager.stopMeeting(meeting));
            Assert.True(eventually(false));
        }

        [Fact]
        public void OnError_restarts_STT_five_times_then_reports_the_error()
        {
            using var peer = new Peer("room-e", "es");
            // without VAD no "no new data" report or STT stop comes in between
            using var client = new Client(cloudSS: "disable", vad: "disable");
            client.Manager.setSourceLanguage("en-US");
            client.Manager.setupMicrophone(MicStatus.UNMUTE);
            client.Manager.joinRoom("room-e");
            Assert.Equal(0, client.Manager.enableCaption("en", (name, c) => client.Captions.Add(c)));
            Assert.Equal(SttStatus.START, Client.Next(client.Stt, 5));
            // 1.5 s of silence after the speech lets the VAD close the utterance.
            var speech = Client.Speech.Concat(TestAudio.Silence(1.5)).ToArray();

            // the recognizer fails (no pocketsphinx on the PATH): the Speech SDK cancels it with an error
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                client.Write(speech);
                // Up to 60 s for the failure to stop STT, then 5 s for it to start again.
                Assert.Equal(SttStatus.STOP, Client.Next(client.Stt, 60));
                Assert.Equal(SttStatus.START, Client.Next(client.Stt, 5));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            client.Write(speech);
            Assert.False(string.IsNullOrEmpty(client.Final()?.text));

            // the recognizer's listener, as the Speech SDK reports cancellations to it
            var type = typeof(CaptionAIManager).GetNestedType("speechEventHandler", BindingFlags.NonPublic);
            // The handler is built by reflection around this manager, so each onError call goes
            // straight to the manager's error path without a live recognizer.
            var sdk = (IEventHandler)Activator.CreateInstance(type, client.Manager);
            // A cancellation the user asked for is not treated as an error: no STT stop or start
            // follows.
            sdk.onError("{\"Reason\":\"CancelledByUser\",\"Code\":\"NoError\",\"ErrorDetails\":\"\"}");
            Assert.Empty(client.Stt);
            const string error = "{\"Reason\":\"Error\",\"Code\":\"ConnectionFailure\",\"ErrorDetails\":\"lost\"}";
            // i runs 1 to 4: four errors, each followed by a STOP and then a START, with nothing
            // yet on the error listener.
            for (int i = 1; i < 5; i++)
            {
                sdk.onError(error);
                Assert.Equal(SttStatus.STOP, Client.Next(client.Stt, 1));
                Assert.Equal(SttStatus.START, Client.Next(client.Stt, 1));
            }
            Assert.Empty(client.Errors);
            // The next error gets no restart, and the raw cancellation JSON goes to the error
            // listener behind the "Speech SDK error: " prefix.
            sdk.onError(error);
            Assert.Empty(client.Stt);
            Assert.Equal("Speech SDK error: " + error, Client.Next(client.Errors, 1));
        }
    }
}
