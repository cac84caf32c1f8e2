// Stand-in for the Speech SDK's speech translation (not served here, and its service can't be
// reached): the recognizer of Recognition.cs, with each utterance's text translated by apertium
// (Debian: apertium, apertium-en-es) into every target language that has a pair.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech.Translation
{
    public class TranslationRecognitionResult : RecognitionResult
    {
        internal TranslationRecognitionResult(ResultReason reason, Hypothesis hypothesis, string language, Dictionary<string, string> translations)
            : base(reason, hypothesis, language)
        {
            Translations = translations;
        }

        public IReadOnlyDictionary<string, string> Translations { get; }
    }

    public class TranslationRecognitionEventArgs : RecognitionEventArgs
    {
        internal TranslationRecognitionEventArgs(string sessionId, TranslationRecognitionResult result)
            : base(sessionId, result.OffsetInTicks)
        {
            Result = result;
        }

        public TranslationRecognitionResult Result { get; }
    }

    public class TranslationRecognitionCanceledEventArgs : TranslationRecognitionEventArgs
    {
        internal TranslationRecognitionCanceledEventArgs(string sessionId, ulong offset, CancellationReason reason, CancellationErrorCode code, string details)
            : base(sessionId, new TranslationRecognitionResult(ResultReason.Canceled, new Hypothesis("", offset, 0), null, new Dictionary<string, string>()))
        {
            Reason = reason;
            ErrorCode = code;
            ErrorDetails = details;
        }

        public CancellationReason Reason { get; }
        public CancellationErrorCode ErrorCode { get; }
        public string ErrorDetails { get; }
    }

    /// <summary>
    /// Recognizes as SpeechRecognizer does; partial and final texts go to apertium, one run per
    /// target and utterance. A target in the source's own language gets the recognized text; a
    /// target with no pair is left out.
    /// </summary>
    public sealed class TranslationRecognizer : Recognizer
    {
        public event EventHandler<TranslationRecognitionEventArgs> Recognizing;
        public event EventHandler<TranslationRecognitionEventArgs> Recognized;
        public event EventHandler<TranslationRecognitionCanceledEventArgs> Canceled;

        public TranslationRecognizer(SpeechTranslationConfig config) : base(config, null, null) { }

        public TranslationRecognizer(SpeechTranslationConfig config, AudioConfig audioConfig) : base(config, null, audioConfig) { }

        public TranslationRecognizer(SpeechTranslationConfig config, AutoDetectSourceLanguageConfig autoDetectSourceLanguageConfig)
            : base(config, autoDetectSourceLanguageConfig, null) { }

        public TranslationRecognizer(SpeechTranslationConfig config, AutoDetectSourceLanguageConfig autoDetectSourceLanguageConfig, AudioConfig audioConfig)
            : base(config, autoDetectSourceLanguageConfig, audioConfig) { }

        internal override void OnUtterance(string language, List<Hypothesis> partials, Hypothesis final)
        {
            var texts = partials.Select(p => p.Text).ToArray();
            var translations = texts.Select(t => new Dictionary<string, string>()).ToArray();
            var source = language ?? Config.SpeechRecognitionLanguage;
            if (texts.Length > 0)
            {
                foreach (var target in ((SpeechTranslationConfig)Config).TargetLanguages)
                {
                    var translated = Apertium.Translate(texts, source, target);
                    // A target with no apertium pair gets no key in Translations, so reading it
                    // with the indexer throws KeyNotFoundException in this stub, while the SDK's
                    // result holds a translation for every target language the config lists.
                    for (int i = 0; translated != null && i < texts.Length; i++)
                        translations[i][target] = translated[i];
                }
            }
            for (int i = 0; i < partials.Count; i++)
                Raise(Recognizing, new TranslationRecognitionEventArgs(SessionId,
                    new TranslationRecognitionResult(ResultReason.TranslatingSpeech, partials[i], language, translations[i])));
            var reason = final.Text.Length > 0 ? ResultReason.TranslatedSpeech : ResultReason.NoMatch;
            Raise(Recognized, new TranslationRecognitionEventArgs(SessionId,
                new TranslationRecognitionResult(reason, final, language, texts.Length > 0 ? translations[texts.Length - 1] : new Dictionary<string, string>())));
        }

        internal override void OnCanceled(ulong offset, CancellationReason reason, CancellationErrorCode code, string details)
        {
            Raise(Canceled, new TranslationRecognitionCanceledEventArgs(SessionId, offset, reason, code, details));
        }
    }

    /// <summary>Translates with the apertium pair of two languages (en-US to es: eng-spa).</summary>
    internal static class Apertium
    {
        private static readonly Dictionary<string, string> ThreeLetter = new Dictionary<string, string>
        {
            { "en", "eng" }, { "es", "spa" }, { "fr", "fra" }, { "ca", "cat" }, { "pt", "por" }, { "it", "ita" },
            { "de", "deu" }, { "nl", "nld" }, { "gl", "glg" }, { "eu", "eus" }, { "ro", "ron" }, { "oc", "oci" },
        };

        private static string[] modes;

        /// <summary>The texts in the target language, or null when there is no pair.</summary>
        internal static string[] Translate(string[] texts, string from, string to)
        {
            from = (from ?? "").Split('-')[0].ToLowerInvariant();
            to = (to ?? "").Split('-')[0].ToLowerInvariant();
            if (from == to)
                return texts;
            string mode = Mode(from, to);
            if (mode == null)
                return null;
            var output = Run(new[] { "-u", mode }, string.Join("\n\n", texts)).Trim();
            var lines = Regex.Split(output, @"\n\s*\n").Select(l => l.Trim()).ToArray();
            return lines.Length == texts.Length ? lines : texts.Select(t => Run(new[] { "-u", mode }, t).Trim()).ToArray();
        }

        private static string Mode(string from, string to)
        {
            if (modes == null)
                modes = Run(new[] { "-l" }, "").Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string a, b;
            var three = ThreeLetter.TryGetValue(from, out a) && ThreeLetter.TryGetValue(to, out b) ? a + "-" + b : null;
            return modes.Contains(three) ? three : modes.Contains(from + "-" + to) ? from + "-" + to : null;
        }

        private static string Run(string[] args, string input)
        {
            var psi = new ProcessStartInfo("apertium") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            using (var process = Process.Start(psi))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
