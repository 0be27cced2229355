/*
 * Synthesises two seamless 8-second mono loops at 22050 Hz: low-passed noise with slow gusts, and
 * sparse high-pitched trills. Each is returned as a plain float array scaled to a 0.7 peak by
 * Normalize. CreateClip wraps any such array in a Unity AudioClip. Output is deterministic for a
 * given seed because each generator creates its own System.Random.
 */
using System;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Процедурные петли ветра и сверчков: WAV-данные в коде, без ассетов.
    /// Чистый сэмплер + упаковка в AudioClip.
    /// </summary>
    public static class AmbientSynth
    {
        /// <summary>
        /// Shared by both generators and CreateClip, so arrays and clips agree on rate; 22050 × 8
        /// gives 176400 samples per loop.
        /// </summary>
        public const int SampleRate = 22050;

        /// <summary>Длина петли — кратное ветру и сверчкам.</summary>
        public const float LoopSeconds = 8f;

        // Ветер: шумовой поток, чуть более яркий, чем коричневый шум.
        private const float WindLowPass = 0.02f;
        private const float GustSpeed = 0.25f; // Гц
        // Сверчки: тональный трель, настолько редкий, чтобы не превратиться в комариную сирену.
        private const float CricketFrequency = 4400f;
        /// <summary>
        /// Over one 0.25 s trill, a 32 Hz envelope yields 8 positive half-wave pulses.
        /// </summary>
        private const float ChirpRate = 32f; // Гц тональной огибающей
        private const float TrillSeconds = 0.25f;
        private const float TrillPeriod = 0.9f;

        /// <summary>Пик и ветра, и сверчков в клипе: звук природы идёт фоном к музыке.</summary>
        private const float Peak = 0.7f;

        /// <summary>Ветер: негромкий рокот с медленными порывами.</summary>
        public static float[] WindSamples(int seed = 1)
        {
            int count = Mathf.CeilToInt(SampleRate * LoopSeconds);
            // A quarter second of extra noise past the loop end (5512 samples after integer
            // division) is generated so it can be crossfaded into the loop start.
            int fade = SampleRate / 4;
            var raw = new float[count + fade];
            var random = new System.Random(seed);
            float state = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                float t = i / (float)SampleRate;
                // One-pole low-pass: state moves 2% of the way toward each new white-noise value
                // in [-1, 1), which smooths it into a rumble.
                state += WindLowPass * ((float)(random.NextDouble() * 2 - 1) - state);
                // The gain swings between 0.2 and 1.0. The cycle count is rounded to whole cycles
                // (8 × 0.25 = 2), so the swell returns to its starting phase at the loop seam.
                float gust = 0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * Mathf.Round(LoopSeconds * GustSpeed) * t / LoopSeconds);
                raw[i] = state * gust;
            }

            var samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                if (i < fade)
                {
                    float k = i / (float)fade;
                    // At i = 0 the output is raw[count], the sample right after raw[count − 1], so
                    // the loop's last sample wraps into a continuation. By i = fade − 1 the weight
                    // is almost entirely on raw[i].
                    samples[i] = raw[i] * k + raw[count + i] * (1 - k);
                }
                else
                {
                    samples[i] = raw[i];
                }
            }

            Normalize(samples);
            return samples;
        }

        /// <summary>Сверчки: редкие короткие трели высокочастотного тона.</summary>
        public static float[] CricketSamples(int seed = 2)
        {
            int count = Mathf.CeilToInt(SampleRate * LoopSeconds);
            var samples = new float[count];
            var random = new System.Random(seed);
            float nextChirp = 0f;
            float chirpStart = -1f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)SampleRate;
                if (t >= nextChirp)
                {
                    chirpStart = t;
                    // Gaps between trill starts are 0.9 × (0.7 + [0, 0.6)), i.e. 0.63 to 1.17 s.
                    // The 0.7 here is the Peak constant, so changing Peak also changes the
                    // spacing.
                    nextChirp = t + TrillPeriod * (Peak + (float)random.NextDouble() * 0.6f);
                }

                float local = t - chirpStart;
                // The last 0.25 s of the loop is always silent, so the wrap to the first sample
                // (whose burst is sin(0) = 0) lands in silence.
                if (chirpStart < 0f || local > TrillSeconds || t > LoopSeconds - TrillSeconds)
                {
                    continue;
                }

                // Negative half-waves are clipped to zero and the pulse is squared, which gives
                // soft-edged ticks rather than a steady tone.
                float burst = Mathf.Max(0f, Mathf.Sin(2 * Mathf.PI * ChirpRate * local));
                float tone = Mathf.Sin(2 * Mathf.PI * CricketFrequency * t);
                samples[i] = tone * burst * burst;
            }

            Normalize(samples);
            return samples;
        }

        public static AudioClip CreateClip(string name, float[] samples)
        {
            // Creates a mono, non-streamed clip at SampleRate whose length equals the sample
            // count.
            var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static void Normalize(float[] samples)
        {
            float peak = 0f;
            foreach (float s in samples)
            {
                peak = Mathf.Max(peak, Mathf.Abs(s));
            }

            // An all-zero array is left unchanged, which avoids dividing by a zero peak.
            if (peak <= 0f)
            {
                return;
            }

            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = samples[i] / peak * Peak;
            }
        }
    }
}
