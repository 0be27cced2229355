/*
 * Defines the kinds of tolob sound, the rules for their pitch, loudness, syllable count and
 * triggering, and a small synthesizer that builds mono sample arrays at SampleRate.
 * TolobVoiceSynth shapes voice sounds by feeding a sawtooth-plus-noise source through three
 * state-variable resonators tuned to vowel formants. It then joins the syllables with silent gaps
 * and normalizes the result to Peak. TolobSounds.ClipFor calls PitchFor and SamplesFor and wraps
 * the samples in a cached AudioClip. The trigger helpers compare a previous value with the current
 * one, so a sound fires only on the transition.
 */
using System;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>Что за звук толоба.</summary>
    public enum TolobSoundKind : byte
    {
        /// <summary>
        /// Values are implicit ordinals, so inserting a member shifts every later byte value;
        /// TolobSounds builds its cache key from the member name.
        /// </summary>
        Spit,
        Hit,
        Fall,
        Ask,
        Laugh,
        Shout,
        Grunt,
        Murmur,
    }

    /// <summary>
    /// Правила голоса толоба.
    /// </summary>
    public static class TolobVoiceRules
    {
        /// <summary>Номер занятия «смех».</summary>
        private const int LaughActivity = 15;

        /// <summary>Высота голоса роли с разбросом 0.92..1.08 по seed.</summary>
        public static float PitchFor(TolobRole role, int seed, TolobSoundTable table) =>
            table.PitchOf(role) * (0.92f + 0.16f * Mathf.Repeat(seed * 0.618f, 1f));

        /// <summary>Слоги речи по длине реплики (2..9).</summary>
        public static int SyllablesFor(int textLength) =>
            Mathf.Clamp(Mathf.RoundToInt(textLength / 3.2f), 2, 9);

        /// <summary>
        /// Слышно ли: слушатель не дальше <paramref name="hearDistance"/>.
        /// </summary>
        public static bool IsAudible(float distance, float hearDistance) =>
            distance <= hearDistance;

        /// <summary>Пауза между звуками одного толоба прошла.</summary>
        public static bool IsReady(float now, float readyAt) => now >= readyAt;

        /// <summary>Громкость вида звука: плевок тихий, крик громкий.</summary>
        public static float GainOf(TolobSoundKind kind) =>
            kind switch
            {
                TolobSoundKind.Spit => 0.45f,
                TolobSoundKind.Grunt => 0.6f,
                TolobSoundKind.Murmur => 0.4f,
                TolobSoundKind.Hit => 0.9f,
                TolobSoundKind.Fall => 0.8f,
                TolobSoundKind.Shout => 1f,
                _ => 0.85f,
            };

        /// <summary>
        /// Смех только что начался: занятие сменилось на смех.
        /// </summary>
        public static bool LaughStarted(int previousActivity, int activity) =>
            activity == LaughActivity && previousActivity != LaughActivity;

        /// <summary>Только что упал: состояние сменилось на лежачее.</summary>
        public static bool FellDown(byte previous, byte state) =>
            (state == 1 || state == 2)
            && previous != 1 && previous != 2;

        /// <summary>Только что бросился бежать.</summary>
        public static bool StartedFleeing(byte previous, byte state) =>
            state == 3 && previous != 3;
    }

    /// <summary>
    /// Синтез голоса: простая формантная модель — пилообразный источник, пропущенный через три резонатора гласных.
    /// Без ассета: клипы собираются в игре, моно 22050 Гц.
    /// </summary>
    public static class TolobVoiceSynth
    {
        /// <summary>
        /// TolobSounds passes this rate to AudioClip.Create, so every duration below is seconds
        /// times 22050; for example, the 0.22 s spit is 4851 samples.
        /// </summary>
        public const int SampleRate = 22050;

        /// <summary>
        /// Peak is the absolute maximum Normalize scales to, and it also weights the spit click
        /// before normalization.
        /// </summary>
        private const float Peak = 0.8f;
        /// <summary>
        /// These are indices into Vowels: 0 is A, 1 is E and 2 is O. Rows 3 and 4 are reached only
        /// through Babble's random pick.
        /// </summary>
        private const int VowelA = 0;
        private const int VowelE = 1;
        private const int VowelO = 2;

        /// <summary>«А», «Э», «О», «У», «И» — формантные F1..F3 в Гц.</summary>
        private static readonly float[][] Vowels =
        {
            new[] { 800f, 1150f, 2900f },
            new[] { 450f, 1900f, 2600f },
            new[] { 450f, 800f, 2830f },
            new[] { 325f, 700f, 2530f },
            new[] { 300f, 2100f, 2950f },
        };

        /// <summary>
        /// Невнятная речь: повтор слогов с нисходящей/восходящей интонацией. Длина слогов чуть
        /// разная, как и высота.
        /// </summary>
        public static float[] Babble(int syllables, float pitch, float rise, int seed)
        {
            // A seeded System.Random makes the same arguments produce the same samples, so a clip
            // cached under one key always sounds the same.
            System.Random random = new System.Random(seed);
            // A zero or negative count still produces one syllable, which keeps the unit array
            // from being empty.
            syllables = Mathf.Max(1, syllables);
            var units = new float[syllables][];
            int total = 0;
            for (int i = 0; i < syllables; i++)
            {
                // t runs from 0 to 1 across the syllables, so rise bends pitch linearly: with rise
                // 0.25, the last syllable starts 25% higher before jitter. A lone syllable takes t
                // = 1.
                float t = syllables == 1 ? 1f : (float)i / (syllables - 1);
                // Each syllable lasts between 0.11 and 0.18 s.
                float duration = 0.11f + (float)random.NextDouble() * 0.07f;
                // Jitter multiplies the pitch by 0.94 to 1.06 on top of the rise.
                float syllablePitch = pitch * (1f + rise * t) * (0.94f + (float)random.NextDouble() * 0.12f);
                int vowel = random.Next(Vowels.Length);
                // Each syllable glides down to 92% of its starting pitch, with a breath mix of
                // 0.04 to 0.08.
                units[i] = Syllable(duration, syllablePitch, syllablePitch * 0.92f, vowel,
                    0.04f + 0.04f * (float)random.NextDouble(), random);
                // Reserves a 0.025 s gap (551 samples, rounded from 551.25) after every syllable,
                // including the last, so the clip ends in silence.
                total += units[i].Length + Mathf.RoundToInt(0.025f * SampleRate);
            }

            // Join gets the unrounded gap and rounds it to the same 551 samples reserved above, so
            // the units fit exactly.
            return Normalize(Join(units, total, 0.025f * SampleRate));
        }

        /// <summary>Хо-хо-хо: четыре слога на «А» с понижением, с придыханием.</summary>
        public static float[] Laugh(float pitch, int seed)
        {
            System.Random random = new System.Random(seed);
            var units = new float[4][];
            int total = 0;
            for (int i = 0; i < 4; i++)
            {
                // Starting pitch steps down by 0.12 of the base each syllable: 1.55, 1.43, 1.31,
                // then 1.19 times the base.
                float p = pitch * (1.55f - 0.12f * i);
                // A breath value of 0.5 mixes noise and sawtooth equally; each 0.1 s syllable ends
                // at 85% of its starting pitch.
                units[i] = Syllable(0.1f, p, p * 0.85f, VowelA, 0.5f, random);
                // Each gap is 0.06 s, or 1323 samples.
                total += units[i].Length + Mathf.RoundToInt(0.06f * SampleRate);
            }

            return Normalize(Join(units, total, 0.06f * SampleRate));
        }

        /// <summary>Короткий высокий выкрик: «Э», с понижением.</summary>
        public static float[] Shout(float pitch, int seed)
        {
            System.Random random = new System.Random(seed);
            // A single 0.32 s syllable gliding from 1.7 to 1.45 times the base; for a 140 Hz
            // voice, that is 238 Hz down to 203 Hz.
            return Normalize(Syllable(0.32f, pitch * 1.7f, pitch * 1.45f, VowelE, 0.06f, random));
        }

        /// <summary>Хрип: «О» с сильным понижением.</summary>
        public static float[] Grunt(float pitch, int seed)
        {
            System.Random random = new System.Random(seed);
            // A 0.17 s syllable falling from 0.95 to 0.6 times the pitch, with 35% noise.
            return Normalize(Syllable(0.17f, pitch * 0.95f, pitch * 0.6f, VowelO, 0.35f, random));
        }

        /// <summary>Плевок: глухой шлепок с тонким шипением, без тонового тела.</summary>
        public static float[] Spit(int seed)
        {
            System.Random random = new System.Random(seed);
            int total = Mathf.RoundToInt(0.22f * SampleRate);
            float[] samples = new float[total];
            // low and band are the filter state carried from sample to sample; both start at zero.
            float low = 0f;
            float band = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = (float)i / SampleRate;
                float noise = (float)(random.NextDouble() * 2 - 1);
                // короткая вспышка в начале плевка
                float click = t < 0.012f ? noise * (1f - t / 0.012f) : 0f;
                // спадающая полоса шипения
                float band2 = Mathf.Lerp(3200f, 1200f, Mathf.Clamp01(t / 0.16f));
                // This is the state-variable coefficient for the current centre frequency, which
                // slides from 3200 Hz to 1200 Hz over the first 0.16 s.
                float f = 2f * Mathf.Sin(Mathf.PI * band2 / SampleRate);
                // The order matters: high uses the previous low and band, then band and then low
                // advance; 0.35 is the damping.
                float high = noise - low - 0.35f * band;
                band += f * high;
                low += f * band;
                // Hiss begins at 0.02 s, fades in over 15 ms and then decays at a rate of 22 per
                // second.
                float hiss = t > 0.02f
                    ? band * Mathf.Exp(-(t - 0.02f) * 22f) * Mathf.Clamp01((t - 0.02f) / 0.015f)
                    : 0f;
                // The click covers only the first 12 ms and fades out linearly; Normalize later
                // rescales the whole sum.
                samples[i] = click * Peak + hiss * 0.9f;
            }

            return Normalize(samples);
        }

        /// <summary>
        /// Builds one vowel. A sawtooth at a pitch gliding from pitchStart to pitchEnd is mixed
        /// with noise by breath (0 gives a pure tone, 1 pure noise) and passed through three
        /// resonators at the vowel's F1..F3. A half-sine envelope shapes the result, and a short
        /// noise burst is added at the start.
        /// </summary>
        private static float[] Syllable(float duration, float pitchStart, float pitchEnd, int vowel,
            float breath, System.Random random)
        {
            // Uses at least 8 samples even for very short durations.
            int total = Mathf.Max(8, Mathf.RoundToInt(duration * SampleRate));
            float[] samples = new float[total];
            float[] f = Vowels[vowel];
            // s1 and s2 are each formant's low and band states; they are new for every syllable,
            // so no ringing carries from one syllable into the next.
            var s1 = new float[3];
            var s2 = new float[3];
            // Higher formants get less gain; lower damping gives a narrower resonance peak.
            float[] gain = { 1f, 0.7f, 0.35f };
            float[] damping = { 0.16f, 0.12f, 0.1f };
            float phase = 0f;
            // The onset burst lasts 0.018 s, which is 397 samples.
            int attack = Mathf.RoundToInt(0.018f * SampleRate);
            for (int i = 0; i < total; i++)
            {
                float t = (float)i / total;
                // A ±1.2% vibrato based on normalized t gives about six wobbles per syllable,
                // whatever its length.
                float pitch = Mathf.Lerp(pitchStart, pitchEnd, t) * (1f + 0.012f * Mathf.Sin(t * 38f));
                // phase stays in [0, 1) and is mapped to -0.9..0.9 below, which forms the
                // sawtooth.
                phase += pitch / SampleRate;
                phase -= Mathf.Floor(phase);
                float voiced = (phase * 2f - 1f) * 0.9f;
                float noise = (float)(random.NextDouble() * 2 - 1);
                float source = voiced * (1f - breath) + noise * breath;
                float sum = 0f;
                for (int k = 0; k < 3; k++)
                {
                    float coefficient = 2f * Mathf.Sin(Mathf.PI * f[k] / SampleRate);
                    float high = source - s1[k] - damping[k] * s2[k];
                    s2[k] += coefficient * high;
                    s1[k] += coefficient * s2[k];
                    // Each resonator contributes its band-pass state, weighted by gain.
                    sum += s2[k] * gain[k];
                }

                // A half-sine over the syllable, multiplied by a linear fade-in over 15 ms (about
                // 331 samples).
                float envelope = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t)) * Mathf.Min(1f, i / (0.015f * SampleRate));
                float burst = i < attack ? noise * (1f - (float)i / attack) * 0.5f : 0f;
                // The formant sum is scaled by 0.35, and the burst is added outside the envelope.
                samples[i] = sum * 0.35f * envelope + burst;
            }

            return samples;
        }

        /// <summary>
        /// Copies the units back to back with a rounded gap after each one; the gaps stay zero from
        /// allocation. total must cover all units plus the gaps before the last one, otherwise
        /// Array.Copy throws.
        /// </summary>
        private static float[] Join(float[][] units, int total, float gap)
        {
            var clip = new float[total];
            int at = 0;
            foreach (float[] unit in units)
            {
                Array.Copy(unit, 0, clip, at, unit.Length);
                at += unit.Length + Mathf.RoundToInt(gap);
            }

            return clip;
        }

        /// <summary>
        /// Scales the array in place so its loudest sample reaches Peak, and returns the same
        /// array; a peak of 0.4 gives a scale of 2. Input whose peak is below 0.0001 is returned
        /// unchanged rather than being boosted by a huge factor.
        /// </summary>
        private static float[] Normalize(float[] samples)
        {
            float peak = 0f;
            foreach (float v in samples) peak = Mathf.Max(peak, Mathf.Abs(v));
            if (peak < 0.0001f) return samples;
            float scale = Peak / peak;
            for (int i = 0; i < samples.Length; i++) samples[i] = Mathf.Clamp(samples[i] * scale, -1f, 1f);
            return samples;
        }
    }
}
