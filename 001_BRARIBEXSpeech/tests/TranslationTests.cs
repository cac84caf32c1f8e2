/*
 * Checks StreamingRecognizer in TRANSLATION mode under each language-detection setting, the token
 * refresh on the live Azure TranslationRecognizer, and the endpoint rule for continuous detection.
 * The translation test writes speech, closes the stream and waits for the EndOfStream report that
 * follows the result. Exposed reads the engine's private recognizer by reflection, so a test can
 * see which token it holds and that Stop clears it.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.CognitiveServices.Speech.Translation;
using Newtonsoft.Json.Linq;
using Xunit;
using Mode = BRARIBEX.Speech.SpeechConfiguration.SpeechMode;

namespace BRARIBEX.Speech.Tests
{
    public class TranslationTests
    {
        [Theory]
        [InlineData(LID.LID_DISABLE)]
        [InlineData(LID.LID_AT_START)]
        [InlineData(LID.LID_CONTINUOUS)]
        public void Translation_gives_the_target_language_and_the_source_text_and_close_reports_EndOfStream(LID lid)
        {
            var listener = new RecognitionListener();
            var recognizer = new StreamingRecognizer();
            recognizer.initialize(RecognitionListener.Config(Mode.TRANSLATION, lid));
            recognizer.SetEventListener(listener);
            recognizer.Start();

            recognizer.write(TestAudio.Speak("we are going to the park today"));
            recognizer.close();

            // The stream's end cuts the utterance; EndOfStream comes after its result.
            Assert.True(listener.Error.Wait(TimeSpan.FromSeconds(60)));
            recognizer.Stop();
            recognizer.deInitialize();
            lock (listener)
            {
                // Exactly one final result, since the close leaves one utterance.
                var result = Assert.Single(listener.Finals);
                var translation = listener.Translations[0];
                Assert.Equal("TranslatedSpeech", result["Reason"]);
                Assert.NotEmpty(result["Text"].Trim());
                Assert.NotEmpty(translation["es"].Trim());
                // The source text is keyed by the detected language, which only language detection gives.
                Assert.Equal(result["Text"], translation[lid == LID.LID_DISABLE ? "" : "en-US"]);
                // The translation dictionary holds the target key "es" and one source-text key: ""
                // without detection, "en-US" with it.
                Assert.Equal(2, translation.Count);
                Assert.NotEmpty(listener.Partials);
                Assert.All(listener.Partials, p => Assert.True(p.ContainsKey("es")));
                // The end of the stream comes through onError as JSON with Reason EndOfStream and
                // empty ErrorDetails, and it is the only error.
                var error = JObject.Parse(Assert.Single(listener.Errors));
                Assert.Equal("EndOfStream", (string)error["Reason"]);
                Assert.Equal("", (string)error["ErrorDetails"]);
            }
        }

        class Exposed : StreamingRecognizer
        {
            /// <summary>
            /// Reads the private mTranslationRecognizer field of AzureCognitiveEngine from
            /// speechEngine; after Stop it reads null.
            /// </summary>
            public TranslationRecognizer Live => (TranslationRecognizer)typeof(AzureCognitiveEngine)
                .GetField("mTranslationRecognizer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(speechEngine);
        }

        [Fact]
        public void RefreshToken_sets_the_token_on_the_live_recognizer_of_the_configured_mode_only()
        {
            var config = RecognitionListener.Config(Mode.TRANSLATION, LID.LID_CONTINUOUS);
            // An empty key with a token set makes the recognizer sign in with the token.
            config.setAzureSubscriptionKey("");
            config.setAzureToken("first");
            var recognizer = new Exposed();
            recognizer.initialize(config);
            // A refresh before Start is accepted; the recognizer that Start creates carries the
            // token "first".
            recognizer.refreshToken(config);
            recognizer.Start();
            // Continuous detection without a key signs in with the token.
            Assert.Equal("first", recognizer.Live.AuthorizationToken);

            config.setAzureToken("second");
            recognizer.refreshToken(config);
            Assert.Equal("second", recognizer.Live.AuthorizationToken);

            var transcription = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_DISABLE);
            transcription.setAzureToken("third");
            // A configuration in TRANSCRIPTION mode leaves the translation recognizer's token at
            // "second".
            recognizer.refreshToken(transcription);
            Assert.Equal("second", recognizer.Live.AuthorizationToken);
            recognizer.Stop();
            // The stopped recognizer is disposed, so a later refresh must not reach it.
            Assert.Null(recognizer.Live);
            // A refresh after Stop must complete without reaching the disposed recognizer.
            recognizer.refreshToken(config);
            recognizer.deInitialize();
        }

        [Fact]
        public void Continuous_detection_needs_an_endpoint()
        {
            var config = RecognitionListener.Config(Mode.TRANSCRIPTION, LID.LID_CONTINUOUS);
            config.setEndPoint(null);
            // initialize itself throws when continuous detection has a null endpoint.
            Assert.Throws<ArgumentNullException>(() => new StreamingRecognizer().initialize(config));
        }
    }
}
