/*
 * Builds the list of quiz packs on this machine from three sources in a fixed order: built-in
 * folders, mod folders, and .siq files converted into a cache folder. Each valid pack becomes a
 * QuizPackInfo with its question count. The first pack with a given id wins, so built-in packs
 * shadow mods and mods shadow converted files. Problems go into Errors and Warnings and are
 * logged, not thrown. GetOrCreate scans once and registers the library in the ServiceLocator, so
 * all callers share one list until Rescan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Все паки телеигры: встроенные, свои в <c>&lt;данные&gt;/Mods/quiz/</c>
    /// и готовые <c>.siq</c> из той же папки.
    /// </summary>
    /// <remarks>
    /// <c>.siq</c> конвертируется на машине хоста при сканировании в кэш
    /// (<see cref="DefaultCacheFolder"/>), и дальше это обычный пак.
    /// </remarks>
    public sealed class QuizPackLibrary
    {
        /// <summary>Корень внутри папки данных игры.</summary>
        public static string DefaultModsFolder =>
            Path.Combine(Application.persistentDataPath, "Mods", "quiz");

        /// <summary>Куда кладутся паки, сконвертированные из <c>.siq</c>.</summary>
        public static string DefaultCacheFolder =>
            Path.Combine(Application.persistentDataPath, "Cache", "quiz-siq");

        /// <summary>Маркер в папке сконвертированного пака — чтобы не конвертировать
        /// заново каждый запуск.</summary>
        private const string SourceMarker = ".source";

        private readonly string _builtInFolder;
        private readonly string _modsFolder;
        private readonly string _cacheFolder;
        /// <summary>
        /// Filled only by Add, so ids in this list are unique.
        /// </summary>
        private readonly List<QuizPackInfo> _packs = new List<QuizPackInfo>();

        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>Аргументы — из игры берём папки по умолчанию, из тестов подсовываем свои.</summary>
        public QuizPackLibrary(string builtInFolder = null, string modsFolder = null, string cacheFolder = null)
        {
            // A null argument falls back to the game's folder for that source.
            _builtInFolder = builtInFolder ?? QuizPackLoader.BuiltInFolder;
            _modsFolder = modsFolder ?? DefaultModsFolder;
            _cacheFolder = cacheFolder ?? DefaultCacheFolder;
        }

        public string ModsFolder => _modsFolder;

        public IReadOnlyList<QuizPackInfo> Packs => _packs;

        /// <summary>Уже просканированная библиотека — если записи ещё не было, делает.</summary>
        public static QuizPackLibrary GetOrCreate()
        {
            // The first caller pays for the scan, including any .siq conversion.
            if (!ServiceLocator.TryGet(out QuizPackLibrary existing))
            {
                existing = new QuizPackLibrary();
                existing.Rescan();
                ServiceLocator.Register(existing);
            }

            return existing;
        }

        public bool TryGet(string id, out QuizPackInfo info)
        {
            // Linear search by exact id; the first match is the only one, because Add refuses
            // duplicates.
            info = _packs.Find(p => p.Id == id);
            return info != null;
        }

        /// <summary>Пакетик заново с диска.</summary>
        public QuizPack Load(string id, List<string> errors)
        {
            if (!TryGet(id, out QuizPackInfo info))
            {
                errors.Add("пака «" + id + "» нет в списке");
                return null;
            }

            // Reads the pack from disk on every call, so the caller gets a fresh QuizPack
            // reflecting the current files.
            return QuizPackLoader.Load(info.Folder, errors);
        }

        /// <summary>Пересканировать: встроенные, моды и конвертированные из <c>.siq</c>.</summary>
        public void Rescan()
        {
            // Errors and warnings describe only the latest scan.
            _packs.Clear();
            Errors.Clear();
            Warnings.Clear();

            // This order decides which copy wins when ids collide.
            ScanFolders(_builtInFolder, QuizPackSource.BuiltIn);
            // Creating the mods folder before scanning it lets a first run find an empty folder
            // with the readme in it.
            EnsureModsFolder();
            ScanFolders(_modsFolder, QuizPackSource.Mods);
            if (Directory.Exists(_modsFolder))
            {
                // Only .siq files directly in the mods folder are picked up, not those in
                // subfolders.
                foreach (string file in Directory.GetFiles(_modsFolder, "*.siq"))
                {
                    ScanSiq(file);
                }
            }

            foreach (string warning in Warnings)
            {
                Debug.LogWarning("[Activity] паки: " + warning);
            }

            foreach (string error in Errors)
            {
                Debug.LogWarning("[Activity] паки: " + error);
            }
        }

        private void ScanFolders(string root, QuizPackSource source)
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            var folders = Directory.GetDirectories(root);
            // Sorting makes the winner among same-id packs the same on every file system.
            Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders)
            {
                QuizPack pack = QuizPackLoader.Load(folder, Errors);
                if (pack != null)
                {
                    Add(pack, folder, source);
                }
            }
        }

        private void ScanSiq(string siq)
        {
            string id;
            try
            {
                // Only IOException is caught here; the file is skipped with an error.
                id = SiqConverter.PackIdFor(siq);
            }
            catch (IOException ex)
            {
                Errors.Add(Path.GetFileName(siq) + ": не читается (" + ex.Message + ")");
                return;
            }

            string folder = Path.Combine(_cacheFolder, id);
            string marker = Path.Combine(folder, SourceMarker);
            // Example: a marker written after the .siq was last changed means the cached
            // conversion is reused; editing the .siq afterwards triggers a new conversion.
            bool fresh = File.Exists(marker)
                         && File.GetLastWriteTimeUtc(marker) >= File.GetLastWriteTimeUtc(siq);

            if (!fresh)
            {
                // A failed conversion writes no marker, so the next scan tries again.
                if (!SiqConverter.Convert(siq, folder, Warnings, Errors))
                {
                    return;
                }

                // The marker is written only after a successful conversion and stores the source
                // file name.
                File.WriteAllText(marker, Path.GetFileName(siq));
                Debug.Log("[Activity] паки: «" + Path.GetFileName(siq) + "» сконвертирован из SIGame.");
            }

            // From here a converted pack goes through the same loader and validation as any other
            // folder.
            QuizPack pack = QuizPackLoader.Load(folder, Errors);
            if (pack != null)
            {
                Add(pack, folder, QuizPackSource.SiGame);
            }
        }

        private void Add(QuizPack pack, string folder, QuizPackSource source)
        {
            string id = pack.Manifest.Id;
            if (TryGet(id, out QuizPackInfo existing))
            {
                // The skipped folder is reported as a warning, not an error.
                Warnings.Add("пак «" + id + "» уже есть (" + existing.Folder + ") — " + folder + " пропущен");
                return;
            }

            // The count covers every question in every theme of every round, the final round
            // included.
            int count = 0;
            foreach (QuizRound round in pack.Rounds)
            {
                foreach (QuizTheme theme in round.Themes)
                {
                    count += theme.Questions.Count;
                }
            }

            // A blank manifest title falls back to the id, so the button always has something to
            // show.
            string title = string.IsNullOrWhiteSpace(pack.Manifest.Title) ? id : pack.Manifest.Title;
            _packs.Add(new QuizPackInfo(id, title, folder, source, count));
        }

        /// <summary>Папка для модов создаётся сама, с записочкой, где её взять.</summary>
        private void EnsureModsFolder()
        {
            const string Readme =
                "Сюда кладутся паки вопросов для телеигры «Центр Азии».\n" +
                "1) Файл пака SIGame (.siq) — просто положите его сюда, игра сама его прочитает.\n" +
                "2) Свой пак — папка с manifest.json и questions.json (формат: docs/modding/quiz-packs.md).\n" +
                "Хост выбирает пак у табло студии. Ошибки чтения паков — в логе игры.\n";

            try
            {
                Directory.CreateDirectory(_modsFolder);
                string readme = Path.Combine(_modsFolder, ModsReadmeName);
                // An existing readme is left as it is.
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme, Readme);
                }
            }
            catch (IOException ex)
            {
                // Failing to create the folder only adds a warning; the scan goes on with whatever
                // exists.
                Warnings.Add("не удалось создать папку модов " + _modsFolder + ": " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Warnings.Add("нет доступа к папке модов " + _modsFolder + ": " + ex.Message);
            }
        }

        public const string ModsReadmeName = "КАК ДОБАВИТЬ ПАКИ.txt";
    }
}
