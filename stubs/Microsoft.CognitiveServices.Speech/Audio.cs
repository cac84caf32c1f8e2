// Stand-in for the Speech SDK's audio input (Microsoft.CognitiveServices.Speech.Audio): push streams,
// pull streams read through the app's callback, and the default microphone, a device that can't be
// had here, replaced by a plain input fed from the WAV file named by the environment variable
// SPEECH_MIC_WAV (silence without one). All audio is 16 kHz 16-bit mono PCM.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioConfig
    {
        internal readonly AudioInputStream Stream;

        private AudioConfig(AudioInputStream stream)
        {
            Stream = stream;
        }

        public static AudioConfig FromStreamInput(AudioInputStream audioStream)
        {
            return new AudioConfig(audioStream);
        }
    }

    public abstract class AudioInputStream
    {
        public static PushAudioInputStream CreatePushStream()
        {
            return new PushAudioInputStream();
        }

        public static PullAudioInputStream CreatePullStream(PullAudioInputStreamCallback callback)
        {
            return new PullAudioInputStream(callback);
        }

        /// <summary>
        /// Reads up to buffer.Length bytes: the count, 0 at the end of the stream, or -1 when
        /// nothing came within timeoutMs.
        /// </summary>
        internal abstract int Read(byte[] buffer, int timeoutMs);
    }

    public class PushAudioInputStream : AudioInputStream
    {
        private readonly Queue<byte[]> chunks = new Queue<byte[]>();
        private byte[] current;
        private int currentPos;
        private bool closed;

        internal PushAudioInputStream() { }

        public void Write(byte[] dataBuffer)
        {
            lock (chunks)
            {
                chunks.Enqueue((byte[])dataBuffer.Clone());
                Monitor.PulseAll(chunks);
            }
        }

        /// <summary>Ends the stream: readers get what was written, then the end.</summary>
        public void Close()
        {
            lock (chunks)
            {
                closed = true;
                Monitor.PulseAll(chunks);
            }
        }

        internal override int Read(byte[] buffer, int timeoutMs)
        {
            lock (chunks)
            {
                while (current == null)
                {
                    if (chunks.Count > 0)
                    {
                        current = chunks.Dequeue();
                        currentPos = 0;
                    }
                    else if (closed)
                        return 0;
                    else if (!Monitor.Wait(chunks, timeoutMs))
                        return -1;
                }
                int n = Math.Min(buffer.Length, current.Length - currentPos);
                Array.Copy(current, currentPos, buffer, 0, n);
                currentPos += n;
                if (currentPos == current.Length)
                    current = null;
                return n;
            }
        }
    }

    /// <summary>Reads through the app's callback, which blocks until it has data; 0 ends the stream.</summary>
    public class PullAudioInputStream : AudioInputStream
    {
        private readonly PullAudioInputStreamCallback callback;

        internal PullAudioInputStream(PullAudioInputStreamCallback callback)
        {
            this.callback = callback;
        }

        internal override int Read(byte[] buffer, int timeoutMs) => Math.Max(0, callback.Read(buffer, (uint)buffer.Length));
    }

    /// <summary>The app's side of a pull stream: Read fills dataBuffer and returns the count, 0 at the end.</summary>
    public abstract class PullAudioInputStreamCallback
    {
        public abstract int Read(byte[] dataBuffer, uint size);

        public virtual void Close() { }
    }

    /// <summary>
    /// The default microphone: the WAV file SPEECH_MIC_WAV names (any format sox reads, converted
    /// to 16 kHz 16-bit mono) played once in real time, then silence; silence only without it.
    /// </summary>
    internal class MicrophoneInput : AudioInputStream
    {
        public const string Setting = "SPEECH_MIC_WAV";
        private const int BytesPerMs = 32;

        private byte[] pcm;
        private long delivered;
        private Stopwatch clock;

        internal override int Read(byte[] buffer, int timeoutMs)
        {
            if (clock == null)
            {
                pcm = Load(Environment.GetEnvironmentVariable(Setting));
                clock = Stopwatch.StartNew();
            }
            long due = clock.ElapsedMilliseconds * BytesPerMs - delivered;
            if (due < 2 && timeoutMs > 0)
            {
                Thread.Sleep(Math.Min(timeoutMs, 10));
                due = clock.ElapsedMilliseconds * BytesPerMs - delivered;
            }
            if (due < 2)
                return -1;
            int n = (int)Math.Min(due, buffer.Length) & ~1;
            for (int i = 0; i < n; i++)
                buffer[i] = delivered + i < pcm.Length ? pcm[delivered + i] : (byte)0;
            delivered += n;
            return n;
        }

        private static byte[] Load(string path)
        {
            if (string.IsNullOrEmpty(path))
                return new byte[0];
            var psi = new ProcessStartInfo("sox") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { path, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", "-t", "raw", "-" })
                psi.ArgumentList.Add(arg);
            using (var process = Process.Start(psi))
            using (var output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return output.ToArray();
            }
        }
    }
}
