using UnityEngine;

namespace MineRex.Stadium
{
    /// <summary>
    /// The arithmetic of the stadium's light show as plain functions: splitting the engine's
    /// spectrum into bass, mids and highs, the hue of each light, peak normalising and beat
    /// detection.
    /// </summary>
    public static class LightShowMath
    {
        // The upper bounds of the three bands, in hertz.
        public const float BassMaxHz = 150f;
        public const float MidMaxHz = 2000f;
        public const float HighMaxHz = 12000f;

        /// <summary>
        /// The average of the spectrum bins that fall into each of the three bands.
        /// </summary>
        public static Vector3 Bands(float[] spectrum, float sampleRate)
        {
            if (spectrum == null || spectrum.Length == 0 || sampleRate <= 0f)
                return Vector3.zero;

            // Unity's spectrum covers 0 to half the sample rate, so at 48000 Hz and 512 bins each
            // bin spans 46.875 Hz.
            float hzPerBin = sampleRate * 0.5f / spectrum.Length;
            float bass = 0f, mid = 0f, high = 0f;
            int bassN = 0, midN = 0, highN = 0;
            for (int i = 0; i < spectrum.Length; i++)
            {
                // A bin is classed by its centre, so at 46.875 Hz per bin, bins 0 to 2 (centres up
                // to about 117 Hz) count as bass.
                float hz = (i + 0.5f) * hzPerBin;
                // Bins at or above HighMaxHz are counted in no band.
                if (hz < BassMaxHz) { bass += spectrum[i]; bassN++; }
                else if (hz < MidMaxHz) { mid += spectrum[i]; midN++; }
                else if (hz < HighMaxHz) { high += spectrum[i]; highN++; }
            }
            return new Vector3(
                bassN > 0 ? bass / bassN : 0f,
                midN > 0 ? mid / midN : 0f,
                highN > 0 ? high / highN : 0f);
        }

        /// <summary>
        /// The colour of one light. Every head gets its own hue offset, the wheel drifts slowly
        /// with time, and each beat moves it on a further step.
        /// </summary>
        public static float Hue(float time, int index, int count, int beatStep)
        {
            // The spread adds at most half a turn of the wheel, so neighbouring lights stay
            // clearly apart in hue.
            float spread = count > 0 ? index / (float)count : 0f;
            // One beat moves hue 0.13, and the time term drifts one full turn every 25 seconds.
            return Mathf.Repeat(time * 0.04f + spread * 0.5f + beatStep * 0.13f, 1f);
        }

        /// <summary>
        /// Divides by a slowly decaying peak, so a value reads as 0-1 regardless of the song's
        /// mastering: a track that peaks low still drives the show at full strength.
        /// </summary>
        public sealed class Normalizer
        {
            private float _peak;

            public float Apply(float value, float deltaTime)
            {
                // The peak decays slowly, so a quieter chorus still reads as loud.
                _peak = Mathf.Max(value, _peak * Mathf.Exp(-deltaTime / 4f), 0.0001f);
                // The 0.0001 floor in the peak keeps this from dividing by zero during silence.
                return Mathf.Clamp01(value / _peak);
            }
        }

        /// <summary>
        /// A beat on a 0-1 energy stream: now clearly above the slow running average, and not
        /// within the cooldown of the previous one.
        /// </summary>
        public sealed class BeatDetector
        {
            public const float Cooldown = 0.2f;
            public const float Ratio = 1.35f;

            private float _average;
            /// <summary>
            /// Starting above Cooldown lets the very first frame already count as a beat.
            /// </summary>
            private float _sinceBeat = 10f;

            public bool Update(float energy, float deltaTime)
            {
                _sinceBeat += deltaTime;
                // The test uses the average from before this frame, so a spike does not raise its
                // own threshold. The +0.05 stops tiny noise from firing beats when the average is
                // near 0.
                bool beat = energy > _average * Ratio + 0.05f && _sinceBeat >= Cooldown;
                // The average follows energy with a time constant of 0.4 s, which is independent
                // of the frame rate.
                _average = Mathf.Lerp(_average, energy, 1f - Mathf.Exp(-deltaTime * 2.5f));
                if (beat) _sinceBeat = 0f;
                return beat;
            }
        }
    }
}
