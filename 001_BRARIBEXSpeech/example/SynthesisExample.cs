/*
 * Runs two speech services end to end. First, a SpeechToSpeechTranslator turns generated English
 * speech into Spanish captions and Spanish audio. Then a StreamingRecognizer in synthesis mode
 * speaks one sentence. Speak produces the PCM the translator is fed, and CaptionHubExample reuses
 * it. Each half waits on a ManualResetEventSlim that its own callback sets, a final caption for
 * the translator and onSynthesisCompleted for the synthesizer, before stopping and releasing what
 * it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BRARIBEX.Speech;

/// <summary>
/// SpeechToSpeechTranslator from English to Spanish on espeak-ng speech, then a short MakeSpeech in
/// SYNTHESIS mode: prints the captions and how much audio came back.
/// </summary>
public static class SynthesisExample
{
    public static void Run()
    {
        Console.WriteLine("== SpeechToSpeechTranslator en-US -> es");
        var finished = new ManualResetEventSlim();
        var translator = new SpeechToSpeechTranslator();
        translator.setTranslationSourceLocale("en-US");
        translator.setTranslationTargetLocale("es", "es-ES-ElviraNeural");
        translator.init("user", "name",
            caption =>
            {
                // TryGetValue leaves es null when the caption has no Spanish entry, which prints
                // as an empty quoted string.
                caption.translation.TryGetValue("es", out string es);
                Console.WriteLine($"caption {(caption.isCompleted ? "final  " : "partial")}: \"{caption.text}\" -> es \"{es}\"");
                if (caption.isCompleted)
                    finished.Set();
            },
            audio =>
            {
                Console.WriteLine($"audio: {audio.Length} bytes of Spanish speech ({audio.Length / 32000.0:F2} s of 16 kHz 16-bit mono PCM)");
            });
        translator.startTranslation();
        translator.writeAudioData(Speak("hello my friend, how are you today"));
        // 48000 zero bytes are 1.5 s of silence after the speech, at 32000 bytes a second.
        translator.writeAudioData(new byte[48000]);
        if (!finished.Wait(TimeSpan.FromSeconds(60)))
            Console.WriteLine("no final caption came back");
        translator.stopTranslation();
        translator.deInit();

        Console.WriteLine("== MakeSpeech (SYNTHESIS, en-US-AvaNeural)");
        var config = new SpeechConfiguration();
        config.setSpeechMode(SpeechConfiguration.SpeechMode.SYNTHESIS);
        config.setSpeechProvider(SpeechConfiguration.SpeechProvider.MICROSOFT_AZURE);
        config.setAzureSubscriptionKey("<AZURE_SUBSCRIPTION_KEY>");
        config.setAzureServiceRegion("eastasia");
        config.setSynthesisVoiceName("en-US-AvaNeural");
        // The recognizer class does the synthesis here: the mode set above selects it, MakeSpeech
        // starts it, and the listener's onSynthesisResult and onSynthesisCompleted receive the
        // audio.
        var synthesizer = new StreamingRecognizer();
        var listener = new Listener();
        synthesizer.initialize(config);
        synthesizer.SetEventListener(listener);
        synthesizer.Start();
        synthesizer.MakeSpeech("The meeting starts in five minutes.");
        // The wait's result is not checked, so after 30 s the synthesizer is stopped whether or
        // not synthesis completed.
        listener.Completed.Wait(TimeSpan.FromSeconds(30));
        synthesizer.Stop();
        synthesizer.deInitialize();
    }

    /// <summary>espeak-ng speech resampled by sox to the 16 kHz 16-bit mono PCM the recognizer takes.</summary>
    internal static byte[] Speak(string text)
    {
        var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        // espeak-ng writes a WAV to stdout and sox reads it from the pipe, writing headerless raw
        // samples (-t raw -) back to stdout, so the returned bytes need no WAV parsing; the text
        // is passed as $0.
        psi.ArgumentList.Add("espeak-ng -v en-us -s 150 --stdout \"$0\" | sox -t wav - -r 16000 -c 1 -b 16 -e signed-integer -t raw -");
        psi.ArgumentList.Add(text);
        using var process = Process.Start(psi);
        using var pcm = new MemoryStream();
        // Stdout is drained before WaitForExit, because waiting first can block for good once the
        // pipe buffer fills and the child can no longer write.
        process.StandardOutput.BaseStream.CopyTo(pcm);
        process.WaitForExit();
        return pcm.ToArray();
    }

    private class Listener : IEventHandler
    {
        /// <summary>
        /// Set by onSynthesisCompleted; Run waits on it before stopping the synthesizer.
        /// </summary>
        public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
        public void onTranscribe(Dictionary<string, string> result) { }
        public void onTranscribePartial(Dictionary<string, string> result) { }
        public void onTranslate(string s) { }
        public void onTranslate(Dictionary<string, string> result, Dictionary<string, string> s) { }
        public void onTranslatePartial(string s) { }
        public void onTranslatePartial(Dictionary<string, string> result, Dictionary<string, string> s) { }
        public void onSynthesisResult(byte[] result) => Console.WriteLine($"onSynthesisResult: {result.Length} bytes ({result.Length / 32000.0:F2} s)");
        public void onSynthesisCompleted() { Console.WriteLine("onSynthesisCompleted"); Completed.Set(); }
        public void onError(string s) { }
    }
}
