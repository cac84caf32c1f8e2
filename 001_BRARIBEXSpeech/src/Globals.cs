/*
 * Declares the shared contracts of the speech layer. CaptionPullAudioStream is the audio source
 * that SDKPullAudioStream wraps for the Speech SDK. Enums cover caption, VAD, language
 * identification, microphone, meeting, silence and STT states. IEventHandler is the callback set
 * through which a SpeechEngine reports its results.
 */
using System.Collections.Generic;

namespace BRARIBEX.Speech
{
    /// <summary>
    /// Read fills dataBuffer with up to size bytes and returns how many it wrote, and
    /// SDKPullAudioStream hands that count straight to the Speech SDK.
    /// </summary>
    public interface CaptionPullAudioStream
    {
        int Read(byte[] dataBuffer, uint size);

        void Close();

    }

    public enum CaptionStatus
    {
        DISABLE = 0,
        ENABLE = 1
    }

    public enum VadSampleRate
    {
        /// <summary>
        /// Each value is the rate in Hz, so a cast gives the rate directly: (int)Is16kHz is 16000.
        /// </summary>
        Is8kHz = 8000,
        Is16kHz = 16000,
        Is32kHz = 32000,
        Is48kHz = 48000
    }

    public enum VadOperatingMode
    {
        HighQuality = 0,
        LowBitrate = 1,
        Aggressive = 2,
        VeryAggressive = 3
    }

    /// <summary>
    /// Backed by long, so a cast of any member gives the frame length in milliseconds as a long.
    /// </summary>
    public enum VadFrameLength : long
    {
        Is10ms = 10L,
        Is20ms = 20L,
        Is30ms = 30L
    }

    public enum LID
    {
        // Disable lid
        LID_DISABLE = 0,
        // Start LID when open stt engine
        LID_AT_START = 1,
        // Continuous LID detection
        LID_CONTINUOUS = 2
    }

    public enum MicStatus
    {
        MUTE = 0,
        UNMUTE = 1
    }

    public enum MeetingStatus
    {
        NONE = 0,
        STARTED = 1,
        STOPPED = 2
    }

    public enum MeetingStatusChangedReason
    {
        INTENDED = 0,
        SESSION_EXPIRED = 1,
        ROOM_EMPTY = 2,
    }

    public enum SilenceDetectorStatus
    {
        SILENCE_DETECTOR_WARN = 0,      // 警告提示
        SILENCE_DETECTOR_EXECUTE = 1    // 執行行為
    }

    public enum SpeakingStatus
    {
        SILENCE = 0,                    // 後台判斷silence, send silent status-log   
        SILENCE_STOP_STT = 1,           // 連續多次silence之後, 後台送出停止stt功能通知
        SPEAKING = 2,                   // 後台判斷speaking, send speaking status-log   
        SPEAKING_START_STT = 3          // 後台dectect 開始說話, 並且重新啟動stt功能
    }

    public enum SttStatus
    {
        STOP = 0,                   // 電腦停止stt
        START = 1                   // 電腦開啟stt
    }

    public interface IEventHandler
    {
        void onTranscribe(Dictionary<string, string> result);

        void onTranscribePartial(Dictionary<string, string> result);

        void onTranslate(string s);

        /// <summary>
        /// In the two-dictionary overloads the first holds recognition fields read by key
        /// (ResultId, Reason, Text, Duration, Offset). The second maps a target locale to its
        /// translated text, which is how SpeechToSpeechTranslator reads them.
        /// </summary>
        void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s);

        void onTranslatePartial(string s);

        void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s);

        void onSynthesisCompleted();
        void onSynthesisResult(byte[] result);
        void onError(string s);
    }
}
