/*
 * Checks the native YIN pitch detector against synthetic sines and against silence. It also checks
 * that GuitarSynth.PreloadTriad builds chord buffers at both ends of the neck. The last test
 * briefly overwrites the shipped E6 sample with a stereo copy, compares the resulting buffer with
 * the mono result, and restores the mono file in a finally block.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace GuitarTrainerGUI.Tests
{
    public class PitchAndSampleTests
    {
        /// <summary>
        /// Each sample is 0.5·sin(2π·hz·i/48000), a half-amplitude sine at a 48 kHz sample rate.
        /// </summary>
        private static float[] Sine(double hz, int length)
        {
            var samples = new float[length];
            for (int i = 0; i < length; i++)
                samples[i] = (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / 48000));
            return samples;
        }

        [Theory]
        [InlineData(82.41)]   // low E
        [InlineData(659.26)]  // E5
        public void YinFindsAGuitarNoteWithinAFewCents(double hz)
        {
            // 7200 samples at 48 kHz is 150 ms, so even the low E at 82.41 Hz spans about 12
            // periods.
            Native.DetectPitchYIN(Sine(hz, 7200), 7200, 48000, out double frequency, out double confidence);

            // The error in cents is 1200·log2(found/expected); ±3 cents allows a frequency ratio
            // within about 0.17%.
            Assert.InRange(1200 * Math.Log2(frequency / hz), -3, 3);
            Assert.True(confidence > 0.95, $"confidence {confidence}");
        }

        [Fact]
        public void YinHasNoConfidenceInSilence()
        {
            // An all-zero buffer must give exactly zero confidence, not just a low value.
            Native.DetectPitchYIN(new float[7200], 7200, 48000, out _, out double confidence);
            Assert.Equal(0, confidence);
        }

        [Fact]
        public void PreloadTriadFindsTheShippedSamplesAtBothEndsOfTheNeck()
        {
            var c = ScaleBrain.GetMajorScale("C");
            foreach (double hz in new[] { 82.41, 1318.51 }) // E2 open string 6, E6 at fret 24
            {
                var triad = GuitarSynth.PreloadTriad("E", c, hz);
                Assert.True(triad != null, GuitarSynth.PreloadTriadLastError);
                // E is the third degree of C major, so its diatonic triad is E-G-B, labelled Em.
                Assert.Equal("Em", triad.ChordLabel);
                Assert.Equal(triad.TotalSamples, triad.AudioBuffer.Length);
            }

            // A stereo sample gives the same chord as the mono one: E6 is this chord's root
            string e6 = Path.Combine(AppContext.BaseDirectory, "piano_samples_48k", "E6.wav");
            var mono = GuitarSynth.PreloadTriad("E", c, 1318.51).AudioBuffer;
            string monoCopy = e6 + ".mono";
            // The copy keeps the original mono file, so it can be put back afterwards.
            File.Copy(e6, monoCopy, true);
            try
            {
                // The reader opens the copy because e6 itself is being overwritten by the stereo
                // version.
                using (var reader = new WaveFileReader(monoCopy))
                    WaveFileWriter.CreateWaveFile(e6, new MonoToStereoSampleProvider(reader.ToSampleProvider()).ToWaveProvider());
                // The buffers are compared element by element, so the stereo sample must come out
                // exactly as the mono one did.
                Assert.Equal(mono, GuitarSynth.PreloadTriad("E", c, 1318.51).AudioBuffer);
            }
            finally
            {
                // The move overwrites the stereo file and restores the mono original, even when
                // the assertion throws.
                File.Move(monoCopy, e6, true);
            }
        }
    }
}
