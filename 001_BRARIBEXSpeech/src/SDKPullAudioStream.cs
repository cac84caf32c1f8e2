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
            // The byte count from the wrapped stream goes back to the Speech SDK, which treats 0
            // from Read as the end of the stream.
            return audioStream.Read(dataBuffer, size);
        }

        public override void Close()
        {
        }
    }

}
