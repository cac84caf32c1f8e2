// Stand-in for the Speech SDK's speech synthesis (Microsoft.CognitiveServices.Speech: SpeechSynthesizer,
// SpeechSynthesisResult, AudioDataStream, Connection, SpeechSynthesisCancellationDetails). The text is
// spoken by espeak-ng (the voice from the voice name's locale: en-US-AvaNeural speaks en-us) and sox
// resamples it to 16 kHz 16-bit mono PCM, the only output format the callers ask for. Keys, tokens and
// regions are kept as given and contact nothing.
using Microsoft.CognitiveServices.Speech.Audio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.CognitiveServices.Speech
{
    public class SpeechSynthesisEventArgs : EventArgs
    {
        internal SpeechSynthesisEventArgs(SpeechSynthesisResult result)
        {
            Result = result;
        }

        public SpeechSynthesisResult Result { get; }
    }

    public class SpeechSynthesisResult : IDisposable
    {
        internal readonly SynthesisAudio Audio;
        internal CancellationReason CancellationReason;
        internal CancellationErrorCode ErrorCode;
        internal string ErrorDetails = "";

        internal SpeechSynthesisResult(string resultId, ResultReason reason, SynthesisAudio audio)
        {
            ResultId = resultId;
            Reason = reason;
            Audio = audio;
        }

        public string ResultId { get; }
        public ResultReason Reason { get; }
        public PropertyCollection Properties { get; } = new PropertyCollection();

        /// <summary>Holds nothing native here.</summary>
        public void Dispose()
        {
        }
    }

    public class SpeechSynthesisCancellationDetails
    {
        private SpeechSynthesisCancellationDetails(SpeechSynthesisResult result)
        {
            Reason = result.CancellationReason;
            ErrorCode = result.ErrorCode;
            ErrorDetails = result.ErrorDetails;
        }

        public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result)
        {
            return new SpeechSynthesisCancellationDetails(result);
        }

        /// <summary>
        /// These three are private in this stub, so a caller sees them only through ToString; in
        /// the SDK, Reason, ErrorCode and ErrorDetails are public properties of
        /// SpeechSynthesisCancellationDetails.
        /// </summary>
        private CancellationReason Reason { get; }
        private CancellationErrorCode ErrorCode { get; }
        private string ErrorDetails { get; }

        public override string ToString()
        {
            return $"Reason:{Reason} ErrorCode:{ErrorCode} ErrorDetails:<{ErrorDetails}>";
        }
    }

    /// <summary>The PCM of one synthesis, growing while espeak-ng speaks; readers wait for more or the end.</summary>
    internal class SynthesisAudio
    {
        private readonly MemoryStream data = new MemoryStream();
        private bool finished;

        internal void Append(byte[] chunk)
        {
            lock (data)
            {
                data.Write(chunk, 0, chunk.Length);
                Monitor.PulseAll(data);
            }
        }

        internal void Finish()
        {
            lock (data)
            {
                finished = true;
                Monitor.PulseAll(data);
            }
        }

        internal int Read(long position, byte[] buffer)
        {
            lock (data)
            {
                while (!finished && data.Length <= position)
                    Monitor.Wait(data);
                int count = (int)Math.Max(0, Math.Min(buffer.Length, data.Length - position));
                Array.Copy(data.GetBuffer(), position, buffer, 0, count);
                return count;
            }
        }
    }

    public class AudioDataStream : IDisposable
    {
        private readonly SynthesisAudio audio;
        private long position;

        private AudioDataStream(SynthesisAudio audio)
        {
            this.audio = audio;
        }

        public static AudioDataStream FromResult(SpeechSynthesisResult result)
        {
            return new AudioDataStream(result.Audio);
        }

        /// <summary>Blocks until audio is there; 0 only at the end of the synthesis.</summary>
        public uint ReadData(byte[] buffer)
        {
            int count = audio.Read(position, buffer);
            position += count;
            return (uint)count;
        }

        /// <summary>Holds nothing native here.</summary>
        public void Dispose()
        {
        }
    }

    public class ConnectionEventArgs : EventArgs
    {
    }

    /// <summary>The synthesizer's connection: nothing is reached, Open and Close only raise the events.</summary>
    public sealed class Connection : IDisposable
    {
        private bool open;

        public event EventHandler<ConnectionEventArgs> Connected;
        public event EventHandler<ConnectionEventArgs> Disconnected;

        public static Connection FromSpeechSynthesizer(SpeechSynthesizer synthesizer)
        {
            return synthesizer.connection ?? (synthesizer.connection = new Connection());
        }

        /// <summary>Like a real connect, Connected comes a moment later, off the caller's thread.</summary>
        public void Open(bool forContinuousRecognition)
        {
            Task.Run(() => Change(true));
        }

        public void Close()
        {
            Change(false);
        }

        internal void Change(bool value)
        {
            lock (this)
            {
                if (open == value)
                    return;
                open = value;
            }
            (value ? Connected : Disconnected)?.Invoke(this, new ConnectionEventArgs());
        }

        /// <summary>Holds nothing native here.</summary>
        public void Dispose()
        {
        }
    }

    public class SpeechSynthesizer : IDisposable
    {
        private class Job
        {
            internal readonly List<Process> Processes = new List<Process>();
            internal volatile bool Stopped;
        }

        private readonly string voice;
        private readonly List<Job> jobs = new List<Job>();
        private bool disposed;
        internal Connection connection;

        public event EventHandler<SpeechSynthesisEventArgs> SynthesisStarted;
        public event EventHandler<SpeechSynthesisEventArgs> SynthesisCompleted;
        public event EventHandler<SpeechSynthesisEventArgs> SynthesisCanceled;

        /// <summary>audioConfig null keeps the audio for the result only; there is no speaker here either way.</summary>
        public SpeechSynthesizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
            voice = VoiceOf(speechConfig.SpeechSynthesisVoiceName);
            AuthorizationToken = speechConfig.AuthorizationToken;
        }

        public string AuthorizationToken { get; set; }

        /// <summary>"en-US-AvaNeural" gives the espeak-ng voice "en-us"; no name speaks en-us, as the SDK's default voice.</summary>
        internal static string VoiceOf(string voiceName)
        {
            if (string.IsNullOrEmpty(voiceName))
                return "en-us";
            string[] parts = voiceName.Split('-');
            return (parts.Length >= 2 ? parts[0] + "-" + parts[1] : parts[0]).ToLowerInvariant();
        }

        /// <summary>Completes once synthesis has started; the audio follows through AudioDataStream.FromResult.</summary>
        public Task<SpeechSynthesisResult> StartSpeakingTextAsync(string text)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(SpeechSynthesizer));
            var started = new TaskCompletionSource<SpeechSynthesisResult>();
            var job = new Job();
            lock (jobs)
                jobs.Add(job);
            Task.Run(() => Speak(text, job, started));
            return started.Task;
        }

        public Task StopSpeakingAsync()
        {
            lock (jobs)
            {
                foreach (var job in jobs)
                {
                    job.Stopped = true;
                    foreach (var process in job.Processes)
                        try { process.Kill(); } catch (Exception) { }
                }
            }
            return Task.CompletedTask;
        }

        private void Speak(string text, Job job, TaskCompletionSource<SpeechSynthesisResult> started)
        {
            string resultId = Guid.NewGuid().ToString("N");
            var audio = new SynthesisAudio();
            var watch = Stopwatch.StartNew();
            long firstByteMs = -1;
            string error = null;
            connection?.Change(true);
            var startedResult = new SpeechSynthesisResult(resultId, ResultReason.SynthesizingAudioStarted, audio);
            SynthesisStarted?.Invoke(this, new SpeechSynthesisEventArgs(startedResult));
            started.TrySetResult(startedResult);
            try
            {
                var espeak = Run(job, "espeak-ng", "-v", voice, "-b", "1", "--stdout");
                // The sox arguments fix the audio at 16 kHz 16-bit mono raw PCM whatever output
                // format the config names, while the SDK returns audio in the format set through
                // SpeechConfig.SetSpeechSynthesisOutputFormat.
                var sox = Run(job, "sox", "-t", "wav", "-", "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", "-t", "raw", "-");
                if (job.Stopped)
                    throw new OperationCanceledException();
                var espeakErrors = espeak.StandardError.ReadToEndAsync();
                sox.StandardError.ReadToEndAsync();
                var pipe = Task.Run(() =>
                {
                    try { espeak.StandardOutput.BaseStream.CopyTo(sox.StandardInput.BaseStream); }
                    catch (IOException) { }
                    finally { try { sox.StandardInput.Close(); } catch (IOException) { } }
                });
                byte[] input = Encoding.UTF8.GetBytes(text ?? "");
                try
                {
                    espeak.StandardInput.BaseStream.Write(input, 0, input.Length);
                    espeak.StandardInput.Close();
                }
                catch (IOException) { }

                var buffer = new byte[6400];
                int read;
                while ((read = sox.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (firstByteMs < 0)
                        firstByteMs = watch.ElapsedMilliseconds;
                    var chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);
                    audio.Append(chunk);
                }
                pipe.Wait();
                espeak.WaitForExit();
                sox.WaitForExit();
                if (job.Stopped)
                    throw new OperationCanceledException();
                if (espeak.ExitCode != 0 || firstByteMs < 0)
                    error = "espeak-ng voice '" + voice + "' gave no audio: " + espeakErrors.Result.Trim();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                error = "speech synthesis failed: " + ex.Message;
            }
            finally
            {
                lock (jobs)
                {
                    jobs.Remove(job);
                    foreach (var process in job.Processes)
                        process.Dispose();
                }
            }

            SpeechSynthesisResult result;
            if (error == null && !job.Stopped)
            {
                result = new SpeechSynthesisResult(resultId, ResultReason.SynthesizingAudioCompleted, audio);
                result.Properties.SetProperty(PropertyId.SpeechServiceResponse_SynthesisFirstByteLatencyMs, firstByteMs.ToString());
                result.Properties.SetProperty(PropertyId.SpeechServiceResponse_SynthesisFinishLatencyMs, watch.ElapsedMilliseconds.ToString());
                audio.Finish();
                SynthesisCompleted?.Invoke(this, new SpeechSynthesisEventArgs(result));
            }
            else
            {
                result = new SpeechSynthesisResult(resultId, ResultReason.Canceled, audio);
                result.CancellationReason = job.Stopped ? CancellationReason.CancelledByUser : CancellationReason.Error;
                result.ErrorCode = job.Stopped ? CancellationErrorCode.NoError : CancellationErrorCode.RuntimeError;
                result.ErrorDetails = error ?? "";
                audio.Finish();
                SynthesisCanceled?.Invoke(this, new SpeechSynthesisEventArgs(result));
            }
        }

        private Process Run(Job job, string file, params string[] arguments)
        {
            var psi = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in arguments)
                psi.ArgumentList.Add(argument);
            var process = Process.Start(psi);
            lock (jobs)
                job.Processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            StopSpeakingAsync();
            disposed = true;
        }
    }
}
