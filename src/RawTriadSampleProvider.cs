/*
 * Serves a fixed float buffer as a one-channel sample source. Read copies from a cursor that only
 * moves forward, returns fewer samples at the end, and returns zero once the buffer is used up.
 */
using System;
using NAudio.Wave;

namespace GuitarTrainerGUI
{
    // Plays a prebuilt mono float buffer once, to its end
    public class RawTriadSampleProvider : ISampleProvider
    {
        private readonly float[] buffer;
        private int position;

        public WaveFormat WaveFormat { get; }

        public RawTriadSampleProvider(float[] buffer, int sampleRate)
        {
            this.buffer = buffer;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        }

        public int Read(float[] samples, int offset, int count)
        {
            // For example, with a 1000-sample buffer, position 900 and count 256, only 100 samples
            // are copied.
            int available = Math.Min(count, buffer.Length - position);
            Array.Copy(buffer, position, samples, offset, available);
            position += available;
            return available;
        }
    }
}
