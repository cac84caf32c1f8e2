// Stand-in for the Speech SDK's speech recognition (not served here, and its service can't be
// reached): recognizers read their audio input on a thread of their own, cut it into utterances at
// silence (Speech_SegmentationSilenceTimeoutMs, else 500 ms) and at the stream's end, and hand each
// utterance to pocketsphinx (Debian: pocketsphinx, pocketsphinx-en-us); events come in the SDK's order.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public class SessionEventArgs : EventArgs
    {
        internal SessionEventArgs(string sessionId)
        {
            SessionId = sessionId;
        }

        public string SessionId { get; }
    }

    public class RecognitionEventArgs : SessionEventArgs
    {
        internal RecognitionEventArgs(string sessionId, ulong offset) : base(sessionId)
        {
            Offset = offset;
        }

        /// <summary>Position in the session's audio, in ticks of 100 ns.</summary>
        public ulong Offset { get; }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(ResultReason reason, Hypothesis hypothesis, string language)
        {
            ResultId = Guid.NewGuid().ToString("N");
            Reason = reason;
            Text = hypothesis.Text;
            OffsetInTicks = hypothesis.Offset;
            Duration = hypothesis.Duration;
            if (language != null)
                Properties.SetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult, language);
        }

        public string ResultId { get; }
        public ResultReason Reason { get; }
        public string Text { get; }
        public TimeSpan Duration { get; }
        public ulong OffsetInTicks { get; }
        public PropertyCollection Properties { get; } = new PropertyCollection();
    }

    public class SpeechRecognitionResult : RecognitionResult
    {
        internal SpeechRecognitionResult(ResultReason reason, Hypothesis hypothesis, string language)
            : base(reason, hypothesis, language) { }
    }

    public class SpeechRecognitionEventArgs : RecognitionEventArgs
    {
        internal SpeechRecognitionEventArgs(string sessionId, SpeechRecognitionResult result)
            : base(sessionId, result.OffsetInTicks)
        {
            Result = result;
        }

        public SpeechRecognitionResult Result { get; }
    }

    public class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
    {
        internal SpeechRecognitionCanceledEventArgs(string sessionId, ulong offset, CancellationReason reason, CancellationErrorCode code, string details)
            : base(sessionId, new SpeechRecognitionResult(ResultReason.Canceled, new Hypothesis("", offset, 0), null))
        {
            Reason = reason;
            ErrorCode = code;
            ErrorDetails = details;
        }

        public CancellationReason Reason { get; }
        public CancellationErrorCode ErrorCode { get; }
        public string ErrorDetails { get; }
    }

    public class AutoDetectSourceLanguageResult
    {
        private AutoDetectSourceLanguageResult(string language)
        {
            Language = language;
        }

        public string Language { get; }

        public static AutoDetectSourceLanguageResult FromResult(RecognitionResult result)
        {
            return new AutoDetectSourceLanguageResult(result.Properties.GetProperty(PropertyId.SpeechServiceConnection_AutoDetectSourceLanguageResult));
        }
    }

    /// <summary>Phrases the app wants weighted; kept on the recognizer.</summary>
    public class PhraseListGrammar
    {
        private readonly Recognizer recognizer;

        private PhraseListGrammar(Recognizer recognizer)
        {
            this.recognizer = recognizer;
        }

        public static PhraseListGrammar FromRecognizer(Recognizer recognizer)
        {
            return new PhraseListGrammar(recognizer);
        }

        /// <summary>
        /// Phrases are only stored here, and nothing in this stub's recognition reads them, whereas
        /// the SDK uses a phrase list to favour those phrases.
        /// </summary>
        public void AddPhrase(string text)
        {
            lock (recognizer.Phrases)
                recognizer.Phrases.Add(text);
        }
    }

    /// <summary>Text of one hypothesis with its place in the session's audio.</summary>
    internal class Hypothesis
    {
        public readonly string Text;
        public readonly ulong Offset;
        public readonly TimeSpan Duration;

        public Hypothesis(string text, ulong offset, long durationTicks)
        {
            Text = text;
            Offset = offset;
            Duration = TimeSpan.FromTicks(durationTicks);
        }
    }

    /// <summary>
    /// A recognition session: StartContinuousRecognitionAsync starts a thread that reads the audio
    /// (push stream, or the default microphone when no AudioConfig is given) in 10 ms frames. A frame
    /// louder than the speech level opens an utterance (SpeechStartDetected; 200 ms before it are
    /// kept); the segmentation silence after the last loud frame, the stream's end or a stop closes it.
    /// Each utterance is recognized by one pocketsphinx run; its word timings give the partial results
    /// (Recognizing), then Recognized and SpeechEndDetected follow. A closed stream ends the session
    /// with Canceled (EndOfStream); SessionStopped comes last.
    /// </summary>
    public abstract class Recognizer : IDisposable
    {
        private const int FrameBytes = 320;
        internal const long FrameTicks = 100000;
        private const int PreRollFrames = 20;
        private const double SpeechLevel = 300;

        public event EventHandler<SessionEventArgs> SessionStarted;
        public event EventHandler<SessionEventArgs> SessionStopped;
        public event EventHandler<RecognitionEventArgs> SpeechStartDetected;
        public event EventHandler<RecognitionEventArgs> SpeechEndDetected;

        internal readonly SpeechConfig Config;
        internal readonly List<string> Phrases = new List<string>();
        private readonly AutoDetectSourceLanguageConfig languages;
        private readonly AudioConfig audio;

        private Thread worker;
        private volatile bool stopRequested;
        private string sessionId;

        private readonly byte[] frame = new byte[FrameBytes];
        private int frameFill;
        private long frameIndex;
        private readonly Queue<byte[]> preRoll = new Queue<byte[]>();
        private MemoryStream utterance;
        private long utteranceStartFrame;
        private long speechStartFrame;
        private long lastSpeechFrame;

        internal Recognizer(SpeechConfig config, AutoDetectSourceLanguageConfig languages, AudioConfig audio)
        {
            Config = config;
            this.languages = languages;
            this.audio = audio;
            AuthorizationToken = config.AuthorizationToken;
        }

        /// <summary>
        /// Private in this stub, unlike the SDK's recognizers, which expose a public Properties
        /// collection; here only AuthorizationToken goes through it.
        /// </summary>
        private PropertyCollection Properties { get; } = new PropertyCollection();

        public string AuthorizationToken
        {
            get { return Properties.GetProperty(PropertyId.SpeechServiceAuthorization_Token); }
            set { Properties.SetProperty(PropertyId.SpeechServiceAuthorization_Token, value); }
        }

        public Task StartContinuousRecognitionAsync()
        {
            stopRequested = false;
            sessionId = Guid.NewGuid().ToString("N");
            worker = new Thread(Run) { IsBackground = true, Name = "recognizer " + sessionId };
            worker.Start();
            return Task.CompletedTask;
        }

        /// <summary>Recognizes the audio already given, then ends the session.</summary>
        public Task StopContinuousRecognitionAsync()
        {
            stopRequested = true;
            var running = worker;
            return running == null ? Task.CompletedTask : Task.Run(() => running.Join());
        }

        public void Dispose()
        {
            stopRequested = true;
            var running = worker;
            if (running != null && running != Thread.CurrentThread)
                running.Join();
        }

        internal abstract void OnUtterance(string language, List<Hypothesis> partials, Hypothesis final);

        internal abstract void OnCanceled(ulong offset, CancellationReason reason, CancellationErrorCode code, string details);

        internal void Raise<T>(EventHandler<T> handler, T args)
        {
            try
            {
                handler?.Invoke(this, args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Speech SDK stand-in: event handler threw " + e);
            }
        }

        internal string SessionId => sessionId;

        private static ulong Ticks(long frames) => (ulong)(frames * FrameTicks);

        private void Run()
        {
            frameFill = 0;
            frameIndex = 0;
            preRoll.Clear();
            utterance = null;
            Raise(SessionStarted, new SessionEventArgs(sessionId));
            var stream = audio != null ? audio.Stream : new MicrophoneInput();
            try
            {
                bool ended = false;
                var chunk = new byte[3200];
                while (true)
                {
                    int n = stream.Read(chunk, stopRequested ? 0 : 100);
                    if (n == 0)
                    {
                        ended = true;
                        break;
                    }
                    if (n < 0)
                    {
                        if (stopRequested)
                            break;
                        continue;
                    }
                    for (int i = 0; i < n;)
                    {
                        int k = Math.Min(n - i, FrameBytes - frameFill);
                        Array.Copy(chunk, i, frame, frameFill, k);
                        frameFill += k;
                        i += k;
                        if (frameFill == FrameBytes)
                        {
                            OnFrame();
                            frameFill = 0;
                        }
                    }
                }
                EndUtterance();
                if (ended)
                    OnCanceled(Ticks(frameIndex), CancellationReason.EndOfStream, CancellationErrorCode.NoError, "");
            }
            catch (Exception e)
            {
                OnCanceled(Ticks(frameIndex), CancellationReason.Error, CancellationErrorCode.RuntimeError, e.Message);
            }
            Raise(SessionStopped, new SessionEventArgs(sessionId));
        }

        private void OnFrame()
        {
            double sum = 0;
            for (int i = 0; i < FrameBytes; i += 2)
            {
                double sample = (short)(frame[i] | frame[i + 1] << 8);
                sum += sample * sample;
            }
            bool speech = Math.Sqrt(sum / (FrameBytes / 2)) > SpeechLevel;
            if (utterance == null)
            {
                if (speech)
                {
                    utterance = new MemoryStream();
                    utteranceStartFrame = frameIndex - preRoll.Count;
                    foreach (var kept in preRoll)
                        utterance.Write(kept, 0, FrameBytes);
                    preRoll.Clear();
                    speechStartFrame = frameIndex;
                    Raise(SpeechStartDetected, new RecognitionEventArgs(sessionId, Ticks(frameIndex)));
                }
                else
                {
                    preRoll.Enqueue((byte[])frame.Clone());
                    if (preRoll.Count > PreRollFrames)
                        preRoll.Dequeue();
                }
            }
            if (utterance != null)
            {
                utterance.Write(frame, 0, FrameBytes);
                if (speech)
                    lastSpeechFrame = frameIndex;
                else if ((frameIndex - lastSpeechFrame) * 10 >= SilenceTimeoutMs())
                    EndUtterance();
            }
            frameIndex++;
        }

        private int SilenceTimeoutMs()
        {
            int ms;
            return int.TryParse(Config.GetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs), out ms) ? ms : 500;
        }

        private void EndUtterance()
        {
            if (utterance == null)
                return;
            var pcm = utterance.ToArray();
            utterance = null;
            string language = null, model = null;
            if (languages != null)
                language = (languages.Languages ?? new string[0]).FirstOrDefault(l => Pocketsphinx.ModelFor(l) != null);
            else
                language = string.IsNullOrEmpty(Config.SpeechRecognitionLanguage) ? "en-US" : Config.SpeechRecognitionLanguage;
            if (language != null)
                model = Pocketsphinx.ModelFor(language);
            var words = model == null ? new List<Pocketsphinx.Word>() : Pocketsphinx.Recognize(pcm, model);
            ulong start = Ticks(utteranceStartFrame);
            var partials = new List<Hypothesis>();
            for (int i = 1; i <= words.Count; i++)
            {
                var text = string.Join(" ", words.Take(i).Select(w => w.Text));
                partials.Add(new Hypothesis(text, start + (ulong)words[0].Start, words[i - 1].End - words[0].Start));
            }
            Hypothesis final = partials.Count > 0 ? partials[partials.Count - 1]
                : new Hypothesis("", Ticks(speechStartFrame), (lastSpeechFrame + 1 - speechStartFrame) * FrameTicks);
            string detected = languages == null ? null : language ?? "Unknown";
            OnUtterance(detected, partials, final);
            Raise(SpeechEndDetected, new RecognitionEventArgs(sessionId, Ticks(lastSpeechFrame + 1)));
        }
    }

    public sealed class SpeechRecognizer : Recognizer
    {
        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;

        public SpeechRecognizer(SpeechConfig speechConfig) : base(speechConfig, null, null) { }

        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig) : base(speechConfig, null, audioConfig) { }

        public SpeechRecognizer(SpeechConfig speechConfig, AutoDetectSourceLanguageConfig autoDetectSourceLanguageConfig)
            : base(speechConfig, autoDetectSourceLanguageConfig, null) { }

        public SpeechRecognizer(SpeechConfig speechConfig, AutoDetectSourceLanguageConfig autoDetectSourceLanguageConfig, AudioConfig audioConfig)
            : base(speechConfig, autoDetectSourceLanguageConfig, audioConfig) { }

        internal override void OnUtterance(string language, List<Hypothesis> partials, Hypothesis final)
        {
            foreach (var partial in partials)
                Raise(Recognizing, new SpeechRecognitionEventArgs(SessionId, new SpeechRecognitionResult(ResultReason.RecognizingSpeech, partial, language)));
            var reason = final.Text.Length > 0 ? ResultReason.RecognizedSpeech : ResultReason.NoMatch;
            Raise(Recognized, new SpeechRecognitionEventArgs(SessionId, new SpeechRecognitionResult(reason, final, language)));
        }

        internal override void OnCanceled(ulong offset, CancellationReason reason, CancellationErrorCode code, string details)
        {
            Raise(Canceled, new SpeechRecognitionCanceledEventArgs(SessionId, offset, reason, code, details));
        }
    }

    /// <summary>Runs pocketsphinx_continuous on one utterance and reads its word timings.</summary>
    internal static class Pocketsphinx
    {
        private const string ModelRoot = "/usr/share/pocketsphinx/model";

        internal struct Word
        {
            public string Text;
            public long Start;
            public long End;
        }

        /// <summary>The model folder for a language (en-US: en-us), else one of its primary language, else null.</summary>
        internal static string ModelFor(string language)
        {
            if (string.IsNullOrEmpty(language) || !Directory.Exists(ModelRoot))
                return null;
            var wanted = language.ToLowerInvariant();
            var names = Directory.GetDirectories(ModelRoot).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
            var name = names.FirstOrDefault(n => n == wanted)
                ?? names.FirstOrDefault(n => n.Split('-')[0] == wanted.Split('-')[0]);
            return name == null ? null : Path.Combine(ModelRoot, name);
        }

        /// <summary>Words of 16 kHz 16-bit mono PCM, their times in ticks from the audio's start.</summary>
        internal static List<Word> Recognize(byte[] pcm, string model)
        {
            var name = Path.GetFileName(model);
            var wav = Path.GetTempFileName();
            try
            {
                using (var file = File.Create(wav))
                using (var writer = new BinaryWriter(file))
                {
                    writer.Write(new[] { 'R', 'I', 'F', 'F' });
                    writer.Write(36 + pcm.Length);
                    writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                    writer.Write(16);
                    writer.Write((short)1);
                    writer.Write((short)1);
                    writer.Write(16000);
                    writer.Write(32000);
                    writer.Write((short)2);
                    writer.Write((short)16);
                    writer.Write(new[] { 'd', 'a', 't', 'a' });
                    writer.Write(pcm.Length);
                    writer.Write(pcm);
                }
                var psi = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true, UseShellExecute = false };
                foreach (var arg in new[] { "-infile", wav, "-hmm", Path.Combine(model, name), "-lm", Path.Combine(model, name + ".lm.bin"),
                    "-dict", Path.Combine(model, "cmudict-" + name + ".dict"), "-time", "yes", "-logfn", "/dev/null" })
                    psi.ArgumentList.Add(arg);
                string output;
                using (var process = Process.Start(psi))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                var words = new List<Word>();
                foreach (var line in output.Split('\n'))
                {
                    var parts = line.Trim().Split(' ');
                    double start, end, p;
                    if (parts.Length != 4 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out start)
                        || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out end)
                        || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out p))
                        continue;
                    var text = parts[0];
                    if (text.StartsWith("<") || text.StartsWith("[") || text.StartsWith("+"))
                        continue;
                    int variant = text.IndexOf('(');
                    if (variant > 0)
                        text = text.Substring(0, variant);
                    // pocketsphinx gives the start and end frame (10 ms each), so a word ends 10 ms after its last frame
                    words.Add(new Word { Text = text, Start = (long)Math.Round(start * 1e7), End = (long)Math.Round(end * 1e7) + Recognizer.FrameTicks });
                }
                return words;
            }
            finally
            {
                File.Delete(wav);
            }
        }
    }
}
