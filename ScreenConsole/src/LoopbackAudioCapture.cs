/*
 * What the default output device plays (WASAPI loopback), kept as the 16-bit PCM that
 * PanelChaseBeatDetector reads. Append runs on NAudio's thread, TakeNew on the UI timer: one lock.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ScreenConsole
{
    internal sealed class LoopbackAudioCapture : IDisposable
    {
        // A stalled reader gets only the latest two seconds; older sound is no use for beats.
        private const int HeldSeconds = 2;

        private readonly object gate = new object();
        private WasapiLoopbackCapture capture;
        private byte[] held = new byte[0];
        private int heldCount;
        private int sampleRate;
        private int channels;
        private long cursor;

        // A capture that ended by itself (device removed or switched) is reopened by Start.
        internal bool IsRunning
        {
            get { return capture != null && capture.CaptureState != CaptureState.Stopped; }
        }

        internal bool Start()
        {
            if (IsRunning)
            {
                return true;
            }
            Stop();
            WasapiLoopbackCapture created = null;
            try
            {
                created = new WasapiLoopbackCapture();
                created.DataAvailable += delegate(object sender, WaveInEventArgs e)
                {
                    Append(e.Buffer, e.BytesRecorded, created.WaveFormat);
                };
                created.StartRecording();
                capture = created;
                return true;
            }
            catch (Exception)
            {
                // No output device, or Mono without COM (DllNotFoundException: ole32).
                created?.Dispose();
                return false;
            }
        }

        internal void Stop()
        {
            if (capture != null)
            {
                // Dispose also stops recording and waits for the capture thread.
                capture.Dispose();
                capture = null;
            }
            // Sound held from before a stop would pass for new after the next start.
            lock (gate)
            {
                heldCount = 0;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        internal void Append(byte[] buffer, int count, WaveFormat format)
        {
            // The shared-mode mix format comes as WAVEFORMATEXTENSIBLE.
            WaveFormat plain = format.AsStandardWaveFormat();
            bool isFloat = plain.Encoding == WaveFormatEncoding.IeeeFloat && plain.BitsPerSample == 32;
            if (!isFloat && !(plain.Encoding == WaveFormatEncoding.Pcm && plain.BitsPerSample == 16))
            {
                return;
            }
            int samples = count / (isFloat ? 4 : 2);
            lock (gate)
            {
                // Bytes held in one format must not be handed out under another's rate.
                if (plain.SampleRate != sampleRate || plain.Channels != channels)
                {
                    sampleRate = plain.SampleRate;
                    channels = plain.Channels;
                    held = new byte[sampleRate * channels * 2 * HeldSeconds];
                    heldCount = 0;
                }
                cursor += samples * 2L;
                // Over the cap the oldest sound goes: first from the input, then from what is held.
                int skip = Math.Max(0, samples - held.Length / 2);
                int drop = Math.Max(0, heldCount + (samples - skip) * 2 - held.Length);
                if (drop > 0)
                {
                    Buffer.BlockCopy(held, drop, held, 0, heldCount - drop);
                    heldCount -= drop;
                }
                for (int index = skip; index < samples; index += 1)
                {
                    int value = isFloat ?
                        (int)Math.Round(Math.Max(-1f, Math.Min(1f, BitConverter.ToSingle(buffer, index * 4))) * 32767.0) :
                        buffer[index * 2] | (buffer[index * 2 + 1] << 8);
                    held[heldCount] = (byte)value;
                    held[heldCount + 1] = (byte)(value >> 8);
                    heldCount += 2;
                }
            }
        }

        internal AudioCaptureResult TakeNew()
        {
            lock (gate)
            {
                if (heldCount == 0)
                {
                    return null;
                }
                AudioCaptureResult result = new AudioCaptureResult();
                result.Bytes = new byte[heldCount];
                Buffer.BlockCopy(held, 0, result.Bytes, 0, heldCount);
                result.SampleRate = sampleRate;
                result.Channels = channels;
                result.Cursor = cursor;
                heldCount = 0;
                return result;
            }
        }
    }
}
