/*
 * Generates an English sentence with espeak-ng and sox, takes its raw samples out of the WAV and
 * streams them through a StreamingRecognizer twice: once for transcription and once for
 * translation to Spanish. Every partial and final result is printed. Run makes the temp WAV
 * through Shell, and DataChunk pulls the samples out of it. Each pass builds its own configuration
 * and recognizer, feeds 100 ms slices, waits for the first final result and then stops and
 * deinitializes the recognizer. Listener turns the callbacks into console lines and sets Final on
 * a final transcription or translation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BRARIBEX.Speech;

/// <summary>
/// Speech made with espeak-ng into a 16 kHz mono WAV, pushed through StreamingRecognizer in
/// transcription and in translation to "es": prints what the listener gets.
/// </summary>
public static class RecognitionExample
{
    public static void Run()
    {
        var wav = Path.Combine(Path.GetTempPath(), "recognition-example.wav");
        // The sentence and the output path reach bash as $0 and $1 instead of being pasted into
        // the script, so spaces in them need no extra quoting; sox resamples espeak-ng's WAV to 16
        // kHz, mono, 16-bit signed.
        Shell("espeak-ng -v en-us -s 140 --stdout \"$0\" | sox -t wav - -r 16000 -c 1 -b 16 -e signed-integer \"$1\"",
            "the weather is nice today and we are going to the park", wav);
        var pcm = DataChunk(File.ReadAllBytes(wav));
        // 16 kHz 16-bit mono is 32000 bytes a second, so 96000 bytes of samples, for example,
        // print as 3.00 s.
        Console.WriteLine($"== {wav}: {pcm.Length / 32000.0:F2} s of speech");

        foreach (var mode in new[] { SpeechConfiguration.SpeechMode.TRANSCRIPTION, SpeechConfiguration.SpeechMode.TRANSLATION })
        {
            Console.WriteLine($"== StreamingRecognizer {mode}");
            var config = new SpeechConfiguration();
            config.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
            config.setSpeechMode(mode);
            config.setMicrophoneSource("pushStream");
            config.setAzureLidMode(LID.LID_DISABLE);
            config.setAzureSubscriptionKey("example-key");
            config.setAzureServiceRegion("example-region");
            config.setTranscriptionLanguage("en-US");
            config.setTranslationSourceLanguage("en-US");
            // Both the transcription and the translation settings are filled in on every pass, so
            // the same configuration serves whichever mode the loop picked.
            config.setTranslationTargetLanguages(new[] { "es" });

            var listener = new Listener();
            var recognizer = new StreamingRecognizer();
            recognizer.initialize(config);
            recognizer.SetEventListener(listener);
            recognizer.Start();
            // 3200 bytes is 100 ms at 32000 bytes a second; the last slice holds whatever remains.
            for (int i = 0; i < pcm.Length; i += 3200)
                recognizer.write(pcm.Skip(i).Take(3200).ToArray());
            // A further second of zero samples follows the speech before close().
            recognizer.write(new byte[32000]);
            recognizer.close();
            // The wait's result is not checked, so after 60 s without a final result the pass
            // stops anyway; the extra second lets callbacks that follow the first final result
            // still print before Stop.
            listener.Final.Wait(TimeSpan.FromSeconds(60));
            Thread.Sleep(1000);
            recognizer.Stop();
            recognizer.deInitialize();
        }
    }

    class Listener : IEventHandler
    {
        public readonly ManualResetEventSlim Final = new ManualResetEventSlim();

        static string Show(Dictionary<string, string> d) => string.Join(", ", d.Select(kv => $"{kv.Key}=\"{kv.Value}\""));

        public void onTranscribePartial(Dictionary<string, string> result) => Console.WriteLine("partial:   " + Show(result));
        public void onTranscribe(Dictionary<string, string> result) { Console.WriteLine("final:     " + Show(result)); Final.Set(); }
        /// <summary>
        /// Partial translations print only the second dictionary, while the final one below prints
        /// both.
        /// </summary>
        public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s) => Console.WriteLine("partial:   " + Show(s));
        public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s) { Console.WriteLine("final:     " + Show(result) + " | " + Show(s)); Final.Set(); }
        public void onError(string s) => Console.WriteLine("onError:   " + s);
        public void onTranslate(string s) { }
        public void onTranslatePartial(string s) { }
        public void onSynthesisCompleted() { }
        public void onSynthesisResult(byte[] result) { }
    }

    /// <summary>
    /// With bash -c, the first argument after the script becomes $0 and the next $1.
    /// </summary>
    static void Shell(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("bash") { UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(script);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi);
        process.WaitForExit();
    }

    /// <summary>The samples of a PCM WAV file (its "data" chunk).</summary>
    static byte[] DataChunk(byte[] wav)
    {
        // Chunks are walked from byte 12, past the RIFF id, size and WAVE fields; each chunk is a
        // 4-byte id plus a 4-byte little-endian size read with BitConverter, so a 16-byte fmt
        // chunk at 12 moves pos to 36. The data length is clamped to the bytes left in the file,
        // and a file with no data chunk gives an empty array.
        for (int pos = 12; pos + 8 <= wav.Length; pos += 8 + BitConverter.ToInt32(wav, pos + 4))
            if (wav[pos] == 'd' && wav[pos + 1] == 'a' && wav[pos + 2] == 't' && wav[pos + 3] == 'a')
                return wav.Skip(pos + 8).Take(Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8)).ToArray();
        return new byte[0];
    }
}
