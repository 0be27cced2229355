/*
 * Synthesizes mono sample buffers at a fixed 22,050 Hz rate: a drum-and-bass loop whose timing
 * comes from a BPM, and a half-second two-tone horn. Both are built sample by sample and kept
 * within -1 to 1, the loop by clamping and the horn by its amplitudes and envelope. Clip wraps
 * either buffer in an AudioClip. Noise supplies repeatable pseudo-random values, so the same index
 * always yields the same hiss.
 */
using UnityEngine;
namespace MineRex.Vehicles
{
    /// <summary>The car radio's own electro loop and the horn, synthesized in code at a given BPM.</summary>
    public static class BeatSynth
    {
        public const int SampleRate = 22050;
        /// <summary>
        /// Bass pitches in Hz, one per step of the eight-step pattern; zero entries are rests that
        /// add no bass.
        /// </summary>
        static readonly float[] Bass = { 55f, 0f, 55f, 65.4f, 0f, 49f, 0f, 55f };

        public static float[] Loop(float bpm, int bars)
        {
            float beat = 60f / bpm, sixteenth = beat * .5f;
            // The length covers bars × 4 beats: at 92 BPM and 4 bars that is 16 × 0.652 s × 22050,
            // about 230,087 samples.
            int count = Mathf.CeilToInt(bars * 4 * beat * SampleRate);
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)SampleRate, inBeat = t % beat;
                int bar = Mathf.FloorToInt(t / beat) % 4;
                float inSix = t % sixteenth;
                int step = Mathf.FloorToInt(t / sixteenth) % 8;
                float value = 0f;
                if (bar == 0 || bar == 2 || (step == 3 && inSix < .15f))
                {
                    // The kick pitch falls from 140 Hz toward 50 Hz as the hit ages, timed from
                    // the beat start or from the start of step 3's extra hit.
                    float thump = bar == 0 || bar == 2 ? inBeat : inSix, frequency = 50f + 90f * Mathf.Exp(-30f * thump);
                    value += Mathf.Sin(Mathf.PI * 2f * frequency * thump) * Mathf.Exp(-9f * thump) * .6f;
                }
                if (bar == 1 || bar == 3) value += Noise(i) * Mathf.Exp(-22f * inBeat) * .28f;
                // The offset index gives a hiss that does not follow the other noise value at the
                // same sample.
                value += Noise(i * 7 + 3) * Mathf.Exp(-90f * inSix) * .08f;
                float note = Bass[step];
                if (note > 0f)
                {
                    // The envelope rises to full over the first 1/200 s of each step so the note
                    // starts without a jump, then decays.
                    float envelope = Mathf.Min(1f, inSix * 200f) * Mathf.Exp(-3f * inSix);
                    value += Mathf.Sin(Mathf.PI * 2f * note * t) * envelope * .32f;
                }
                samples[i] = Mathf.Clamp(value, -1f, 1f);
            }
            return samples;
        }

        public static float[] Horn()
        {
            int count = SampleRate / 2;
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                // The envelope ramps up over 1/60 s and down over the last 1/40 s; the two squares
                // sum to at most 0.4.
                float t = i / (float)SampleRate, envelope = Mathf.Min(1f, t * 60f) * Mathf.Min(1f, (.5f - t) * 40f);
                float square = Mathf.Sign(Mathf.Sin(Mathf.PI * 2f * 400f * t)) * .2f + Mathf.Sign(Mathf.Sin(Mathf.PI * 2f * 500f * t)) * .2f;
                samples[i] = square * envelope;
            }
            return samples;
        }

        public static AudioClip Clip(string name, float[] samples)
        {
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static float Noise(int index)
        {
            unchecked
            {
                uint value = (uint)(index * 747796405 + 2891336453);
                value = (value >> ((int)(value >> 28) + 4) ^ value) * 277803737u;
                value = (value >> 22) ^ value;
                // Dividing by 2^32 maps the hash to 0 to 1, then to roughly -1 to 1.
                return (value / 4294967296f) * 2f - 1f;
            }
        }
    }
}
