/*
 * Base class for provider engines. The recognizers call init, start, stop, startOneshot and
 * makeSpeechAsync on it, and results come back through the IEventHandler in mEventHandler.
 */
namespace BRARIBEX.Speech
{
    public abstract class SpeechEngine
    {
        public IEventHandler mEventHandler;

        public abstract void init(SpeechConfiguration speechConfiguration);

        public abstract void deInit();

        // start mirco's stt
        public abstract void start();

        public abstract void startOneshot();

        // stop mirco's stt
        public abstract void stop();

        public abstract void makeSpeechAsync(string text);

        internal void setEventHandler(IEventHandler handler)
        {
            mEventHandler = handler;
        }

        /// <summary>
        /// The stream and token hooks default to empty bodies, so an engine that does not override
        /// them ignores pushed audio, stream closing and token updates.
        /// </summary>
        public virtual void initAudioStream(SpeechConfiguration speechConfiguration)
        {

        }

        public virtual void writeStreamBuffer(byte[] data)
        {

        }

        public virtual void closeStreamBuffer() { }

        public virtual void refreshToken(SpeechConfiguration speechConfiguration)
        {

        }
    }
}
