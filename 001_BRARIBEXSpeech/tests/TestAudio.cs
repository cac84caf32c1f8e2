/*
 * Speak and Silence both return raw 16 kHz 16-bit mono PCM, so their buffers can be concatenated;
 * SaveWav wraps such a buffer in a 44-byte WAV header.
 */
using System.Diagnostics;
using System.IO;

namespace BRARIBEX.Speech.Tests
{
    /// <summary>Speech for the tests, made at run time: espeak-ng, resampled by sox to 16 kHz 16-bit mono PCM (no dither, so the same every run).</summary>
    public static class TestAudio
    {
        public static byte[] Speak(string text, string voice = "en-us")
        {
            var psi = new ProcessStartInfo("bash")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("-c");
            // Voice and text reach the script as $0 and $1 of bash -c, not as part of the script
            // text.
            psi.ArgumentList.Add("espeak-ng -v \"$0\" -s 150 --stdout \"$1\" | sox -D -t wav - -r 16000 -c 1 -b 16 -e signed-integer -t raw -");
            psi.ArgumentList.Add(voice);
            psi.ArgumentList.Add(text);
            using var process = Process.Start(psi);
            using var pcm = new MemoryStream();
            // Stdout is drained before WaitForExit; waiting first could stall once the pipe buffer
            // fills.
            process.StandardOutput.BaseStream.CopyTo(pcm);
            process.WaitForExit();
            return pcm.ToArray();
        }

        /// <summary>
        /// Two zero bytes per sample, e.g. 0.5 s gives 8000 samples, 16000 bytes.
        /// </summary>
        public static byte[] Silence(double seconds) => new byte[(int)(seconds * 16000) * 2];

        /// <summary>Writes 16 kHz 16-bit mono PCM as a WAV file.</summary>
        public static void SaveWav(string path, byte[] pcm)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF".ToCharArray());
            // The RIFF size counts what follows this field: the remaining 36 header bytes plus the
            // data.
            writer.Write(36 + pcm.Length);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(16000);
            // The byte rate is 16000 samples times 2 bytes; the block align below is 2 bytes per
            // mono frame.
            writer.Write(32000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data".ToCharArray());
            writer.Write(pcm.Length);
            writer.Write(pcm);
        }
    }
}
