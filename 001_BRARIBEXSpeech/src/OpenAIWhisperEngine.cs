/*
 * SpeechEngine that SuperRecognizer and StreamingRecognizer create for the OPENAI_WHISPER
 * provider. Each override has an empty body, so start, stop and makeSpeechAsync return at once and
 * no IEventHandler callback is raised.
 */
namespace BRARIBEX.Speech
{
    class OpenAIWhisperEngine : SpeechEngine
    {
        public override void init(SpeechConfiguration speechConfiguration)
        {
            
        }

        public override void deInit()
        {
            
        }

        public override void start()
        {
            
        }

        public override void stop()
        {
            
        }

        public override void makeSpeechAsync(string text)
        {
            
        }

        public override void startOneshot()
        {
            
        }

        public override void refreshToken(SpeechConfiguration speechConfiguration)
        {
            
        }
    }
}
