// Stand-in for the WebRtcVadSharp package (not served here): WebRtcVad and its three enums, handing
// each frame to the WebRTC voice activity detector of Debian's libwebrtc-audio-processing1.
using System;
using System.Runtime.InteropServices;

namespace WebRtcVadSharp
{
    /// <summary>
    /// Wraps a native WebRTC voice activity detector through P/Invoke: the constructor creates,
    /// initialises and sets the mode of one handle, and HasSpeech reads the byte frame as 16-bit
    /// samples and passes their count with SampleRate. Dispose frees the handle, and a second call
    /// does nothing.
    /// </summary>
    public enum OperatingMode
    {
        HighQuality = 0,
        LowBitrate = 1,
        Aggressive = 2,
        VeryAggressive = 3
    }

    public enum SampleRate
    {
        Is8kHz = 8000,
        Is16kHz = 16000,
        Is32kHz = 32000,
        Is48kHz = 48000
    }

    public enum FrameLength
    {
        Is10ms = 10,
        Is20ms = 20,
        Is30ms = 30
    }

    /// <summary>One detector instance; HasSpeech takes one frame of 16-bit PCM of FrameLength at SampleRate.</summary>
    public class WebRtcVad : IDisposable
    {
        const string Lib = "libwebrtc_audio_processing.so.1";

        [DllImport(Lib)] static extern IntPtr WebRtcVad_Create();
        [DllImport(Lib)] static extern int WebRtcVad_Init(IntPtr handle);
        [DllImport(Lib)] static extern int WebRtcVad_set_mode(IntPtr handle, int mode);
        [DllImport(Lib)] static extern int WebRtcVad_Process(IntPtr handle, int fs, short[] frame, UIntPtr length);
        [DllImport(Lib)] static extern void WebRtcVad_Free(IntPtr handle);

        private IntPtr handle;
        private OperatingMode operatingMode = OperatingMode.HighQuality;

        public WebRtcVad()
        {
            handle = WebRtcVad_Create();
            WebRtcVad_Init(handle);
            WebRtcVad_set_mode(handle, (int)operatingMode);
        }

        public SampleRate SampleRate { get; set; } = SampleRate.Is8kHz;

        public FrameLength FrameLength { get; set; } = FrameLength.Is10ms;

        public OperatingMode OperatingMode
        {
            get { return operatingMode; }
            set
            {
                if (WebRtcVad_set_mode(handle, (int)value) != 0)
                    throw new ArgumentException("unsupported operating mode " + value);
                operatingMode = value;
            }
        }

        public bool HasSpeech(byte[] audioFrame)
        {
            var samples = new short[audioFrame.Length / 2];
            Buffer.BlockCopy(audioFrame, 0, samples, 0, samples.Length * 2);
            int result = WebRtcVad_Process(handle, (int)SampleRate, samples, (UIntPtr)samples.Length);
            if (result < 0)
                throw new ArgumentException("frame of " + samples.Length + " samples does not fit " + SampleRate + " and " + FrameLength);
            return result == 1;
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                WebRtcVad_Free(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
