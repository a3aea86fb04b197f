/*
 * Detects bass beats in chunks of 16-bit little-endian PCM. Each sample goes through two one-pole
 * low-pass filters, and their difference is taken as the bass signal. Squared energy is summed
 * over 20 ms windows, and Observe compares each window's RMS level with a running average and with
 * the previous window. Read needs consecutive buffers stamped with the time of their last frame.
 * State carries across calls, so a window may span two buffers. BeatAt, BeatIndex and IntervalMs
 * expose the latest beat time, a running count and a smoothed gap between beats.
 */
using System;

namespace ScreenConsole
{
    internal sealed class PanelChaseBeatDetector
    {
        private const int WindowMilliseconds = 20;
        private const int MinimumInterval = 220;
        private const int MaximumInterval = 1800;

        private int sampleRate;
        private int channels;
        private int samples;
        private double energy;
        private double average;
        private double previous;
        private readonly double[] lowPass = new double[2];
        private readonly double[] bassFloor = new double[2];

        internal long BeatAt { get; private set; }
        internal long BeatIndex { get; private set; }
        internal int IntervalMs { get; private set; }

        internal void Read(byte[] pcm, int rate, int channelCount, long now)
        {
            // Out-of-range input is dropped silently and leaves all state untouched.
            if (pcm == null || rate < 8000 || rate > 192000 || channelCount < 1 || channelCount > 2)
            {
                return;
            }
            // A change of rate or channel count clears every filter and window accumulator, so no
            // state built for one format carries into the next.
            if (sampleRate != rate || channels != channelCount)
            {
                sampleRate = rate;
                channels = channelCount;
                samples = 0;
                energy = average = previous = 0.0;
                Array.Clear(lowPass, 0, lowPass.Length);
                Array.Clear(bassFloor, 0, bassFloor.Length);
            }
            int frames = pcm.Length / (2 * channels);
            int windowSize = rate * WindowMilliseconds / 1000;
            // At 48000 Hz the window is 960 frames, lowAlpha is about 0.0207 and floorAlpha is
            // about 0.0046.
            double lowAlpha = 1.0 - Math.Exp(-2.0 * Math.PI * 160.0 / rate);
            double floorAlpha = 1.0 - Math.Exp(-2.0 * Math.PI * 35.0 / rate);
            int offset = 0;
            for (int frame = 0; frame < frames; frame += 1)
            {
                for (int channel = 0; channel < channels; channel += 1)
                {
                    // Reads a signed little-endian 16-bit value scaled to roughly -1..1; a
                    // trailing partial frame is never reached, because frames rounds down.
                    double sample = (short)(pcm[offset] | (pcm[offset + 1] << 8)) / 32768.0;
                    lowPass[channel] += lowAlpha * (sample - lowPass[channel]);
                    bassFloor[channel] += floorAlpha * (sample - bassFloor[channel]);
                    double bass = lowPass[channel] - bassFloor[channel];
                    energy += bass * bass + 0.1 * sample * sample;
                    offset += 2;
                }
                samples += 1;
                if (samples < windowSize)
                {
                    continue;
                }
                double level = Math.Sqrt(energy / (samples * channels));
                // Dates the window by its last frame: with 4800 frames at 48000 Hz and frame 959,
                // the result is now minus 80 ms.
                long timestamp = now - (frames - frame - 1) * 1000L / rate;
                Observe(level, timestamp);
                samples = 0;
                energy = 0.0;
            }
        }

        private void Observe(double level, long timestamp)
        {
            long gap = timestamp - BeatAt;
            // A beat needs at least 220 ms since the last one, a level above a fixed floor, above
            // 1.5 times the running average plus 0.003, and 15% above the previous window.
            if (gap >= MinimumInterval &&
                level > 0.009 &&
                level > average * 1.5 + 0.003 &&
                level > previous * 1.15)
            {
                // The first beat, or a gap over 1800 ms, sets IntervalMs to 0; otherwise the gap
                // is blended in, e.g. 0.7 × 600 + 0.3 × 500 = 570.
                IntervalMs = BeatAt > 0 && gap <= MaximumInterval ?
                    (IntervalMs == 0 ? (int)gap : (int)Math.Round(0.7 * gap + 0.3 * IntervalMs)) : 0;
                BeatAt = timestamp;
                BeatIndex += 1;
            }
            // The average moves only after the test, so each window is judged against the levels
            // before it.
            average += 0.1 * (level - average);
            previous = level;
        }
    }
}
