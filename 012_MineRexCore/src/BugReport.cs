/*
 * Packs a zip under persistentDataPath/Reports holding system info, the current and previous
 * player logs and settings.json. In each text the OS user name is replaced by a placeholder. Logs
 * are cut to their last MaxLogChars characters at a line start, and missing or unreadable files
 * become a short note. Afterwards only the KeepReports newest reports are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Core
{
    public static class BugReport
    {
        public const string Folder = "Reports";
        public const int KeepReports = 5;
        /// <summary>
        /// 2,097,152 is 2 × 1024 × 1024 characters of log kept per file.
        /// </summary>
        public const int MaxLogChars = 2_097_152;
        public const string UserPlaceholder = "<user>";

        public static string Redact(string text, string userName)
        {
            // Empty input and names shorter than two characters come back unchanged; longer names
            // are replaced case-insensitively wherever they appear, such as inside paths.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(userName) || userName.Length < 2)
                return text;
            return text.Replace(userName, UserPlaceholder, StringComparison.OrdinalIgnoreCase);
        }

        public static string TrimTail(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
                return text;
            // Example: maxChars 8 on "aaaa\nbbbb\ncccc" (14 chars) takes "bbb\ncccc", drops the
            // partial first line and returns the marker plus "cccc"; a tail with no newline is
            // kept whole.
            string tail = text.Substring(text.Length - maxChars);
            int firstLine = tail.IndexOf('\n');
            return "[... начало журнала обрезано ...]\n" + (firstLine >= 0 ? tail.Substring(firstLine + 1) : tail);
        }

        public static string BuildInfo(string sceneName)
        {
            var info = new StringBuilder();
            info.AppendLine("Игра: " + Application.productName + " " + Application.version);
            info.AppendLine("Unity: " + Application.unityVersion);
            info.AppendLine("Сцена: " + sceneName);
            info.AppendLine("Дата (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            info.AppendLine("ОС: " + SystemInfo.operatingSystem);
            info.AppendLine("Процессор: " + SystemInfo.processorType + " x" + SystemInfo.processorCount);
            info.AppendLine("Память: " + SystemInfo.systemMemorySize + " МБ");
            info.AppendLine("Видеокарта: " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsMemorySize +
                            " МБ, " + SystemInfo.graphicsDeviceType + ")");
            info.AppendLine("Экран: " + Screen.width + "x" + Screen.height);
            return info.ToString();
        }

        public static void WriteZip(string zipPath, IEnumerable<KeyValuePair<string, string>> files)
        {
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
            foreach (KeyValuePair<string, string> file in files)
            {
                ZipArchiveEntry entry = zip.CreateEntry(file.Key, CompressionLevel.Optimal);
                // Each writer is disposed at the end of its loop pass, closing that entry before
                // the next CreateEntry; Create mode allows only one open entry stream.
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                // Entries are UTF-8 without a byte order mark; a null value gives an empty entry.
                writer.Write(file.Value ?? string.Empty);
            }
        }

        public static string Save()
        {
            string user = Environment.UserName;
            string folder = Path.Combine(Application.persistentDataPath, Folder);
            Directory.CreateDirectory(folder);
            // Local time to the second names the file; two saves in one second share the name, and
            // WriteZip deletes the earlier file first.
            string zipPath = Path.Combine(folder, "MineRex-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");

            var files = new List<KeyValuePair<string, string>>
            {
                new("info.txt", Redact(BuildInfo(SceneManager.GetActiveScene().name), user)),
                new("Player.log", Prepare(Application.consoleLogPath, user)),
                new("Player-prev.log", Prepare(PreviousLogPath(Application.consoleLogPath), user)),
                new("settings.json", Prepare(Path.Combine(Application.persistentDataPath, "settings.json"), user))
            };
            WriteZip(zipPath, files);
            // Pruning runs after the new zip is written, so the new report counts among those
            // kept.
            DeleteOld(folder);
            return zipPath;
        }

        public static void Reveal(string zipPath)
        {
            if (Application.isBatchMode)
                return;
            string folder = Path.GetDirectoryName(zipPath);
            if (!string.IsNullOrEmpty(folder))
                Application.OpenURL("file:///" + folder.Replace('\\', '/'));
        }

        private static string PreviousLogPath(string logPath)
        {
            if (string.IsNullOrEmpty(logPath))
                return null;
            // "Player.log" maps to "Player-prev.log" in the same folder; an empty path gives null,
            // which Prepare reports as a missing file.
            return Path.Combine(Path.GetDirectoryName(logPath) ?? string.Empty,
                Path.GetFileNameWithoutExtension(logPath) + "-prev" + Path.GetExtension(logPath));
        }

        private static string Prepare(string path, string user)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return "(нет файла: " + Redact(path ?? "?", user) + ")";
            try
            {
                // FileShare.ReadWrite lets the log be read while the running player still holds it
                // open for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return Redact(TrimTail(reader.ReadToEnd(), MaxLogChars), user);
            }
            catch (Exception exception)
            {
                return "(не удалось прочитать: " + exception.GetType().Name + ")";
            }
        }

        private static void DeleteOld(string dir)
        {
            FileInfo[] files = new DirectoryInfo(dir).GetFiles("MineRex-report-*.zip");
            // Sorted newest first by creation time, so indexes from KeepReports on are the older
            // files; one that throws IOException on delete stays until a later save.
            Array.Sort(files, (a, b) => b.CreationTimeUtc.CompareTo(a.CreationTimeUtc));
            for (int i = KeepReports; i < files.Length; i++)
            {
                try { files[i].Delete(); }
                catch (IOException) {}
            }
        }
    }
}
