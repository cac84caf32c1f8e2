/*
 * SpeechEngine created by the recognizers for the GOOGLE_CLOUD provider. Every override here has
 * an empty body, so calls through it return without effect and raise no IEventHandler callbacks.
 */
namespace BRARIBEX.Speech
{
    class GoogleSpeechEngine : SpeechEngine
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
