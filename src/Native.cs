/*
 * Estimates the pitch of a sample block with YIN. It builds a normalised difference value for each
 * lag up to a bound, then takes the first lag that dips below the threshold, followed down to its
 * local minimum, or else the global minimum. Parabolic interpolation then refines that lag before
 * it is turned into a frequency. Confidence is one minus the chosen dip's value, and frequency
 * stays zero when confidence is zero.
 */
using System;

namespace GuitarTrainerGUI
{
    // Pitch detection (YIN, de Cheveigné & Kawahara 2002), in managed code
    public static class Native
    {
        private const double Threshold = 0.15;
        private const int MinFrequency = 50; // below the guitar's low E, bounds the lag search

        public static void DetectPitchYIN(float[] samples, int length, int sampleRate,
                                          out double frequency, out double confidence)
        {
            frequency = 0;
            confidence = 0;
            int window = length / 2;
            // Only the first half of the input is compared, so i + tau always stays inside the
            // samples. For example, 2048 samples at 48000 Hz give window 1024 and maxLag min(1024,
            // 960) = 960.
            int maxLag = Math.Min(window, sampleRate / MinFrequency);

            // Difference function, then cumulative-mean-normalised difference
            var diff = new double[maxLag];
            diff[0] = 1;
            double runningSum = 0;
            for (int tau = 1; tau < maxLag; tau++)
            {
                double sum = 0;
                for (int i = 0; i < window; i++)
                {
                    double delta = samples[i] - samples[i + tau];
                    sum += delta * delta;
                }
                runningSum += sum;
                // Each lag's sum is divided by the mean of the sums so far. Silence makes the
                // running sum zero, which gives 1, the value for no periodicity.
                diff[tau] = runningSum > 0 ? sum * tau / runningSum : 1;
            }

            // Absolute threshold: first dip below it, followed to its minimum; else the global minimum
            int best = -1;
            for (int tau = 2; tau < maxLag; tau++)
            {
                if (diff[tau] < Threshold)
                {
                    while (tau + 1 < maxLag && diff[tau + 1] < diff[tau]) tau++;
                    best = tau;
                    break;
                }
            }
            if (best < 0)
            {
                best = 2;
                for (int tau = 3; tau < maxLag; tau++)
                    if (diff[tau] < diff[best]) best = tau;
            }
            confidence = Math.Max(0, 1 - diff[best]);
            if (confidence == 0) return;

            // Parabolic interpolation for a sub-sample lag
            double lag = best;
            if (best + 1 < maxLag)
            {
                // best is at least 2, so best - 1 is a valid index.
                double before = diff[best - 1], at = diff[best], after = diff[best + 1];
                double curvature = before + after - 2 * at;
                // The parabola is used only when it opens upward. For example, before 0.3, at 0.1
                // and after 0.2 give curvature 0.3 and a shift of 0.1 / 0.6 ≈ 0.167. At lag 100
                // this gives 48000 / 100.167 ≈ 479.2 Hz.
                if (curvature > 0) lag += (before - after) / (2 * curvature);
            }
            frequency = sampleRate / lag;
        }
    }
}
