using System;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// A footstep, synthesised — so the game has sound before any recorded asset exists.
    ///
    /// A thud is noise through a low-pass with a short attack: the heel arrives first, the toes a fraction of a second
    /// later, quieter and shorter — that is what makes a step sound placed rather than generic.
    /// </summary>
    public static class FootstepSynth
    {
        /// <summary>Samples per second of the generated clip.</summary>
        public const int SampleRate = 22050;
        public const float Duration = 0.12f;

        /// <summary>How quickly the noise turns into its own average: low is smoother.</summary>
        private const float LowPass = 0.12f;

        /// <summary>First fraction of a second, so a step never starts on a click.</summary>
        private const float Attack = 0.003f;
        private const float HeelDecay = 60f;
        private const float ToeDelay = 0.045f;
        private const float ToeLevel = 0.45f;
        private const float ToeDecay = 90f;
        private const float Peak = 0.6f;

        public static float[] CreateThudSamples(int seed = 1)
        {
            // About 22050 × 0.12 = 2646 samples. Rounding up never cuts the last partial sample.
            int count = Mathf.CeilToInt(SampleRate * Duration);
            var samples = new float[count];
            // A seeded generator makes the same seed give identical samples. Different seeds give
            // the different variants.
            var random = new System.Random(seed);
            float smooth = 0f;
            float largest = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)SampleRate;
                float white = (float)(random.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass: each sample moves 12% of the way toward the new noise value.
                smooth += LowPass * (white - smooth);
                float heel = Envelope(t, HeelDecay);
                // The toe starts 45 ms after the heel, at 0.45 of its level, and decays faster.
                float toe = t >= ToeDelay ? Envelope(t - ToeDelay, ToeDecay) * ToeLevel : 0f;
                samples[i] = smooth * (heel + toe);
                largest = Mathf.Max(largest, Mathf.Abs(samples[i]));
            }

            // Normalises the loudest sample to 0.6. The check avoids dividing by zero when all
            // samples are silent.
            if (largest > 0f)
            {
                for (int i = 0; i < count; i++) { samples[i] = samples[i] / largest * Peak; }
            }

            return samples;
        }

        public static AudioClip CreateThud(int seed = 1)
        {
            float[] samples = CreateThudSamples(seed);
            // Mono and not streamed. The seed in the name tells the variants apart.
            var clip = AudioClip.Create($"FootstepThud_{seed}", samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static float Envelope(float t, float decay)
        {
            // A 3 ms linear ramp (about 66 samples) times an exponential fall. At decay 60 the
            // heel drops to 1/e after about 17 ms.
            return Mathf.Clamp01(t / Attack) * Mathf.Exp(-decay * t);
        }
    }
}
