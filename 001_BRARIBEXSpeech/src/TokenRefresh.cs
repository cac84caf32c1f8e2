using Microsoft.CognitiveServices.Speech.Audio;

namespace BRARIBEX.Speech
{   public class SDKPullAudioStream : PullAudioInputStreamCallback
    {
        /// <summary>
        /// Adapts a CaptionPullAudioStream to the Speech SDK pull-stream callback.
        /// </summary>
        private readonly CaptionPullAudioStream audioStream;
        public SDKPullAudioStream(CaptionPullAudioStream stream)
        {
            audioStream = stream;
        }

        public override int Read(byte[] dataBuffer, uint size)
        {
            // The byte count from the wrapped stream is discarded and 0 is returned. The Speech
            // SDK treats 0 from Read as the end of the stream.
            audioStream.Read(dataBuffer, size);
            return 0;
        }

        public override void Close()
        {
        }
    }

}
