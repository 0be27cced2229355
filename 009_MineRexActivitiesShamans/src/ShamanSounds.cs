/*
 * Builds every game sound in code as mono float samples at one fixed rate and turns each into a
 * Unity AudioClip on first request. Get checks a static cache keyed by sound id; on a miss it
 * calls Create, which runs Samples, scales the result with Limit and uploads it to a new clip.
 * Samples picks a recipe per id from two switches, built from the Tone and Noise generators and
 * summed with Mix. Unmatched ids fall through to a fallback note.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    // Every sound of the game, synthesised.
    public static class ShamanSounds
    {
        /// <summary>
        /// Sound ids are bytes from 0 to 17, and Count equals the number of ids.
        /// </summary>
        public const byte Whistle   = 0;
        public const byte Creak     = 1;
        public const byte Bell      = 2;
        public const byte Drum      = 3;
        public const byte Laugh     = 4;
        public const byte Good      = 5; // positive answer
        public const byte Bad       = 6; // negative answer
        public const byte OffBeat   = 7;
        public const byte Wasted    = 8;
        public const byte LairMoved = 9;
        public const byte Sealed    = 10;
        public const byte Warning   = 11;
        public const byte Hunt      = 12;
        public const byte Relief    = 13;
        public const byte Heartbeat = 14;
        public const byte Step      = 15;
        public const byte Drag      = 16;
        public const byte Drone     = 17;
        public const byte Count     = 18;

        /// <summary>
        /// Shared by the generators and by AudioClip.Create, so durations become sample counts from
        /// it: 0.5 seconds is ceil(0.5 × 22050) = 11025 samples.
        /// </summary>
        private const int SampleRate = 22050;

        /// <summary>
        /// Static, so one clip per id is shared by every caller for the life of the app domain.
        /// </summary>
        private static readonly Dictionary<byte, AudioClip> Clips = new();

        public static AudioClip Get(byte sound)
        {
            // A destroyed Unity clip compares equal to null, so a stale cache entry falls through
            // and is rebuilt.
            if (Clips.TryGetValue(sound, out var clip) && clip != null) return clip;

            clip = Create(sound);
            Clips[sound] = clip;
            return clip;
        }

        /// <summary>
        /// Returns a fresh, unscaled array on each call, so its peak can pass 1 until Limit runs.
        /// </summary>
        public static float[] Samples(byte sound)
        {
            switch (sound)
            {
                case Whistle:
                    // The sine envelope makes the pitch rise from 900 Hz at t = 0 to 1700 Hz at t
                    // = 0.5, then fall back as the volume fades out.
                    return Tone(0.7f, t => Mathf.Lerp(900f, 1700f, Mathf.Sin(t * Mathf.PI)), t => Mathf.Sin(t * Mathf.PI) * 0.35f);

                case Creak:
                    return Noise(0.5f, 0.08f, t => (0.5f + 0.5f * Mathf.Sin(t * 60f)) * (1f - t) * 0.5f, 3);

                case Bell:
                    return Tone(1.2f, _ => 1320f, t => Mathf.Exp(-4f * t) * 0.45f);

                case Drum:
                    return Tone(0.45f, t => Mathf.Lerp(110f, 60f, t), t => Mathf.Exp(-7f * t) * 0.8f);

                case Laugh:
                    return Tone(1.4f, t => 300f + 120f * Mathf.Sin(t * 50f), t => (Mathf.Sin(t * 30f) > 0f ? 0.4f : 0.05f) * (1f - t));

                case Good:
                    // The pitch steps from 660 Hz to 990 Hz at the clip's midpoint.
                    return Tone(0.5f, t => t < 0.5f ? 660f : 990f, t => (1f - t) * 0.35f);

                case OffBeat:
                    // The two tones are 12 Hz apart, so their sum beats 12 times a second under
                    // the noise burst.
                    return Mix(
                        Tone(0.45f, _ => 187f, t => Mathf.Exp(-5f * t) * 0.3f),
                        Tone(0.45f, _ => 199f, t => Mathf.Exp(-5f * t) * 0.3f),
                        Noise(0.45f, 0.6f, t => Mathf.Exp(-9f * t) * 0.35f, 11));

                case Wasted:
                    return Noise(0.4f, 0.55f, t => Mathf.Exp(-8f * t) * 0.5f, 12);

                case LairMoved:
                    return Mix(
                        Noise(2.4f, 0.04f, t => Mathf.Pow(Mathf.Sin(t * Mathf.PI), 2f) * 0.9f, 13),
                        Tone(2.4f, t => Mathf.Lerp(190f, 150f, t), t => Mathf.Pow(Mathf.Sin(t * Mathf.PI), 2f) * 0.18f));

                case Sealed:
                    // A major chord, slow and long.
                    return Mix(
                        Tone(2.2f, _ => 220f, t => Mathf.Exp(-1.8f * t) * 0.28f),
                        Tone(2.2f, _ => 277.2f, t => Mathf.Exp(-1.8f * t) * 0.22f),
                        Tone(2.2f, _ => 329.6f, t => Mathf.Exp(-1.8f * t) * 0.2f));
            }

            switch (sound)
            {
                case Warning:
                    // A rising, uneasy pulse.
                    return Mix(
                        Tone(1.8f, t => Mathf.Lerp(110f, 520f, t * t), t => t * t * 0.4f),
                        Noise(1.8f, 0.08f, t => t * t * 0.7f, 14));

                case Hunt:
                    // A drum with a burst of noise over it.
                    return Mix(
                        Tone(1.4f, t => Mathf.Lerp(62f, 34f, t), t => Mathf.Exp(-3f * t) * 0.9f),
                        Noise(0.5f, 0.2f, t => Mathf.Exp(-8f * t) * 0.6f, 15));

                case Relief:
                    // A long falling tone with nothing under it.
                    return Tone(1.6f, t => Mathf.Lerp(420f, 210f, t), t => Mathf.Sin(t * Mathf.PI) * 0.2f);

                case Heartbeat:
                    // Two beats, the second lower: dum - dum.
                    return Mix(
                        Tone(0.8f, _ => 62f, t => t < 0.18f ? Mathf.Sin(t / 0.18f * Mathf.PI) * 0.9f : 0f),
                        Tone(0.8f, _ => 55f, t => t > 0.30f && t < 0.5f ? Mathf.Sin((t - 0.3f) / 0.2f * Mathf.PI) * 0.65f : 0f));

                case Step:
                    // One step: a thud and a scrape, nothing more.
                    return Mix(
                        Tone(0.2f, t => Mathf.Lerp(95f, 48f, t), t => Mathf.Exp(-16f * t) * 0.9f),
                        Noise(0.2f, 0.3f, t => Mathf.Exp(-22f * t) * 0.25f, 16));

                case Drag:
                    // Something heavy sliding down.
                    return Noise(0.8f, 0.22f, t => Mathf.Sin(t * Mathf.PI) * (0.55f + 0.45f * Mathf.Sin(t * 44f)) * 0.45f, 17);

                case Drone:
                    // Very low and unbroken.
                    // Eight seconds, looped; no turning point, no melody to learn.
                    return DroneLoop();
            }

            // An unknown sound is a plain low note, never silence: a missing clip is audible.
            return Tone(0.5f, t => t < 0.5f ? 300f : 200f, t => (1f - t) * 0.35f);
        }

        // Eight seconds of shifting hiss under a very low pulsation.
        // The amplitude moves with the period, so the loop holds no jump to hear.
        private static float[] DroneLoop()
        {
            // 22050 × 8 = 176400 samples.
            const int Length = SampleRate * 8;
            var data = new float[Length];

            // The fixed seed makes the drone identical on every run.
            var random = new System.Random(18);
            float hiss = 0f;

            for (int i = 0; i < Length; i++)
            {
                float time = i / (float)SampleRate;
                float phase = time / 8f; // 0→1 over the whole period

                // The swell runs from 0.1 to 1.0 and equals 0.55 at both phase 0 and phase 1, so
                // the volume matches at the loop point.
                var swell = 0.55f + 0.45f * Mathf.Sin(phase * 2f * Mathf.PI * 2f); // twice per period
                // A one-pole low-pass on white noise with a small coefficient, which keeps the
                // hiss quiet; it is scaled by 9 below to make up for that.
                hiss += 0.015f * ((float)(random.NextDouble() * 2 - 1) - hiss);

                // Two low frequencies layered under the hiss.
                var tone = Mathf.Sin(2f * Mathf.PI * 55f * time) * 0.22f + Mathf.Sin(2f * Mathf.PI * 82.5f * time) * 0.12f;

                // 55 Hz and 82.5 Hz complete 440 and 660 whole cycles in eight seconds, so the
                // tone restarts in phase when the loop wraps.
                data[i] = tone * swell + hiss * 9f * swell;
            }

            return data;
        }

        // Scale the whole signal down when its peak would clip.
        public static float[] Limit(float[] samples)
        {
            float peak = 0;
            // An empty array leaves the peak at 0, and the samples come back unchanged.
            foreach (var sample in samples) peak = Mathf.Max(peak, Mathf.Abs(sample));

            if (peak > 0.95f)
            {
                // A peak of 1.9 gives a scale of 0.5. The array is scaled in place and the same
                // instance is returned.
                var scale = 0.95f / peak;
                for (int i = 0; i < samples.Length; i++) samples[i] *= scale;
            }

            return samples;
        }

        private static AudioClip Create(byte sound)
        {
            var samples = Limit(Samples(sound));
            // The clip is named from the numeric id, for example "Shaman_12", with one channel and
            // no streaming.
            var clip = AudioClip.Create("Shaman_" + sound, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            // Keeps Resources.UnloadUnusedAssets from freeing the clip, so the cached reference
            // stays usable.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        private static float[] Mix(params float[][] parts)
        {
            int length = 0;
            // The output is as long as the longest part. For Hunt, the 11025-sample noise only
            // covers the start of the 30870-sample tone.
            foreach (var part in parts) length = Mathf.Max(length, part.Length);

            var data = new float[length];
            foreach (var part in parts)
                for (int i = 0; i < part.Length; i++) data[i] += part[i];

            return data;
        }

        private static float[] Tone(float seconds, Func<float, float> frequency, Func<float, float> envelope)
        {
            int length = Mathf.CeilToInt(seconds * SampleRate);
            var data = new float[length];

            float phase = 0;
            for (int i = 0; i < length; i++)
            {
                // t runs from 0 up to, but not including, 1 across the clip, and both callbacks
                // are given this t.
                float t = i / (float)length;
                // Phase is built up step by step instead of computed as sin(2πft), so a frequency
                // change, such as Good's jump at the midpoint, keeps the wave continuous.
                phase += 2f * Mathf.PI * frequency(t) / SampleRate;
                data[i] = Mathf.Sin(phase) * envelope(t);
            }

            return data;
        }

        private static float[] Noise(float seconds, float lowPass, Func<float, float> envelope, int seed)
        {
            int length = Mathf.CeilToInt(seconds * SampleRate);
            var data = new float[length];

            // Each sound uses its own fixed seed, so its noise is the same every time.
            var random = new System.Random(seed);
            float previous = 0;

            for (int i = 0; i < length; i++)
            {
                float t = i / (float)length;
                // One-pole low-pass: a lowPass of 0.04 gives a dull rumble and 0.6 a bright hiss.
                // Filtering makes the noise quieter, which is why it is multiplied by 4.
                previous += lowPass * ((float)(random.NextDouble() * 2 - 1) - previous);
                data[i] = previous * 4f * envelope(t);
            }

            return data;
        }
    }
}
