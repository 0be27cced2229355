using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Procedural sound for the khoomei: the drone and the hit are synthesised
    /// from sine waves and decays rather than loaded.
    ///
    /// A created <see cref="AudioClip"/> must be destroyed by its caller;
    /// nothing here retains it.
    /// </summary>
    public static class KhoomeiSynth
    {
        public const int SampleRate = 22050;

        /// <summary>
        /// A two-partial drone with a slowly drifting whistle overtone.
        /// </summary>
        public static float[] Drone(float seconds)
        {
            // Rounded up so a fractional length still gets its last sample, which makes 8 s give
            // 176,400 samples.
            int count = Mathf.CeilToInt(seconds * SampleRate);
            var samples = new float[count];
            float whistleCycles = 0f;

            for (int i = 0; i < count; i++)
            {
                float t = i / (float)SampleRate;
                // Phase goes 0..1 over the clip, so the whistle's drift makes exactly one cycle
                // per clip and stays continuous when the clip loops.
                float phase = i / (float)count;

                // Two stable partials, a fundamental and its octave, carry the drone.
                float drone = Mathf.Sin(Hz(110f) * t) * 0.35f
                    + Mathf.Sin(Hz(220f) * t) * 0.15f;

                // An overtone that drifts up and down over the clip — the whistle.
                float vibrato = 880f + 220f * Mathf.Sin(2f * Mathf.PI * phase);
                float whistle = Mathf.Sin(2f * Mathf.PI * whistleCycles) * 0.08f;
                whistleCycles = Mathf.Repeat(whistleCycles + vibrato / SampleRate, 1f);

                samples[i] = drone + whistle;
            }

            return samples;
        }

        private static float Hz(float value) => 2f * Mathf.PI * value;

        /// <summary>A short decaying tone — the sound of an accepted press.</summary>
        public static float[] Hit()
        {
            // 2205 samples at 22050 Hz is 0.1 s; the tone decays to about e^-4, near 2%, by the
            // end.
            int count = 2205; // 100 ms
            var samples = new float[count];

            for (int i = 0; i < count; i++)
            {
                float t = i / (float)SampleRate;
                float envelope = Mathf.Exp(-40f * t);
                samples[i] = Mathf.Sin(Hz(1600f) * t) * envelope * 0.5f;
            }

            return samples;
        }

        public static AudioClip Clip(string name, float[] samples)
        {
            // A mono clip that is not streamed; the sample rate here must match the one used to
            // compute the samples, or pitch and length would shift.
            var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);

            return clip;
        }
    }
}
