using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MineRex.Cinema
{
    /// <summary>
    /// Одна позиция плейлиста: показываемое имя и источник — ссылка или файл в папке кинозала.
    /// </summary>
    public readonly struct CinemaEntry
    {
        public CinemaEntry(string title, string source)
        {
            Title = title;
            Source = source;
        }

        public string Title { get; }
        public string Source { get; }
    }

    /// <summary>
    /// Список фильмов кинозала. Папка с файлами — %USERPROFILE%/Documents/MineRex,
    /// плюс playlist.json для ссылок или заголовков:
    /// <code>
    /// [ { "title": "Премьера мая", "source": "premiere.mp4" },
    ///   { "title": "С сайта", "source": "https://..." } ]
    /// </code>
    /// Видеофайл из папки попадает в список сам — правка плейлиста нужна только ради заголовка.
    /// </summary>
    public static class CinemaPlaylist
    {
        /// <summary>
        /// Files in these formats are listed directly. Files in ConvertExtensions are never listed
        /// by Load; they only show up in PendingConversions.
        /// </summary>
        static readonly string[] PlayableExtensions = { ".mp4", ".m4v", ".mov", ".webm" };

        static readonly string[] ConvertExtensions =
            { ".ts", ".mkv", ".avi", ".wmv", ".flv", ".mpg", ".mpeg", ".m2ts" };

        public const string FileName = "playlist.json";

        /// <summary>
        /// Папка по умолчанию: MineRex в «Документах» пользователя — удобна для обзора и удаления.
        /// Если «Документы» недоступны — папка Video в персистентных данных Unity.
        /// </summary>
        public static string DefaultFolder
        {
            get
            {
                var documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                return string.IsNullOrEmpty(documents)
                    ? Path.Combine(Application.persistentDataPath, "Video")
                    : Path.Combine(documents, UserFolderName);
            }
        }

        public const string UserFolderName = "MineRex";

        /// <summary>
        /// Папка сборки с фильмами, которые копируются в папку по умолчанию на старте.
        /// </summary>
        public static string BuiltInFolder => Path.Combine(Application.streamingAssetsPath, "Video");

        /// <summary>
        /// Defaults to DefaultFolder. EnsureFolder compares against it to decide whether to create
        /// and seed the folder.
        /// </summary>
        public static string Folder { get; set; } = DefaultFolder;

        /// <summary>
        /// Создаёт папку и копирует в неё файлы фильмов из BuiltInFolder, которых там ещё нет
        /// (существующие не перезаписываются, .meta пропускаются).
        /// Только для папки по умолчанию (пути, заданные в настройках, не трогаются).
        /// </summary>
        public static void EnsureFolder()
        {
            // Only the default folder is created and seeded; a custom path is left as it is.
            if (Folder != DefaultFolder)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Folder);
                if (!Directory.Exists(BuiltInFolder))
                {
                    return;
                }
                foreach (var source in Directory.GetFiles(BuiltInFolder))
                {
                    var name = Path.GetFileName(source);
                    var target = Path.Combine(Folder, name);
                    // Because a copy happens whenever the target is missing, a built-in film the
                    // user deleted comes back on the next Load.
                    if (!name.EndsWith(".meta", System.StringComparison.OrdinalIgnoreCase) &&
                        !File.Exists(target))
                    {
                        File.Copy(source, target);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // The failure is only logged; Load carries on with whatever exists.
                Debug.LogWarning($"[Cinema] папку фильмов {Folder} не подготовить: {exception.Message}");
            }
        }

        /// <summary>
        /// Плейлист: ссылки и заголовки из playlist.json, плюс файлы видео из папки,
        /// каких в JSON нет (с заголовком по имени файла).
        /// </summary>
        public static List<CinemaEntry> Load()
        {
            EnsureFolder();
            var entries = new List<CinemaEntry>();
            // Case-insensitive, so "Film.MP4" in JSON and "film.mp4" on disk count as one entry.
            var listed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            var jsonPath = Path.Combine(Folder, FileName);
            if (File.Exists(jsonPath))
            {
                try
                {
                    var rows = JArray.Parse(File.ReadAllText(jsonPath));
                    foreach (var row in rows)
                    {
                        var source = (string)row["source"];
                        if (!IsValidSource(source, 1000))
                        {
                            continue;
                        }
                        // Links are kept without any reachability check.
                        if (!IsLink(source) && !File.Exists(Path.Combine(Folder, source)))
                        {
                            continue; // файл пропал — записи ни к чему
                        }
                        var title = (string)row["title"];
                        entries.Add(new CinemaEntry(
                            string.IsNullOrWhiteSpace(title) ? source : title, source));
                        listed.Add(source);
                    }
                }
                catch (System.Exception exception)
                {
                    // Entries parsed before the error stay in the list, and folder files are still
                    // added below.
                    Debug.LogWarning($"[Cinema] playlist.json не разобрать: {exception.Message}");
                }
            }

            if (Directory.Exists(Folder))
            {
                var files = Directory.GetFiles(Folder);
                // Sorted so the order does not depend on how the file system enumerates files.
                System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
                foreach (var path in files)
                {
                    var name = Path.GetFileName(path);
                    var extension = Path.GetExtension(name).ToLowerInvariant();
                    // Order is JSON entries first, then unlisted playable files, then session
                    // downloads.
                    if (!listed.Contains(name) &&
                        System.Array.IndexOf(PlayableExtensions, extension) >= 0)
                    {
                        entries.Add(new CinemaEntry(TitleFromFile(name), name));
                    }
                }
            }

            foreach (var path in CinemaSessionDownloads.Files())
            {
                var name = Path.GetFileName(path);
                // Скачанные за сеанс файлы, которых ещё нет в списке.
                if (listed.Add(name) && !entries.Exists(entry => entry.Source == name))
                {
                    entries.Add(new CinemaEntry(TitleFromFile(name), name));
                }
            }
            return entries;
        }

        /// <summary>
        /// Исходники в форматах, требующих конвертации, для которых в папке ещё нет готового файла.
        /// </summary>
        public static List<string> PendingConversions()
        {
            var pending = new List<string>();
            if (!Directory.Exists(Folder))
            {
                return pending;
            }
            var files = Directory.GetFiles(Folder);
            System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                var name = Path.GetFileName(path);
                var source = Path.GetExtension(name).ToLowerInvariant();
                if (System.Array.IndexOf(ConvertExtensions, source) >= 0 &&
                    !File.Exists(Path.Combine(Folder, FilmConverter.TargetName(name))))
                {
                    pending.Add(name);
                }
            }
            return pending;
        }

        /// <summary>
        /// Заголовок по имени файла: «Премьера_мая.mp4» → «Премьера мая».
        /// </summary>
        public static string TitleFromFile(string fileName)
        {
            var title = Path.GetFileNameWithoutExtension(fileName)
                .Replace('.', ' ').Replace('_', ' ').Replace('-', ' ');
            title = FullWidthToAscii(title);
            // If only separators were left, the full file name is used instead.
            return string.IsNullOrWhiteSpace(title) ? fileName : title.Trim();
        }

        /// <summary>
        /// Японские имена файлов пишут полноширинными латинскими — «ＦＭＡ»: заголовок в
        /// таком виде выглядит кривым, сводим знаки U+FF01..U+FF5E к обычным.
        /// </summary>
        static string FullWidthToAscii(string text)
        {
            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '\uFF01' && chars[i] <= '\uFF5E')
                {
                    // The shift maps, for example, U+FF21 'Ａ' to 0x41 'A'.
                    chars[i] = (char)(chars[i] - 0xFF01 + 0x21);
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Голое имя воспроизводимого файла без путей — «../../secret.mp4» открыл бы любой файл машины.
        /// </summary>
        public static bool IsPlayableFile(string name)
        {
            // Names of local files are capped at 200 characters, stricter than the 1000 used for
            // JSON sources.
            return IsValidSource(name, 200) && !IsLink(name) &&
                   System.Array.IndexOf(PlayableExtensions, Path.GetExtension(name).ToLowerInvariant()) >= 0;
        }

        public static bool IsLink(string source) =>
            source != null &&
            (source.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
             source.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase));

        public static bool IsValidSource(string source, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(source) || source.Length > maxLength)
            {
                return false;
            }
            if (IsLink(source))
            {
                return System.Uri.TryCreate(source, System.UriKind.Absolute, out var uri) &&
                       uri.Host.Length > 0;
            }
            // Separators, drive colons and ".." are rejected, so a bare name cannot leave the
            // folder.
            return source.IndexOfAny(new[] { '/', '\\', ':' }) < 0 && !source.Contains("..");
        }

        /// <summary>
        /// Адрес источника на этой машине: ссылки идут как есть, файловые имена — в папку.
        /// </summary>
        public static string Resolve(string source)
        {
            if (IsLink(source))
            {
                return source;
            }
            // A null source is treated as empty. A name missing from the folder is looked up among
            // the session downloads.
            var permanent = Path.Combine(Folder, source ?? string.Empty);
            return File.Exists(permanent)
                ? permanent
                : CinemaSessionDownloads.Resolve(source ?? string.Empty);
        }
    }
}
