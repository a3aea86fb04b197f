/*
 * Exercises LoopbackAudioCapture through Append and TakeNew. Float input becomes 16-bit samples,
 * and each TakeNew returns only the bytes added since the last call, with a cursor that counts
 * every byte. A reader that falls behind gets only the latest two seconds.
 */
using System;
using NAudio.Wave;
using Xunit;

namespace ScreenConsole.Tests
{
    public class LoopbackAudioCaptureTests
    {
        [Fact]
        public void FloatIsClampedAndScaledTo16Bit()
        {
            // Each float is clamped to ±1 and scaled by 32767 with rounding: 0.5 gives 16383.5,
            // which becomes 16384; 1.5 clamps to 32767; 0.25 gives 8191.75, which becomes 8192.
            float[] input = { 0.5f, -1.0f, 1.5f, 0.25f };
            byte[] bytes = new byte[16];
            Buffer.BlockCopy(input, 0, bytes, 0, 16);
            LoopbackAudioCapture capture = new LoopbackAudioCapture();
            capture.Append(bytes, 16, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
            AudioCaptureResult result = capture.TakeNew();
            short[] output = new short[4];
            Buffer.BlockCopy(result.Bytes, 0, output, 0, 8);
            Assert.Equal(new short[] { 16384, -32767, 32767, 8192 }, output);
            Assert.Equal(48000, result.SampleRate);
            Assert.Equal(2, result.Channels);
        }

        [Fact]
        public void TakeNewReturnsOnlyWhatIsNew()
        {
            WaveFormat pcm = new WaveFormat(44100, 16, 1);
            LoopbackAudioCapture capture = new LoopbackAudioCapture();
            Assert.Null(capture.TakeNew());
            capture.Append(new byte[] { 1, 2, 3, 4 }, 4, pcm);
            Assert.Equal(4, capture.TakeNew().Cursor);
            Assert.Null(capture.TakeNew());
            // Only the first 2 of these 4 bytes count, and the 8-bit append adds nothing to the
            // next read, so the cursor moves from 4 to 6.
            capture.Append(new byte[] { 5, 6, 7, 8 }, 2, pcm);
            capture.Append(new byte[] { 9, 9 }, 2, new WaveFormat(44100, 8, 1));
            AudioCaptureResult result = capture.TakeNew();
            Assert.Equal(new byte[] { 5, 6 }, result.Bytes);
            Assert.Equal(6, result.Cursor);
        }

        [Fact]
        public void StalledReaderGetsTheLatestTwoSeconds()
        {
            // At 8000 Hz, 16-bit mono is 16000 bytes per second, so each append is one second
            // tagged in its first byte; after three appends the read starts at second 1, but the
            // cursor still counts all 48000 bytes.
            WaveFormat pcm = new WaveFormat(8000, 16, 1);
            LoopbackAudioCapture capture = new LoopbackAudioCapture();
            for (byte second = 0; second < 3; second += 1)
            {
                byte[] bytes = new byte[16000];
                bytes[0] = second;
                capture.Append(bytes, 16000, pcm);
            }
            AudioCaptureResult result = capture.TakeNew();
            Assert.Equal(32000, result.Bytes.Length);
            Assert.Equal(1, result.Bytes[0]);
            Assert.Equal(2, result.Bytes[16000]);
            Assert.Equal(48000, result.Cursor);
        }
    }
}
