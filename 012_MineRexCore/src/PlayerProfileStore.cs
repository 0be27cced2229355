using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Профили игроков в Application.persistentDataPath/profiles.json. Хранится не больше
    /// <see cref="MaxProfiles"/>: лишние — самые давно сохранённые.
    /// </summary>
    public static class PlayerProfileStore
    {
        public const string FileName = "profiles.json";
        public const int MaxProfiles = 200;
        /// <summary>
        /// A place older than a week is not restored.
        /// </summary>
        public static readonly TimeSpan PlaceLifetime = TimeSpan.FromDays(7);

        /// <summary>Свой путь к файлу (тесты); без него в пакетном режиме профили живут только в памяти.</summary>
        public static string PathOverride { get; set; }

        private static FileData _data;
        /// <summary>
        /// Compared against FilePath on each Data() call, so changing the path reloads.
        /// </summary>
        private static string _loadedFrom; // смена PathOverride → перечитать файл

        /// <summary>Граница мира по X и Z: место за ней не восстанавливается.</summary>
        public const float MaxWorldPlace = 1500f;

        public static bool IsWorldPlace(UnityEngine.Vector3 position)
        {
            // Strict bound: exactly ±1500 is already outside.
            return Mathf.Abs(position.x) < MaxWorldPlace && Mathf.Abs(position.z) < MaxWorldPlace;
        }

        private static string FilePath
        {
            get
            {
                if (PathOverride != null) return PathOverride;
                // A null path means memory only: Data() skips reading and Save() skips writing.
                return Application.isBatchMode ? null : Path.Combine(Application.persistentDataPath, FileName);
            }
        }

        /// <param name="id">ID игрока; профиль возвращается только при true.</param>
        public static bool TryGet(string id, out PlayerProfile profile)
        {
            profile = null;
            // An invalid id returns false without loading the file.
            if (!PlayerIdentity.IsValid(id)) return false;
            profile = Data().Profiles.Find(p => p.Id == id);
            return profile != null;
        }

        /// <summary>Заменить профиль игрока и сохранить файл. Негодный id игнорируется.</summary>
        public static void Put(PlayerProfile profile)
        {
            if (profile == null || !PlayerIdentity.IsValid(profile.Id)) return;
            var list = Data().Profiles;
            // Ensures one profile per id; the new one goes to the end.
            list.RemoveAll(p => p.Id == profile.Id);
            list.Add(profile);
            if (list.Count > MaxProfiles)
            {
                // Oldest first; profiles with no valid time read as MinValue and are dropped
                // first.
                list.Sort((a, b) => a.SavedAtUtc.CompareTo(b.SavedAtUtc));
                list.RemoveRange(0, list.Count - MaxProfiles); // после Sort в начале самые старые
            }

            Save();
        }

        /// <param name="nowUtc">Текущее время UTC; допускается расхождение часов до пяти минут в прошлое.</param>
        public static bool CanRestorePlace(PlayerProfile profile, string scene, DateTime nowUtc)
        {
            if (profile == null || !profile.HasPlace || profile.Scene != scene) return false;
            var age = nowUtc - profile.SavedAtUtc;
            var place = profile.Position;
            // Example: saved 10:00, now 09:56 gives -4 min, allowed; 09:50 gives -10 min,
            // rejected.
            return age <= PlaceLifetime && age >= TimeSpan.FromMinutes(-5)
                && !float.IsNaN(place.x) && !float.IsNaN(place.y) && !float.IsNaN(place.z)
                && !float.IsInfinity(place.x) && !float.IsInfinity(place.y) && !float.IsInfinity(place.z)
                && !float.IsNaN(profile.Yaw) && !float.IsInfinity(profile.Yaw)
                && place.y > -50f && place.y < 500f && IsWorldPlace(place);
        }

        /// <summary>Тестам — забыть зачитанное.</summary>
        public static void Reset()
        {
            _data = null;
            _loadedFrom = null;
        }

        /// <summary>Повреждённый/старый файл — пустой список вместо ошибки загрузки.</summary>
        private static FileData Data()
        {
            string path = FilePath;
            // The cache is reused only for the same path; a null path caches an empty list too.
            if (_data != null && _loadedFrom == path) return _data;
            _loadedFrom = path;
            _data = new FileData();
            try
            {
                if (path != null && File.Exists(path))
                {
                    var text = AtomicFile.ReadAllTextWithBackup(
                        path,
                        t =>
                        {
                            // This check tells AtomicFile whether a text is usable, so a broken
                            // main file can fall back to .bak.
                            try { return JsonUtility.FromJson<FileData>(t)?.Profiles != null; }
                            catch (ArgumentException) { return false; } // не JSON вовсе
                        });
                    var parsed = text != null ? JsonUtility.FromJson<FileData>(text) : null;
                    if (parsed == null)
                        Debug.LogWarning("[Profiles] profiles.json не читается (ни основной файл, ни .bak) — профили забыты.");
                    // JsonUtility can return an object whose Profiles is null; keeping the fresh
                    // empty list avoids null later.
                    if (parsed?.Profiles != null) _data = parsed; // поля могло не быть в файле
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                Debug.LogWarning($"[Profiles] profiles.json не читается ({ex.Message}) — профили забыты.");
            }

            return _data;
        }

        /// <summary>Атомарно (→ AtomicFile): сбой посреди записи не оставит испорченный файл.</summary>
        private static void Save()
        {
            try
            {
                string path = FilePath;
                if (path == null) return;
                // Pretty-printed JSON for readability.
                AtomicFile.WriteAllText(path, JsonUtility.ToJson(_data, true));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogWarning($"[Profiles] не удалось сохранить profiles.json ({ex.Message}).");
            }
        }

        [Serializable]
        private sealed class FileData
        {
            public List<PlayerProfile> Profiles = new();
        }
    }
}
