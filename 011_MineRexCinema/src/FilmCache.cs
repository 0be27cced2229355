using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq; // the .info sidecar metadata
using UnityEngine;
using SystemPath = System.IO.Path;

namespace MineRex.Cinema
{
    // On-device store for film files. Each file has an .info sidecar holding its size,
    // hash, completion flag and the bytes received so far. Trim keeps the finished
    // files within a size limit, dropping the least recently written first.
    public static class FilmCache
    {
        public static string Root { get; set; } =
            SystemPath.Combine(Application.persistentDataPath, "Cache", "cinema");
        private const string InfoExtension = ".info";

        public static string PathFor(string name)
        {
            return SystemPath.Combine(Root, name);
        }

        private static string InfoPathFor(string name)
        {
            return PathFor(name) + InfoExtension;
        }

        public static bool IsComplete(string name, long size, string hash)
        {
            var path = PathFor(name);
            // The file length must equal the expected size, and the sidecar must match and be
            // marked complete.
            return File.Exists(path) &&
                new FileInfo(path).Length == size &&
                InfoMatches(name, size, hash) &&
                IsFinished(name);
        }

        public static bool InfoMatches(string name, long size, string hash)
        {
            var info = ReadInfo(name);
            return info != null &&
                (long)info["size"] == size &&
                string.Equals((string)info["hash"], hash, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFinished(string name)
        {
            var info = ReadInfo(name);
            return info != null && info["complete"] != null && (bool)info["complete"];
        }

        private static JObject ReadInfo(string name)
        {
            // A missing, unreadable or malformed sidecar reads as null. Callers treat that as not
            // matching, not finished and 0 bytes received.
            try { return JObject.Parse(File.ReadAllText(InfoPathFor(name))); }
            catch (Exception) { return null; }
        }

        public static long ReceivedBytes(string name)
        {
            var info = ReadInfo(name);
            return info == null || info["received"] == null ? 0 : (long)info["received"];
        }

        public static void WriteInfo(string name, long size, string hash, bool complete, long received = 0)
        {
            Directory.CreateDirectory(Root);
            // A complete entry always records received equal to size, whatever value is passed.
            File.WriteAllText(InfoPathFor(name), new JObject
            {
                ["size"] = size,
                ["hash"] = hash,
                ["complete"] = complete,
                ["received"] = complete ? size : received,
            }.ToString());
        }

        public static void Delete(string name)
        {
            foreach (var file in new[] { PathFor(name), InfoPathFor(name) })
            {
                // A locked file is left in place; other exceptions propagate to the caller.
                try { if (File.Exists(file)) File.Delete(file); }
                catch (IOException) { }
            }
        }

        public static string Sha256(string path)
        {
            // Whole-file SHA-256, read with a 64 KB buffer while others may still read
            // and write the file.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The 32-byte hash becomes 64 lowercase hex characters, which InfoMatches
                    // compares case-insensitively.
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }

        // Drops the oldest finished files until they fit. keepName (the film we just
        // downloaded, if any) is never the one thrown away.
        public static void Trim(long maxBytes, string keepName)
        {
            if (!Directory.Exists(Root)) return;
            // Sidecars, keepName and unfinished downloads are neither counted nor deleted; the
            // limit applies only to the other finished files.
            var files = new DirectoryInfo(Root).GetFiles()
                .Where(f => f.Extension != InfoExtension && f.Name != keepName && IsFinished(f.Name))
                .OrderBy(f => f.LastWriteTimeUtc).ToList();
            var total = files.Sum(f => f.Length);
            foreach (var file in files)
            {
                // Example: files of 3, 4 and 5 GB, oldest first, with an 8 GB limit. The total of
                // 12 drops to 9 after the first deletion and to 5 after the second, then it stops.
                if (total <= maxBytes) return;
                total -= file.Length;
                Delete(file.Name);
            }
        }
    }
}
