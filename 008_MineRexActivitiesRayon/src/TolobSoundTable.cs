using System;
using System.Collections.Generic;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Настройки голоса толоба: громкость, слышимость, пауза и высота по ролям. Правила — в
    /// <see cref="TolobVoiceRules"/>, синтез — в <see cref="TolobVoiceSynth"/>. Правки — в инспекторе, без пересборки.
    /// </summary>
    [Serializable]
    public sealed class TolobSoundTable
    {
        /// <summary>
        /// The effects volume from settings multiplies this again during playback.
        /// </summary>
        [Tooltip("Общая громкость звуков толпы, 0..1 (потом ещё «Эффекты» из настроек)")]
        [SerializeField, Range(0f, 1f)] private float _volume = 0.9f;

        [Tooltip("Дальше этого расстояния до слушателя звуки не играем, м")]
        [SerializeField, Min(5f)] private float _hearDistance = 30f;

        [Tooltip("Пауза между звуками одного толоба, с")]
        [SerializeField, Min(0f)] private float _cooldown = 0.6f;

        [Header("Высота голоса по ролям, Гц")]
        [SerializeField, Min(60f)] private float _wrestlerPitch = 105f;
        [SerializeField, Min(60f)] private float _drunkardPitch = 125f;
        [SerializeField, Min(60f)] private float _kidPitch = 190f;
        [SerializeField, Min(60f)] private float _classicPitch = 140f;

        public float Volume => _volume;
        public float HearDistance => _hearDistance;
        public float Cooldown => _cooldown;

        /// <summary>
        /// Classic and any unknown role share the classic pitch.
        /// </summary>
        public float PitchOf(TolobRole role) =>
            role switch
            {
                TolobRole.Wrestler => _wrestlerPitch,
                TolobRole.Drunkard => _drunkardPitch,
                TolobRole.Kid => _kidPitch,
                _ => _classicPitch,
            };
    }

    /// <summary>
    /// Звуки толоба: выбирает клип и проигрывает его в точке.
    /// </summary>
    public static class TolobSounds
    {
        /// <summary>
        /// Keyed by sound kind, role, variant and syllable count; clips stay alive until
        /// ClearCache.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();

        /// <summary>Каждый выпущенный в пределах слышимости звук — для подписчиков.</summary>
        public static event Action<TolobSoundKind, Vector3> Played;

        /// <summary>
        /// Играет звук толоба в точке. Не играет, если слушатель слишком далеко, клипа нет
        /// или громкость почти нулевая.
        /// </summary>
        public static bool Play(TolobSoundKind kind, Vector3 point, TolobRole role, int seed, int syllables,
            TolobSoundTable table)
        {
            // With no main camera there is no listener, and the distance check is skipped.
            Vector3? listener = ListenerPosition();
            if (listener.HasValue &&
                !TolobVoiceRules.IsAudible(Vector3.Distance(listener.Value, point), table.HearDistance))
            {
                return false;
            }

            // Missing settings count as full effects volume.
            float gain = table.Volume * TolobVoiceRules.GainOf(kind)
                                      * (SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f);
            AudioClip clip = ClipFor(kind, role, seed, syllables, table);
            // сообщаем о звуке, даже если клипа нет или он беззвучен
            Played?.Invoke(kind, point);
            // The event above has already fired, so subscribers hear about silent or clipless
            // sounds too.
            if (clip == null || gain <= 0.001f) return false;
            AudioSource.PlayClipAtPoint(clip, point, gain);
            return true;
        }

        /// <summary>
        /// Позиция слушателя — главная камера; null, если её нет.
        /// </summary>
        private static Vector3? ListenerPosition() =>
            Camera.main != null ? Camera.main.transform.position : (Vector3?)null;

        /// <summary>Клип под вид звука и роль: три варианта на сочетание, готовые берутся из кэша.</summary>
        private static AudioClip ClipFor(TolobSoundKind kind, TolobRole role, int seed, int syllables,
            TolobSoundTable table)
        {
            SfxLibrary library = Sfx.Library;
            // удар — из библиотеки звуков; если её массив пуст — процедурный запасной из TolobVoiceSynth
            if (kind == TolobSoundKind.Hit && library != null && library.Punch != null && library.Punch.Length > 0)
            {
                // Library clips are chosen at random and never go into the cache.
                return library.Punch[UnityEngine.Random.Range(0, library.Punch.Length)];
            }

            // падение — тоже из библиотеки звуков
            if (kind == TolobSoundKind.Fall && library != null && library.Fall != null && library.Fall.Length > 0)
            {
                return library.Fall[UnityEngine.Random.Range(0, library.Fall.Length)];
            }

            // Abs keeps negative seeds in 0..2; int.MinValue stays negative, which gives a variant
            // of -2.
            int variant = Mathf.Abs(seed) % 3;

            string key = $"{kind}:{role}:{variant}:{syllables}";
            if (Cache.TryGetValue(key, out AudioClip cached) && cached != null)
            {
                return cached;
            }

            // The variant spreads the pitch: variants 0, 1 and 2 become pitch seeds 1, 8 and 15.
            float pitch = TolobVoiceRules.PitchFor(role, variant * 7 + 1, table);
            // The synth seed is variant + 1, so equal keys always produce the same samples.
            float[] samples = SamplesFor(kind, pitch, syllables, variant + 1);
            AudioClip clip = AudioClip.Create("Tolob_" + key, samples.Length, 1, TolobVoiceSynth.SampleRate, false);
            clip.SetData(samples, 0);
            Cache[key] = clip;
            return clip;
        }

        /// <summary>Сэмплы под вид звука: плевок, смех, крик, возглас, невнятица.</summary>
        public static float[] SamplesFor(TolobSoundKind kind, float pitch, int syllables, int seed) =>
            kind switch
            {
                TolobSoundKind.Spit => TolobVoiceSynth.Spit(seed),
                TolobSoundKind.Laugh => TolobVoiceSynth.Laugh(pitch, seed),
                TolobSoundKind.Shout => TolobVoiceSynth.Shout(pitch, seed),
                TolobSoundKind.Grunt => TolobVoiceSynth.Grunt(pitch, seed),
                TolobSoundKind.Ask => TolobVoiceSynth.Babble(syllables, pitch, 0.25f, seed),
                TolobSoundKind.Murmur => TolobVoiceSynth.Babble(syllables, pitch * 0.9f, 0f, seed),
                _ => TolobVoiceSynth.Grunt(pitch * 0.8f, seed),
            };

        /// <summary>
        /// Destroys the cached clips, so references to them held elsewhere become dead.
        /// </summary>
        public static void ClearCache()
        {
            foreach (AudioClip clip in Cache.Values)
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
            }

            Cache.Clear();
        }
    }
}
