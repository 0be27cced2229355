using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace MineRex.Cinema
{
    /// <summary>
    /// Запоминает, где кто остановил видео, и при следующем запуске
    /// предлагает продолжить с тех же 1:23:45.
    ///
    /// Это файл на ТВОЕЙ машине (<c>persistentDataPath</c>): позиция
    /// никуда не уходит, а каждый включает свою. Ключ — источник видео
    /// (ссылка или путь); запись одна на источник, и сохранение заменяет
    /// старую.
    /// </summary>
    public static class CinemaResume
    {
        public const string FileName = "cinema-resume.json";

        /// <summary>Меньше — смотрели «буквально запустили», данных нет.</summary>
        public const float MinSeconds = 15f;

        /// <summary>Ближе <see cref="TailSeconds"/> к концу — фильм досмотрен,
        /// завершение сбрасывает прогресс вместо того, чтобы запоминать хвост.</summary>
        public const float TailSeconds = 30f;

        /// <summary>
        /// Loaded lazily and cached; reloaded when FilePath changes.
        /// </summary>
        private static Dictionary<string, float> _map;
        private static string _loadedFrom;

        /// <summary>Подмена пути для тестов.</summary>
        public static string PathOverride { get; set; }

        private static string FilePath
        {
            get
            {
                // When the override is absent in batch mode the path is null: reads return an
                // empty map and nothing is saved.
                if (PathOverride != null) return PathOverride;
                // В -batchmode (тестовый запуск) реальный
                // cinema-resume.json не трогаем.
                return Application.isBatchMode
                    ? null
                    : Path.Combine(Application.persistentDataPath, FileName);
            }
        }

        /// <summary>Запоминать ли позицию: слишком рано
        /// (<see cref="MinSeconds"/>) или слишком поздно
        /// (досмотрели до <see cref="TailSeconds"/>) — нет.</summary>
        public static bool IsWorthSaving(float position, float length)
        {
            if (float.IsNaN(position) || float.IsInfinity(position) || position < MinSeconds) return false;
            // An unknown or non-positive length skips the tail check. Example: length 600 allows
            // positions up to 570.
            return !(length > 0f) || position <= length - TailSeconds;
        }

        /// <summary>Сколько остановили на этом источнике; 0 — не предлагать.</summary>
        public static float Get(string source)
        {
            if (string.IsNullOrEmpty(source)) return 0f;
            // Saved values are checked again with unknown length, so a file entry under 15 s or
            // non-finite is treated as nothing saved.
            return Map().TryGetValue(source, out var saved) && IsWorthSaving(saved, 0f) ? saved : 0f;
        }

        public static void Set(string source, float position, float length)
        {
            if (string.IsNullOrEmpty(source)) return;
            var map = Map();
            if (IsWorthSaving(position, length))
            {
                // Changes smaller than one second are not written, so frequent calls do not
                // rewrite the file each time.
                if (map.TryGetValue(source, out var previous) && Mathf.Abs(previous - position) < 1f) return;
                map[source] = position;
            }
            else if (!map.Remove(source)) return;
            Save();
        }

        /// <summary>Видео досмотрели — следующий запуск стартует заново.</summary>
        public static void Clear(string source)
        {
            if (string.IsNullOrEmpty(source)) return;
            if (Map().Remove(source)) Save();
        }

        /// <summary>Начать чтение заново (для тестов; файл не трогает).</summary>
        public static void Reset()
        {
            _map = null;
            _loadedFrom = null;
        }

        public static string Format(float seconds)
        {
            // Negative input is treated as zero. Example: 5025.9 s becomes "1:23:45", and 83 s
            // becomes "1:23".
            var total = Mathf.Max(0, Mathf.FloorToInt(seconds));
            var hours = total / 3600;
            var minutes = total % 3600 / 60;
            var secs = total % 60;
            return hours > 0
                ? $"{hours}:{minutes:00}:{secs:00}"
                : $"{minutes}:{secs:00}";
        }

        private static Dictionary<string, float> Map()
        {
            var path = FilePath;
            if (_map != null && _loadedFrom == path) return _map;
            _loadedFrom = path;
            // Any read failure leaves an empty map, and a later Save overwrites the unreadable
            // file with it.
            _map = new Dictionary<string, float>();
            try
            {
                if (path != null && File.Exists(path))
                {
                    var loaded = JsonConvert.DeserializeObject<Dictionary<string, float>>(File.ReadAllText(path));
                    // A file holding JSON null deserializes to null; the empty map is kept then.
                    if (loaded != null) _map = loaded;
                }
            }
            catch (System.Exception e) when (e is IOException || e is JsonException || e is System.UnauthorizedAccessException)
            {
                Debug.LogWarning("[Cinema] cinema-resume.json не читается (" + e.Message + ") — места просмотра забыты.");
            }
            return _map;
        }

        private static void Save()
        {
            try
            {
                var path = FilePath;
                if (path == null) return;
                var directory = Path.GetDirectoryName(path);
                // GetDirectoryName is empty for a bare file name, in which case no directory is
                // created.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(path, JsonConvert.SerializeObject(_map, Formatting.Indented));
            }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
            {
                Debug.LogWarning("[Cinema] не удалось сохранить cinema-resume.json (" + e.Message + ").");
            }
        }
    }
}
