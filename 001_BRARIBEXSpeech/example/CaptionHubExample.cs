using System;
using System.Linq;
using System.Threading;
using BRARIBEX.Speech;

/// <summary>
/// CaptionAIManager through the caption hub (the caption-ai-client stand-in, at a made-up local
/// url): espeak-ng speech and silence pushed with writeAudioData, in cloud mode (the hub
/// recognizes) and in SDK mode (CloudSS "disable": the Speech SDK recognizes, the hub relays);
/// prints the captions that reach the listener.
/// </summary>
public static class CaptionHubExample
{
    public static void Run()
    {
        var speech = SynthesisExample.Speak("hello everybody welcome to the meeting");
        foreach (var cloudSS in new[] { "enable", "disable" })
        {
            Console.WriteLine($"== CaptionAIManager, CloudSS {cloudSS}");
            var caption = new ManualResetEventSlim();
            var manager = new CaptionAIManager();
            manager.setProperty("microphoneSource", "pushStream");
            manager.setProperty("VAD", "enable");
            manager.setProperty("CloudSS", cloudSS);
            manager.registerErrorEvent((name, data) => Console.WriteLine($"error:   {name}: {data}"));
            manager.registerSttStatusEvent(status => Console.WriteLine($"STT:     {status}"));
            int ret = manager.init("user-1", "Example User", "example-token", "us", "vive", "", "http://127.0.0.1:1/hub");
            Console.WriteLine($"init:    {ret}");
            manager.setSourceLanguage("en-US");
            manager.joinRoom("example-room");
            manager.setupMicrophone(MicStatus.UNMUTE);
            manager.enableCaption("en", (name, c) =>
            {
                Console.WriteLine((c.isCompleted ? "final:   " : "partial: ") + $"{c.userName}: \"{c.text}\" | "
                    + string.Join(", ", c.translation.Select(kv => $"{kv.Key}=\"{kv.Value}\"")));
                if (c.isCompleted)
                    caption.Set();
            });
            // 100 ms at a time, then the 7 s of silence the VAD waits for before speech ends
            var audio = speech.Concat(new byte[8 * 32000]).ToArray();
            for (int i = 0; i < audio.Length; i += 3200)
                manager.writeAudioData(audio.Skip(i).Take(3200).ToArray());
            if (!caption.Wait(TimeSpan.FromSeconds(60)))
                Console.WriteLine("no final caption");
            manager.leaveRoom();
            manager.deInit();
        }
    }
}
